/*
 * A synchronous ICommand that runs a stored action, with an optional enabling predicate.
 * CanExecuteChanged fires only when the owner calls NotifyCanExecuteChanged, so the owner must
 * call it whenever the predicate's inputs change.
 */
namespace DataDownloader.ViewModels
{
    public sealed class RelayCommand : IRelayCommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            ArgumentNullException.ThrowIfNull(execute);
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            // With no predicate the command is always enabled.
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object? parameter)
        {
            _execute();
        }

        public void NotifyCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
