using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Snakes.ImageHandling;

namespace mibelia.ViewModels
{
    /// <summary>
    /// The corner check of the snake: the server's loop waits at SnakeBarrier until OK has copied
    /// the corners shown into NewSnake.
    /// </summary>
    public class SnakeViewModel : MIBELIAViewModelBase
    {
        private string _snakeImagePath = string.Empty;
        private PointCollection _snakePoints = new PointCollection();
        private bool _buttonEnabled;

        public Barrier SnakeBarrier { get; } = new Barrier(2);
        public Contour NewSnake { get; } = new Contour();
        public DelegateCommand<object> OKCommand { get; }

        public SnakeViewModel()
        {
            OKCommand = new DelegateCommand<object>(o =>
            {
                lock (_locker)
                {
                    NewSnake.points = SnakePoints.Select(p => new ContourPoint(p.X, p.Y)).ToList();
                }
                ButtonEnabled = false;
                SnakeBarrier.SignalAndWait();
            }, o => ButtonEnabled);
        }

        public string SnakeImagePath
        {
            get { return _snakeImagePath; }
            set
            {
                _snakeImagePath = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImagePath"));
            }
        }

        public PointCollection SnakePoints
        {
            get { return _snakePoints; }
            set
            {
                _snakePoints = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SnakePoints"));
            }
        }

        public bool ButtonEnabled
        {
            get { return _buttonEnabled; }
            set
            {
                _buttonEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ButtonEnabled"));
                OKCommand?.RaiseCanExecuteChanged();
            }
        }
    }
}
