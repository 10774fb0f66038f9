/*
 * Shows the app version and checks for an update through an AppUpdateService as soon as the window
 * loads. The result is shown by switching between five panels with ShowPanel: checking, update
 * found, no update, download and error. If a MainViewModel is given, its IsConnected value blocks
 * installing, and its download fields mirror the progress shown here. The window subscribes to the
 * view model's PropertyChanged and drops that subscription when it closes. After a successful
 * install the whole application shuts down.
 */
using System.Windows;
using System.Diagnostics;
using EvvoDex.Services;
using EvvoDex.ViewModels;

namespace EvvoDex.Views;

public partial class AboutWindow : Window
{
    private readonly MainViewModel? _vm;
    /// <summary>
    /// One service instance serves both the update check and the later download.
    /// </summary>
    private readonly AppUpdateService _updateService = new();
    /// <summary>
    /// Set only by a completed check. A check that throws leaves any earlier value in place.
    /// </summary>
    private UpdateInfo? _foundUpdate;

    public AboutWindow(MainViewModel? vm = null)
    {
        InitializeComponent();
        _vm = vm;
        VersionText.Text = $"v{AppUpdateService.CurrentVersion}";

        // The check starts when the window is loaded, and again each time RetryCheck_Click runs.
        Loaded += async (_, _) => await CheckForUpdatesAsync();

        if (_vm is not null)
        {
            _vm.PropertyChanged += Vm_PropertyChanged;
            // Unsubscribing on Closed keeps the longer-lived view model from holding a reference
            // to a closed window.
            Closed += (_, _) => _vm.PropertyChanged -= Vm_PropertyChanged;
        }
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null PropertyName means every property may have changed, so it is handled like an
        // IsConnected change.
        if (e.PropertyName is nameof(MainViewModel.IsConnected)
            or null)
        {
            // Dispatcher.Invoke runs the update on this window's UI thread, whichever thread
            // raised the event.
            Dispatcher.Invoke(ApplyKktConnectionState);
        }
    }

    private void ApplyKktConnectionState()
    {
        // A missing view model counts as not connected.
        var connected = _vm?.IsConnected == true;
        UpdateWaitHint.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        // The button is enabled only with no connection and a found update. For example, if
        // IsConnected is true, it stays disabled even when an update exists.
        BtnUpdate.IsEnabled = !connected && _foundUpdate is not null;
    }

    /// <summary>
    /// Shows CheckingPanel while awaiting the service, then switches to UpdatePanel, NoUpdatePanel
    /// or ErrorPanel.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        ShowPanel(CheckingPanel);

