/*
 * Keeps the snake's corner points for a view to show over an image and hands them on through a
 * two-party barrier: OK copies the shown points into NewSnake under _locker, disables itself and
 * blocks in SnakeBarrier until the other party signals as well.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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
        private BitmapImage _image;
        private PointCollection _snakePoints = new PointCollection();
        private bool _buttonEnabled;

        public Barrier SnakeBarrier { get; } = new Barrier(2);
        public Contour NewSnake { get; } = new Contour();
        public DelegateCommand<object> OKCommand { get; }

        public SnakeViewModel()
        {
            // The second lambda is CanExecute, so OK runs only while ButtonEnabled is true.
            OKCommand = new DelegateCommand<object>(o =>
            {
                lock (_locker)
                {
                    // Builds one new ContourPoint per shown point, so later edits of SnakePoints
                    // do not reach NewSnake.
                    NewSnake.points = SnakePoints.Select(p => new ContourPoint(p.X, p.Y)).ToList();
                }
                ButtonEnabled = false;
                // Blocks this thread until the barrier's second participant signals; the barrier
                // then resets for the next round.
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
                // A path with no file behind it, the empty string included, leaves Image null
                // instead of throwing.
                Image = File.Exists(value) ? LoadImage(value) : null;
            }
        }

        /// <summary>
        /// The image at SnakeImagePath, fully loaded and frozen so that any thread may hand it over.
        /// </summary>
        public BitmapImage Image
        {
            get { return _image; }
            private set
            {
                _image = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Image"));
            }
        }

        private static BitmapImage LoadImage(string path)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(Path.GetFullPath(path));
            image.EndInit();
            // Once frozen, the bitmap is read-only and usable from other threads.
            image.Freeze();
            return image;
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
                // OKCommand is null only until the constructor assigns it.
                OKCommand?.RaiseCanExecuteChanged();
            }
        }
    }
}
