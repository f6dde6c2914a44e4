/*
 * Wraps an async delegate as an ICommand that will not start a second run while one is in
 * progress. ExecuteAsync checks CanExecute, sets IsRunning for the duration of the run and clears
 * it in a finally block. Each change of IsRunning raises CanExecuteChanged, so bound controls
 * disable and re-enable with it.
 */
using System.Windows.Input;
using DataDownloader.Utilities;

namespace DataDownloader.ViewModels
{
    public sealed class AsyncRelayCommand : ObservableObject, IAsyncRelayCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isRunning;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            ArgumentNullException.ThrowIfNull(execute);
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                if (SetProperty(ref _isRunning, value))
                {
                    NotifyCanExecuteChanged();
                }
            }
        }

        public bool CanExecute(object? parameter)
        {
            // The optional predicate is consulted only while no run is active. With no predicate,
            // the command is enabled whenever it is idle.
            return !IsRunning && (_canExecute?.Invoke() ?? true);
        }

        // ICommand.Execute is void; async void is contained here because the
        // UI layer cannot await command execution.
        public async void Execute(object? parameter)
        {
            await ExecuteAsync();
        }

        public async Task ExecuteAsync()
        {
            if (!CanExecute(null))
            {
                return;
            }

            IsRunning = true;
            try
            {
                await _execute();
            }
            finally
            {
                // This is cleared in finally so a faulting delegate still re-enables the command;
                // the exception then propagates to the awaiting caller.
                IsRunning = false;
            }
        }

        public void NotifyCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
