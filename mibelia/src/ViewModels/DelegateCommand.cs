/*
 * An ICommand that forwards Execute and CanExecute to delegates, casting the parameter to T. It
 * remembers the SynchronizationContext of the creating thread, so RaiseCanExecuteChanged can be
 * called from worker threads and still raises the event on that thread.
 */
using System;
using System.Threading;
using System.Windows.Input;

namespace mibelia.ViewModels
{
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;
        /// <summary>
        /// Captured at construction; if the creating thread has none, the event is raised on the
        /// caller's thread.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // A null canExecute means always enabled. The cast throws if parameter is not a T,
            // including a null parameter when T is a value type.
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        /// <summary>
        /// Raises CanExecuteChanged on the thread that created the command, whichever thread calls.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // Post queues the raise and returns without waiting for the handlers.
            if (_context == null || _context == SynchronizationContext.Current)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            else
                _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
        }
    }
}
