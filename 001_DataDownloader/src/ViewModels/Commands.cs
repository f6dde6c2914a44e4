/*
 * Commands whose enabled state can be refreshed on request, plus a running flag for async ones.
 */
using System.Windows.Input;

namespace DataDownloader.ViewModels
{
    public interface IRelayCommand : ICommand
    {
        void NotifyCanExecuteChanged();
    }

    public interface IAsyncRelayCommand : IRelayCommand
    {
        bool IsRunning { get; }
    }
}
