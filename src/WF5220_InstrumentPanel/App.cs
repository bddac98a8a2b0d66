/*
 * When the application exits, disconnects the main window's view model if it is a MainViewModel.
 */
namespace WF5220_InstrumentPanel {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        private void App_Exit(object sender, System.Windows.ExitEventArgs e) {
            (Current.MainWindow?.DataContext as MainViewModel)?.Disconnect();
        }
    }
}
