// Stand-in: the two WPF types that the Linux test build of 001's page view models names
// (SerialDumpPageViewModel.OnUiThread), compiled into the tests in place of WPF, which does not run
// on Linux. No application runs under a test host, so Application.Current is always null and
// the page runs its work inline, as it does whenever there is no WPF application.
namespace System.Windows
{
    /// <summary>The program's application object; under the test host there is none.</summary>
    public class Application
    {
        /// <summary>Always null: no WPF application runs under a test host.</summary>
        public static Application? Current => null;

        /// <summary>The dispatcher of the thread that made the application.</summary>
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    /// <summary>Runs work for the thread it was made on.</summary>
    public sealed class Dispatcher
    {
        private readonly Thread _thread = Thread.CurrentThread;

        /// <summary>True on the thread the dispatcher belongs to.</summary>
        public bool CheckAccess() => Thread.CurrentThread == _thread;

        /// <summary>Runs <paramref name="action"/> and returns when it is done.</summary>
        public void Invoke(Action action) => action();
    }
}
