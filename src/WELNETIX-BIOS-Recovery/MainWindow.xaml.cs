/*
 * The window builds its own MainViewModel as DataContext. Its code-behind forwards recovery
 * selection changes to the view model and opens the support hyperlink in the system's default
 * handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using RENTATRO.Recovery.App.ViewModels;

namespace RENTATRO.Recovery.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }

        private void RecoverySelectionChanged(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a MainViewModel, the event is silently ignored.
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.RefreshRecoverySelection();
            }
        }

        private void SupportLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell pick the program registered for the URI scheme.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });

            e.Handled = true;
        }
    }
}
