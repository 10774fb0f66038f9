/*
 * Creates the MainViewModel the window binds to, opens the correction window as an owned modal
 * dialog on request, polls register data every 60 seconds, and sends buttons and links to the view
 * model, clipboard and shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using EvvoDex.ViewModels;

namespace EvvoDex.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly DispatcherTimer _autoRefresh = new() { Interval = TimeSpan.FromSeconds(60) };

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        // ShowDialog keeps this callback blocked until the correction window closes.
        _vm.OpenCorrectionRequested = () => new CorrectionWindow(_vm) { Owner = this }.ShowDialog();
        DataContext = _vm;

        // Данные ККТ и активация перечитываются в фоне, пока ККТ подключена.
        _autoRefresh.Tick += async (_, _) => await _vm.AutoRefreshKktInfoSilentlyAsync();
        _autoRefresh.Start();

        Closed += (_, _) =>
        {
            // The timer stops before the view model is disposed, so no new tick reaches a disposed
            // model.
            _autoRefresh.Stop();
            _vm.Dispose();
        };
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow(_vm) { Owner = this }.ShowDialog();

    private async void RefreshStatus_Click(object sender, RoutedEventArgs e) => await _vm.RefreshBlockStatusAsync();

    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_vm.BuildBlockReportText());
        InfoDialog.Show("Отчёт", "Отчёт о состоянии ККМ скопирован в буфер обмена.", null, InfoDialog.DialogKind.Info, this);
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute opens the link in its default handler; Handled stops WPF from navigating
        // itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