        try
        {
            string lastCheckLog = "";
            _foundUpdate = await _updateService.CheckForUpdateAsync(msg =>
            {
                // Log messages from the check are kept only in this local and are not shown.
                lastCheckLog = msg;
            });

            if (_foundUpdate is not null)
            {
                var newVer = _foundUpdate.NewVersion.ToString(3);
                var curVer = AppUpdateService.CurrentVersion;

                UpdateInfoText.Text = "Доступна новая версия!";
                UpdateVersionDetail.Text = $"v{curVer}  →  v{newVer}";

                if (!string.IsNullOrWhiteSpace(_foundUpdate.Changelog))
                    UpdateChangelog.Text = _foundUpdate.Changelog;
                else
                    UpdateChangelog.Text = "";

                BtnUpdateText.Text = $"Обновить до v{newVer}";

                // The button state is set before the panel appears, so the connection rule already
                // holds when it becomes visible.
                ApplyKktConnectionState();
                ShowPanel(UpdatePanel);
            }
            else
            {
                ShowPanel(NoUpdatePanel);
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Не удалось проверить: {ex.Message}";
            ShowPanel(ErrorPanel);
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_foundUpdate is null) return;

        // The connection is checked again at click time because it may have changed since the last
        // PropertyChanged.
        if (_vm?.IsConnected == true)
        {
            ApplyKktConnectionState();
            MessageBox.Show(
                "ККМ подключена — обновление подождёт.\n\n" +
                "Отключитесь от ККМ и повторите установку.",
                "Обновление отложено",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var newVer = _foundUpdate.NewVersion.ToString(3);

        var result = MessageBox.Show(
            $"Установить обновление v{newVer}?\n\n" +
            $"Текущая версия: v{AppUpdateService.CurrentVersion}\n" +
            $"Новая версия: v{newVer}" +
            (string.IsNullOrWhiteSpace(_foundUpdate.Changelog) ? "" : $"\n\nЧто нового:\n{_foundUpdate.Changelog}"),
            "Подтверждение обновления",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        // The button is disabled so a second click cannot start a parallel download.
        BtnUpdate.IsEnabled = false;
        ShowPanel(DownloadPanel);
        DownloadProgress.Value = 0;
        // The bar stays indeterminate until the first percent callback arrives.
        DownloadProgress.IsIndeterminate = true;
        DownloadStatusText.Text = $"Скачивание v{newVer}...";

        if (_vm is not null)
        {
            _vm.IsDownloading = true;
            _vm.DownloadPercent = 0;
            _vm.DownloadStatusText = $"Скачивание v{newVer}...";
        }

        string lastLog = "";
        int lastPct = 0;
        string mbDetail = "";
        // Builds the status from the latest percent and size detail. For example, lastPct 42 with
        // an empty mbDetail gives "Скачивание v1.4.2: 42%...", and a zero percent leaves out the
        // percent part.
        void RefreshStatus()
        {
            var status = $"Скачивание v{newVer}";
            if (lastPct > 0) status += $": {lastPct}%";
            if (mbDetail.Length > 0) status += $" ({mbDetail})";
            DownloadStatusText.Text = status + "...";
            if (_vm is not null) _vm.DownloadStatusText = status + "...";
        }

        try
        {
            var success = await _updateService.DownloadAndApplyAsync(
                _foundUpdate,
                msg =>
                {
                    // Not marshalled. Only the last message is kept, and it is read after the
                    // await for the failure text.
                    lastLog = msg;
                },
                pct =>
                {
                    // The percent and detail callbacks run through Dispatcher.Invoke because they
                    // touch controls and captured locals that RefreshStatus reads.
                    Dispatcher.Invoke(() =>
                    {
                        lastPct = pct;
                        DownloadProgress.IsIndeterminate = false;
                        DownloadProgress.Value = pct;
                        if (_vm is not null) _vm.DownloadPercent = pct;
                        RefreshStatus();
                    });
                },
                detail =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        mbDetail = detail;
                        RefreshStatus();
                    });
                });

            if (success)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = 100;
                DownloadStatusText.Text = $"v{newVer} установлена. Перезапуск...";
                if (_vm is not null) _vm.DownloadStatusText = $"v{newVer} установлена. Перезапуск...";
                // The application shuts down here. IsDownloading is left true on this path.
                Application.Current.Shutdown();
            }
            else
            {
                // The last log message from the service explains the failure.
                ErrorText.Text = $"Не удалось установить v{newVer}.\n{lastLog}";
                ShowPanel(ErrorPanel);
                BtnUpdate.IsEnabled = true;
                // Both failure paths re-enable the button and clear IsDownloading so another
                // attempt is possible.
                if (_vm is not null) _vm.IsDownloading = false;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Ошибка при установке v{newVer}: {ex.Message}";
            ShowPanel(ErrorPanel);
            BtnUpdate.IsEnabled = true;
            if (_vm is not null) _vm.IsDownloading = false;
        }
    }

    private async void RetryCheck_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute must be true for the system to open the URL with its default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        // Marking the event handled stops the Hyperlink from navigating on its own.
        e.Handled = true;
    }

    private void ShowLicense_Click(object sender, RoutedEventArgs e)
    {
        // Owner is set so the modal license window stays on top of this window.
        var licenseWindow = new LicenseWindow { Owner = this };
        licenseWindow.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Collapses all five panels, then shows only the requested one, so exactly one state is
    /// visible at a time.
    /// </summary>
    private void ShowPanel(UIElement visible)
    {
        CheckingPanel.Visibility = Visibility.Collapsed;
        UpdatePanel.Visibility = Visibility.Collapsed;
        DownloadPanel.Visibility = Visibility.Collapsed;
        NoUpdatePanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        visible.Visibility = Visibility.Visible;
    }
}
