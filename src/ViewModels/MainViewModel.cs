/*
 * Drives the main window of a fiscal register (ККТ) tool. Device commands call KktFacade, replace
 * the shared snapshot _snap with the result, then call RaiseAll and RebuildNotices so bindings and
 * the notice list follow the new state. Most device commands go through RunBusy, whose _busy flag
 * disables commands and makes overlapping calls return without running. After a connect, a
 * background task finds the client's Google Sheets row by registration number; that row's
 * activation and subscription columns gate shift, copy and correction commands, and later
 * refreshes push changed data to it, compared against the clone kept in _previousSnap. Two
 * 30-second dispatcher timers recheck subscription expiry and retry an offline cloud lookup, while
 * a separate path checks for updates and installs them only when no register is connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using EvvoDex.Views;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace EvvoDex.ViewModels
{
    /// <summary>
    /// Every command built in the constructor also requires !_disposed, so once Dispose runs the
    /// commands report as unavailable the next time their can-execute state is raised.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Last fallback for the spreadsheet id in InitializeCloudLoggingFromEnvironment, used only
        /// when neither environment variable nor the stored settings supply one.
        /// </summary>
        private const string DEFAULT_SPREADSHEET_ID = "YOUR_SPREADSHEET_ID";
        private const string DEFAULT_WORKSHEET_NAME = "KKT_INFO";
        /// <summary>
        /// Because this is true, the `settings.GoogleSheetsEnabled || DEFAULT_ENABLED` branch
        /// always gives true, so with the environment variable unset the stored setting does not
        /// change the result.
        /// </summary>
        private const bool DEFAULT_ENABLED = true;

        /// <summary>
        /// One cloud table client shared by startup configuration, the activation lookup, telemetry
        /// pushes and the correction-log sync; InitializeCloudLoggingFromEnvironment configures it
        /// on a background task started by the constructor.
        /// </summary>
        private readonly GoogleSheetsKktLogService _cloudLog = new("EvvoDex");
        private readonly AppUpdateService _updateService = new();

        private readonly KktFacade _kkt;
        private readonly FileLogger _logger;
        private readonly KktHealthService _healthService;
        private readonly NoticeBuilder _noticeBuilder;
        private readonly Dispatcher _uiDispatcher;
        /// <summary>
        /// Ticks on the dispatcher of the thread that built this object and calls
        /// CheckSubscriptionExpiry every 30 seconds.
        /// </summary>
        private readonly DispatcherTimer _subscriptionCheckTimer;
        private string _busyText = "";
        private bool _busy;
        private bool _disposed;
        /// <summary>
        /// Baseline for change detection in cloud pushes. Connect and disconnect reset it to null,
        /// and after each SmartUpdateToCloudAsync it is replaced with a CloneSnap copy, so the next
        /// push compares against what was last sent.
        /// </summary>
        private KktSnapshot? _previousSnap;

        // Текущие данные из снимка
        private KktSnapshot _snap = new();
        /// <summary>
        /// Activation, subscription and clock-tamper flags are filled only from the client's sheet
        /// row by ApplySheetRowData. CheckSubscriptionExpiry may later clear the two subscription
        /// flags without a new read.
        /// </summary>
        private bool _isActivated;
        private bool _hasCorrectionsSubscription;
        private bool _isSubscriptionActive;
        private DateTime? _subscriptionEndDateTime;
        private string _subscriptionEndDateStr = "";
        private bool _clockTampered;
        /// <summary>
        /// Set by the background driver setup after a connect. It is sent with every
        /// SmartUpdateToCloudAsync call and is false again if that setup throws.
        /// </summary>
        private bool _tag2108Enabled;
        private readonly DispatcherTimer _cloudRetryTimer;
        /// <summary>
        /// Starts at Checking, the enum's first member, so the UI shows the "checking" icon and
        /// text until the first lookup finishes.
        /// </summary>
        private CloudConnState _cloudState;
        private string _cloudLastError = "";
        private bool _isLogEnabled;
        /// <summary>
        /// Starts as NotSupported until the background step after a connect reports the driver's
        /// real result.
        /// </summary>
        private KktChecks.ZeroSumsDisableResult _zeroSumsState = KktChecks.ZeroSumsDisableResult.NotSupported;
        private string _operatorInn = "";
        private string _toiletCodeText = "";
        /// <summary>
        /// "---" is the "no value" marker. Before cloud calls it becomes null, and any other value
        /// has its spaces removed.
        /// </summary>
        private string _rudeskId = "---";
        // Текущая строка клиента в Google Sheets
        private int _currentSheetRow = -1;
        /// <summary>
        /// FindAndApplyActivationAsync always overwrites this key (empty when the row has none),
        /// while RereadActivationAsync replaces it only with a non-blank value.
        /// </summary>
        private string _currentLicenseKey = "";
        /// <summary>
        /// Holds archived correction-receipt statistics that SyncCorrectionLogToCloudAsync uploads
        /// month by month.
        /// </summary>
        private readonly CorrectionSendArchiveService _correctionArchive = new("EvvoDex");

        public ObservableCollection<string> LogEntries { get; } = new();
        /// <summary>
        /// RebuildNotices clears and refills this collection on every state change, and each change
        /// raises HasNotices through WireNotices.
        /// </summary>
        public ObservableCollection<UiNotice> Notices { get; } = new();

        private bool _updateAvailable;
        private UpdateInfo? _pendingUpdate;
        private bool _isDownloading;
        private int _downloadPercent;
        /// <summary>
        /// Set when the user postpones an update. Startup checks then only record the pending
        /// update without showing it; a manual check clears this flag again.
        /// </summary>
        private bool _updatePostponed;
        private string _updateButtonText = "Обновить";
        private string _downloadStatusText = "";
        private bool _isDeviceInfoExpanded;
        /// <summary>
        /// The IP mode flag, address and port start from the saved settings loaded by
        /// LoadSavedIpSettings. The port string is parsed and range-checked only at connect time.
        /// </summary>
        private bool _isIpMode;
        private string _kkmIpAddress = "";
        private string _kkmIpPort = "5555";
        private bool _isScanning;
        private FoundKkmDevice? _selectedDevice;

        /// <summary>
        /// Rebuilt by each network scan: it is cleared at the start and gets one entry per host
        /// whose driver probe succeeds.
        /// </summary>
        public ObservableCollection<FoundKkmDevice> FoundDevices { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The dispatcher falls back to the constructing thread when no WPF Application exists, and
        /// both timers bind to that thread too. The view model is therefore expected to be created
        /// on the UI thread.
        /// </summary>
        public MainViewModel(FileLogger? logger = null)
        {
            _uiDispatcher = Application.Current?.Dispatcher
                         ?? Dispatcher.CurrentDispatcher;
            _logger = logger ?? new FileLogger("EvvoDex");
            _kkt = new KktFacade();
            _healthService = new KktHealthService();
            _noticeBuilder = new NoticeBuilder("https://fn-shop.example/order/fn-replacement");

            // Goes through the OperatorInn setter, so the stored INN is normalized and saved back
            // through InnRuntimeStore.SetAndSave whenever the normalized value differs from the
            // initial empty field.
            OperatorInn = InnRuntimeStore.GetCurrentInn() ?? "";
            // Runs before any command exists and writes backing fields directly, so loading raises
            // no change events; RaiseAll at the end publishes the state.
            LoadSavedIpSettings();

            // Runs as fire-and-forget. The method catches its own exceptions, and this outer catch
            // only logs anything that escapes, so a broken cloud setup never stops the window from
            // opening.
            _ = Task.Run(() =>
            {
                try
                {
                    InitializeCloudLoggingFromEnvironment();
                }
                catch (Exception ex)
                {
                    Log("Cloud init (bg) EX: " + ex.Message);
                }
            });

            // Each predicate reads live state, but WPF re-queries it only after
            // RaiseCanExecuteChanged. That is why RaiseCommandStates and RaiseUpdateState follow
            // every change to _busy, activation or update state.
            ConnectCommand = new RelayCommand(() => ConnectAsync(), () => !_busy && !_disposed);
            DisconnectCommand = new RelayCommand(() => DisconnectAsync(), () => IsConnected && !_busy && !_disposed);
            CheckShiftCommand = new RelayCommand(() => RefreshAsync(), () => IsConnected && !_busy && !_disposed);
            // Opening a shift, closing it and printing a copy also require activation from the
            // sheet row. Connecting, disconnecting and refreshing need only a free, connected view
            // model.
            OpenShiftCommand = new RelayCommand(() => OpenShiftAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            CloseShiftAllCommand = new RelayCommand(() => CloseShiftAllAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            PrintLastDocCopyCommand = new RelayCommand(() => PrintLastDocCopyAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            OpenCorrectionCommand = new RelayCommand(() => OpenCorrection(), () => CanOpenCorrections && !_disposed);
            WriteToiletCodeCommand = new RelayCommand(() => WriteToiletCodeAsync(),
                                                      () => IsConnected && !_busy && !_disposed);
            // Scanning is gated by its own _isScanning flag rather than _busy, so it can run
            // alongside device commands.
            ScanNetworkCommand = new RelayCommand(() => ScanNetworkAsync(), () => !_isScanning && !_disposed);
            // Installing requires the register to be disconnected; DownloadUpdateAsync repeats
            // that check in case the command runs anyway.
            UpdateCommand = new RelayCommand(() => DownloadUpdateAsync(),
                        () => _updateAvailable && !_isDownloading && !IsConnected && !_disposed);
            PostponeUpdateCommand = new RelayCommand(() => PostponeUpdate(),
                                           () => _updateAvailable && !_isDownloading && !_disposed);
            CheckUpdatesCommand = new RelayCommand(() => ManualCheckForUpdatesAsync(),
                                                   () => !_busy && !_disposed);
            // Fire-and-forget: the method waits 2 s, checks once, and logs any failure itself.
            _ = CheckForUpdatesOnStartupAsync();

            // Периодическая проверка подписки (срок вышел без перезапуска ПО)
            _subscriptionCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _subscriptionCheckTimer.Tick += (_, __) => CheckSubscriptionExpiry();
            _subscriptionCheckTimer.Start();

            // Периодическая попытка синхронизации с облаком (когда CloudState == Offline).
            _cloudRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Retries only while connected and Offline; Checking and Online states skip the tick.
            // It bypasses RunBusy, so it can run next to a device command, and its exceptions are
            // logged here so they do not escape the async event handler.
            _cloudRetryTimer.Tick += async (_, __) =>
            {
                if (_disposed || !_snap.IsConnected) return;
                if (CloudState != CloudConnState.Offline) return;
                Log("Авто-retry FindAndApplyActivation (CloudState=Offline)…");
                try
                {
                    await FindAndApplyActivationAsync();
                }
                catch (Exception ex)
                {
                    Log("Cloud retry EX: " + ex.Message);
                }
            };
            _cloudRetryTimer.Start();

            // WireNotices must come before RebuildNotices so the first fill of Notices already
            // raises HasNotices. RaiseAll then publishes the initial, disconnected snapshot.
            WireNotices();
            RebuildNotices();
            RaiseAll();
        }

        /// <summary>
        /// Safe to call more than once because of the _disposed guard. Each step is wrapped
        /// separately so a stopped dispatcher or unloaded driver does not skip the session close
        /// that follows.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _subscriptionCheckTimer.Stop(); } catch { /* диспетчер уже остановлен */ }
            try { _cloudRetryTimer.Stop(); } catch { /* диспетчер уже остановлен */ }
            // Закрываем сессию с ККМ, чтобы драйвер освободил порт.
            try { _kkt.Dispose(); } catch { /* драйвер уже выгружен */ }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Three guards must all pass: an end date exists, the current time is past it, and the
        /// subscription is still active. For example, with an end of 10:00 a tick at 10:00:20
        /// clears both flags once; later ticks stop at the third guard, so the log line and
        /// notifications are not repeated.
        /// </summary>
        private void CheckSubscriptionExpiry()
        {
            if (!_subscriptionEndDateTime.HasValue) return;
            if (DateTime.Now <= _subscriptionEndDateTime.Value) return;
            if (!_isSubscriptionActive) return;
            _isSubscriptionActive = false;
            _hasCorrectionsSubscription = false;
            Log("Подписка истекла (срок: " + _subscriptionEndDateStr + ").");
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(HasCorrectionsSubscription));
            OnPropertyChanged(nameof(CanOpenCorrections));
            OnPropertyChanged(nameof(SubscriptionHint));
            RaiseCommandStates();
            RebuildNotices();
        }

        // ========== ОБЛАЧНЫЙ ЛОГ ==========

        private void InitializeCloudLoggingFromEnvironment()
        {
            // Sets up the cloud log in three steps: import the service-account key, resolve the
            // sheet id and tab, then decide whether logging is on. Exceptions are logged, never
            // thrown.
            try
            {
                var store = new AppSettingsStore("EvvoDex");
                var settings = store.Load();

                // The first variable wins when both are set. A path that is set but does not exist
                // is treated the same as no path.
                var saPath =
                    Environment.GetEnvironmentVariable("KKT_GOOGLE_SA_JSON_PATH")
                    ?? Environment.GetEnvironmentVariable("KKT_GCP_SA_PATH");

                // A key from the environment path is imported on every start. The embedded
                // resource and the file next to the executable are tried only when no key is
                // stored yet.
                if (!string.IsNullOrWhiteSpace(saPath) && File.Exists(saPath))
                {
                    _cloudLog.ImportServiceAccountFromFile(saPath, deleteSource: false, log: Log);
                }
                else if (!_cloudLog.HasServiceAccountKey())
                {
                    // (1) сначала — service_account.json, встроенный в сборку (embedded resource).
                    if (TryImportEmbeddedServiceAccount())
                    {
                        Log("Google Sheets: embedded service_account.json импортирован.");
                    }
                    else
                    {
                        // (2) запасной вариант — файл service_account.json рядом с .exe.
                        var localSa = Path.Combine(AppContext.BaseDirectory, "service_account.json");
                        // Used only when the embedded resource is absent or could not be imported;
                        // if this file is missing too, no key is imported and the final log line
                        // reports keyStored=false.
                        if (File.Exists(localSa))
                        {
                            _cloudLog.ImportServiceAccountFromFile(localSa, deleteSource: false, log: Log);
                            Log("Google Sheets: local service_account.json импортирован.");
                        }
                    }
                }

                // Precedence: the first environment name, then the second, then the stored
                // setting, then the constant default. Only null falls through, so a stored empty
                // string is kept and reaches the "not set" branch below.
                var sheetId =
                    Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_ID")
                    ?? Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEET_ID")
                    ?? settings.GoogleSpreadsheetId
                    ?? DEFAULT_SPREADSHEET_ID;

                // Unlike the sheet id, a blank stored tab name falls back to the default tab,
                // while environment values are used as given.
                var tabName =
                    Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_TAB")
                    ?? Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEET_TAB")
                    ?? (string.IsNullOrWhiteSpace(settings.GoogleWorksheetName)
                        ? DEFAULT_WORKSHEET_NAME
                        : settings.GoogleWorksheetName);

                var enabledRaw = Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_ENABLED");
                // A non-blank variable disables logging only when it equals "0" or "false"
                // (case-insensitive); any other value, such as "no", enables it.
                var enabled =
                    string.IsNullOrWhiteSpace(enabledRaw)
                        ? (settings.GoogleSheetsEnabled || DEFAULT_ENABLED)
                        : !enabledRaw.Equals("0", StringComparison.OrdinalIgnoreCase)
                           && !enabledRaw.Equals("false", StringComparison.OrdinalIgnoreCase);

                // A blank id skips Configure entirely, so the service keeps whatever configuration
                // it had before this call.
                if (!string.IsNullOrWhiteSpace(sheetId))
                {
                    _cloudLog.Configure(
                        spreadsheetId: sheetId,
                        worksheetName: tabName,
                        enabled: enabled,
                        log: Log);
                }
                else
                {
                    Log("Google Sheets: SpreadsheetId не задан.");
                }

                // Summarizes the outcome; keyStored reflects the state after all import attempts
                // above.
                Log($"Google Sheets init => enabled={enabled}, tab={tabName}, keyStored={_cloudLog.HasServiceAccountKey()}");
            }
            catch (Exception ex)
            {
                Log("InitializeCloudLoggingFromEnvironment EX: " + ex.Message);
            }
        }

        // Читает service_account.json, встроенный в сборку, и отдаёт его в GoogleSheetsKktLogService.
        private bool TryImportEmbeddedServiceAccount()
        {
            // Returns true only when the resource exists and the import call returned without
            // throwing; every failure is logged and reported as false.
            try
            {
                // Returns null when the assembly has no resource with this exact name, which is
                // the normal "not embedded" case.
                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("EvvoDex.service_account.json");
                if (stream == null)
                    return false;

                // Кладём во временный файл, из которого ImportServiceAccountFromFile копирует ключ.
                // Временный файл потом удаляем.
                var tmp = Path.Combine(Path.GetTempPath(), "dorvilor_sa_" + Guid.NewGuid().ToString("N") + ".json");
                // The temporary file gets a random GUID name so parallel runs do not collide. It
                // is written fully and closed before the import reads it.
                try
                {
                    using (var fs = File.Create(tmp))
                        stream.CopyTo(fs);

                    // deleteSource is false because the finally block below deletes the file
                    // itself, whether the import succeeded or failed.
                    _cloudLog.ImportServiceAccountFromFile(tmp, deleteSource: false, log: Log);
                    return true;
                }
                finally
                {
                    // A failed delete is only logged, so the method's result still depends only on
                    // the import.
                    try { File.Delete(tmp); }
                    catch (Exception ex)
                    {
                        Log("TryImportEmbeddedServiceAccount: не удалось удалить tmp-файл " + tmp + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("TryImportEmbeddedServiceAccount EX: " + ex.Message);
                return false;
            }
        }

        // ========== ПОДКЛЮЧЕНИЕ / ОТКЛЮЧЕНИЕ ==========

        private async Task ConnectAsync()
        {
            // All steps run inside RunBusy, so a second click while busy is ignored, and the final
            // "..." text is cleared afterwards.
            await RunBusy(async () =>
            {
                BusyText = "Идёт поиск ККТ...";
                Log("=== CONNECT CLICK ===");

                // IP mode requires a non-blank address. Without one the method returns before any
                // driver call, and the message stays because it does not end with "...".
                if (_isIpMode)
                {
                    var ip = _kkmIpAddress?.Trim();
                    if (string.IsNullOrWhiteSpace(ip))
                    {
                        BusyText = "Укажите IP-адрес ККМ.";
                        Log("Попытка подключения без IP-адреса.");
                        return;
                    }
                    // An unparsable or out-of-range port quietly becomes 5555; for example "abc",
                    // "0" or "70000" all connect on 5555.
                    if (!int.TryParse(_kkmIpPort, out var portVal) || portVal <= 0 || portVal > 65535)
                        portVal = 5555;
                    Log($"IP-режим: {ip}:{portVal}");
                    _snap = await _kkt.ConnectByIpAsync(Log, ip, portVal);
                }
                else
                {
                    _snap = await _kkt.ConnectAsync(Log);
                }

                // Clearing the baseline means the first cloud push after a connect has no previous
                // snapshot to compare against.
                _previousSnap = null;
                RaiseAll();
                RebuildNotices();

                // Обращения к облаку и настройка ККТ выполняются в фоне, не задерживая UI.
                _ = Task.Run(async () =>
                {
                    // The order matters: the activation lookup sets _currentSheetRow, and
                    // SmartUpdateToCloudAsync returns early without a row. Each step has its own
                    // catch so one failure does not skip the rest.
                    try { await FindAndApplyActivationAsync(); } catch (Exception ex) { Log("Bg FindAndApplyActivation EX: " + ex.Message); }
                    try { await SmartUpdateToCloudAsync(); } catch (Exception ex) { Log("Bg SmartUpdateToCloud EX: " + ex.Message); }

                    // Отключаем печать нулевых сумм в Z-отчёте и включаем тег 2108 (единица измерения).
                    try
                    {
                        // Driver calls go through _kkt.RunAsync. Both settings are applied on
                        // every connect, and the results are published through ZeroSumsState and
                        // the next cloud push.
                        var zeroSumsState = await _kkt.RunAsync(() => KktChecks.TryDisableZeroSumsPrinting(_kkt.Service, Log));
                        ZeroSumsState = zeroSumsState;
                        Log("Нулевые суммы Z-отчёта: " + zeroSumsState);
                    }
                    catch (Exception ex)
                    {
                        Log("TryDisableZeroSumsPrinting (bg): " + ex.Message);
                        ZeroSumsState = KktChecks.ZeroSumsDisableResult.Failed;
                    }
                    try
                    {
                        // The cloud is pushed again right after this step so the new tag value
                        // reaches the sheet without waiting for a later refresh.
                        _tag2108Enabled = await _kkt.RunAsync(() => KktChecks.TryEnableAutoMeasurementUnitInDriver(_kkt.Service, Log));
                        await SmartUpdateToCloudAsync();
                    }
                    catch (Exception ex)
                    {
                        Log("AutoMeasurementUnit (bg): " + ex.Message);
                        _tag2108Enabled = false;
                    }

                    // The correction statistics upload runs last, after the row lookup and the
                    // device pushes.
                    try { await SyncCorrectionLogToCloudAsync(); } catch (Exception ex) { Log("Bg SyncCorrectionLogToCloudAsync EX: " + ex.Message); }
                });

                // Runs as soon as the background task has been started, without waiting for it to
                // finish.
                _previousSnap = CloneSnap(_snap);
            });
        }

        private async Task DisconnectAsync()
        {
            // Uses the synchronous Disconnect inside the async wrapper, so the busy flag still
            // brackets it.
            await RunBusy(async () =>
            {
                BusyText = "Отключение...";
                Log("=== DISCONNECT CLICK ===");
                _snap = _kkt.Disconnect(Log);
                _previousSnap = null;
                _currentSheetRow = -1; // Сброс строки при отключении
                RaiseAll();
                RebuildNotices();
            });
        }

        private async Task RefreshAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Обновляю данные...";
                Log("=== REFRESH CLICK ===");
                // The refreshed snapshot replaces _snap before RaiseAll, and the cloud push then
                // compares it with the previous baseline before that baseline is replaced.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();

                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        private async Task OpenShiftAsync()
        {
            // Checked before RunBusy, so a missing activation never sets the busy flag, and the
            // message persists because it lacks the "..." suffix.
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Открытие смены заблокировано: нет активации.");
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Открываю смену...";
                Log("=== OPEN SHIFT CLICK ===");
                _snap = await _kkt.OpenShiftIfClosedAsync(Log);
                RaiseAll();
                RebuildNotices();

                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        private async Task CloseShiftAllAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Закрываю смену...";
                Log("=== CLOSE SHIFT ALL CLICK ===");
                // The close counter below is incremented whether or not the shift actually closed;
                // success is judged only afterwards from ShiftText.
                _snap = await _kkt.CloseShiftAndRefreshAsync(Log, false);
                IncrementButtonCounter(s => s.CloseShiftCounts);
                RaiseAll();
                RebuildNotices();

                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);

                // Only the exact text "ЗАКРЫТА" (case-insensitive) counts as closed. Any other
                // value, including "-", leaves a persistent failure message.
                if (!string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
                {
                    BusyText = "Не удалось закрыть смену. Проверьте ОФД/ФН.";
                    Log("Закрытие смены не подтверждено: ShiftText=" + _snap.ShiftText);
                }
            });
        }

        private async Task PrintLastDocCopyAsync()
        {
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Печать копии заблокирована: нет активации.");
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Печатаю копию последнего документа...";
                Log("=== PRINT LAST DOC COPY CLICK ===");

                // A false result only sets a message; the counter, refresh and cloud push below
                // still run.
                var ok = await _kkt.PrintLastDocumentCopyAsync(Log);
                if (!ok)
                {
                    BusyText = "Не удалось распечатать копию документа.";
                    Log("PrintLastDocumentCopyAsync вернул false.");
                }

                IncrementButtonCounter(s => s.PrintLastDocCopyCounts);
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        private void OpenCorrection()
        {
            // The checks run in a fixed order and stop at the first failure: connection,
            // activation, clock tampering, subscription, then shift age. Each sets its own
            // persistent message, and only when all pass is OpenCorrectionRequested raised.
            if (!IsConnected)
            {
                BusyText = "Сначала подключитесь к ККТ.";
                Log("Коррекции: нет подключения.");
                return;
            }
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Коррекции: нет активации.");
                return;
            }
            if (_clockTampered)
            {
                BusyText = "Часы ПК переведены назад! Коррекции заблокированы.";
                Log("Коррекции: обнаружена подмена часов.");
                return;
            }
            if (!IsSubscriptionActive || !HasCorrectionsSubscription)
            {
                // The message names the stored end date when there is one, even if the real cause
                // is the corrections flag; otherwise it reports that there is no subscription.
                var hintReason = !string.IsNullOrWhiteSpace(_subscriptionEndDateStr)
                    ? $"Подписка истекла ({_subscriptionEndDateStr})."
                    : "Нет подписки на чеки коррекции.";
                BusyText = hintReason;
                Log("Коррекции: " + hintReason);
                return;
            }
            if (IsShiftExpired24h)
            {
                BusyText = "Смена > 24ч. Сначала закройте смену.";
                Log("Коррекции: смена превышает 24 часа.");
                return;
            }
            // Raised only when every check above passes; with no handler attached, nothing
            // happens.
            OpenCorrectionRequested?.Invoke();
        }

        // Записывает введённый код в клише ККМ. Завершающий «#» или перевод строки
        // передаётся драйверу отдельно как окончание строки.
        private async Task WriteToiletCodeAsync()
        {
            // Only trailing spaces are removed here, so a final "#", "\n" or "\r" is still visible
            // to the checks below. For example, "12 34 #" becomes code "12 34" with terminator
            // "#".
            var code = (ToiletCodeText ?? "").TrimEnd(' ');

            var terminator = "";
            if (code.EndsWith("#", StringComparison.Ordinal))
            {
                terminator = "#";
                code = code.Substring(0, code.Length - 1);
            }
            else if (code.EndsWith("\n", StringComparison.Ordinal) || code.EndsWith("\r", StringComparison.Ordinal))
            {
                // Either "\r" or "\n" at the end is sent as a single "\n" terminator, and every
                // trailing CR/LF is stripped from the code.
                terminator = "\n";
                code = code.TrimEnd('\r', '\n');
            }
            code = code.Trim();
            // The dialog is shown before RunBusy, so an empty code never touches the busy state or
            // the driver.
            if (code.Length == 0)
            {
                InfoDialog.Show("Код от туалета", "Введите код от туалета.",
                    "Поле слева пустое — писать в клише нечего.", InfoDialog.DialogKind.Warning);
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Записываю код от туалета в клише...";
                Log($"=== TOILET CODE → CLICHE: '{code}', конец строки: " +
                    $"'{(terminator == "\n" ? "<Enter>" : (terminator.Length == 0 ? "<нет>" : terminator))}' ===");
                var r = await _kkt.RunAsync(() => KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, code, terminator, Log));
                Log($"Код от туалета: {r.State} — {r.Detail}");
                // Both Written and Effective count as success. The saved setting is the raw
                // ToiletCodeText, including any "#" or line break, not the trimmed code.
                if (r.State == KktChecks.ToiletCodeWriteResult.Written || r.State == KktChecks.ToiletCodeWriteResult.Effective)
                {
                    // Запись подтверждена — сохраняем код в настройках.
                    try
                    {
                        var store = new AppSettingsStore("EvvoDex");
                        var settings = store.Load();
                        settings.ToiletCode = ToiletCodeText;
                        store.Save(settings);
                    }
                    catch (Exception ex) { Log("Save ToiletCode EX: " + ex.Message); }
                    InfoDialog.Show("Код от туалета",
                        r.Detail,
                        "Код будет печататься в шапке каждого чека, если на ККМ есть лицензия на печать клише.\n\n" +
                        "Проверьте на копии последнего документа, на тестовом чеке или на новом чеке.",
                        InfoDialog.DialogKind.Info);
                }
                else
                {
                    InfoDialog.Show("Код от туалета", r.Detail, "", InfoDialog.DialogKind.Warning);
                }
            });
        }

        private async Task ScanNetworkAsync()
        {
            // Backs up the command's own can-execute check in case the method is called directly.
            if (_isScanning) return;
            try
            {
                _isScanning = true;
                OnPropertyChanged(nameof(IsScanning));
                ScanNetworkCommand.RaiseCanExecuteChanged();
                // Earlier results are dropped before the new scan, so the list only shows hosts
                // found in this run.
                FoundDevices.Clear();

                Log("=== SCAN NETWORK ===");

                // Первый этап: TCP-скан подсети для поиска открытого порта 5555.
                var tcpResults = await Task.Run(() => TcpScanSubnet(Log, 5555));
                Log($"TCP-пинг: найдено {tcpResults.Count} хостов с открытым портом 5555.");

                if (tcpResults.Count == 0)
                {
                    Log("Ничего не найдено.");
                    return;
                }

                // Второй этап: проверка найденных хостов через драйвер ATOL.
                Log("Верификация через ATOL драйвер...");
                // Hosts are probed one after another. Each probe runs on a pool thread with a
                // fresh driver instance that is disposed right after, and a failing host is logged
                // and skipped.
                foreach (var (ip, port) in tcpResults)
                {
                    try
                    {
                        var result = await Task.Run(() =>
                        {
                            using var probe = new AtolFptr10Service();
                            return probe.ProbeByIp(Log, ip, port);
                        });
                        if (result.HasValue)
                        {
                            var device = new FoundKkmDevice
                            {
                                IpAddress = ip,
                                Port = port,
                                ModelName = result.Value.ModelName,
                                SerialNumber = result.Value.SerialNumber
                            };
                            FoundDevices.Add(device);
                            Log($"  ✅ {ip}:{port} → {result.Value.ModelName} / {result.Value.SerialNumber}");
                        }
                        else
                        {
                            Log($"  ❌ {ip}:{port} — не ККМ (драйвер не подключился)");
                        }
                    }
                    catch (Exception ex) { Log($"  ❌ {ip}:{port} probe EX: {ex.Message}"); }
                }

                Log($"Сканирование завершено: найдено {FoundDevices.Count} ККМ.");
            }
            catch (Exception ex) { Log("ScanNetworkAsync EX: " + ex.Message); }
            finally
            {
                // Runs on every exit path, including the early "nothing found" return, so the scan
                // command becomes available again.
                _isScanning = false;
                OnPropertyChanged(nameof(IsScanning));
                ScanNetworkCommand.RaiseCanExecuteChanged();
            }
        }

        // Быстрый TCP-скан подсети /24 без участия драйвера ATOL.
        private static List<(string Ip, int Port)> TcpScanSubnet(Action<string> log, int targetPort, int timeoutMs = 400)
        {
            // Never throws: any failure is logged and the hosts collected so far are returned.
            var result = new List<(string, int)>();
            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var addr in hostEntry.AddressList)
                {
                    // Only IPv4 addresses are used; for a local address a.b.c.d the sweep covers
                    // a.b.c.1 through a.b.c.254.
                    if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                    var octets = addr.ToString().Split('.');
                    if (octets.Length != 4) continue;
                    var prefix = $"{octets[0]}.{octets[1]}.{octets[2]}.";
                    log?.Invoke($"Сканирую подсеть {prefix}0/24 порт {targetPort}...");

                    var tasks = new List<Task>();
                    var lockObj = new object();
                    int unreachable = 0;
                    // All 254 connection attempts start in parallel, each cancelled after
                    // timeoutMs (400 ms by default), so a sweep lasts about as long as the slowest
                    // attempt.
                    for (int host = 1; host <= 254; host++)
                    {
                        var ip = prefix + host.ToString();
                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                using var tcp = new TcpClient();
                                var cts = new CancellationTokenSource(timeoutMs);
                                await tcp.ConnectAsync(ip, targetPort, cts.Token);
                                // The result list is shared by all attempts, so additions take the
                                // lock, while the failure counter uses Interlocked instead.
                                lock (lockObj) result.Add((ip, targetPort));
                            }
                            catch { Interlocked.Increment(ref unreachable); /* TCP closed or timeout — not our device */ }
                        }));
                    }
                    // Blocks the calling pool thread until every attempt has connected, failed or
                    // timed out.
                    Task.WaitAll(tasks.ToArray());
                    log?.Invoke($"Скан подсети {prefix}0/24:{targetPort} — найдено {result.Count}, не ответили {unreachable}.");
                    // Stops after the first IPv4 address, so on a machine with several adapters
                    // only the first adapter's subnet is scanned.
                    break;
                }
            }
            catch (Exception ex) { log?.Invoke("TcpScanSubnet EX: " + ex.Message); }
            return result;
        }

        // ========== ОБЩИЕ ФУНКЦИИ ==========

        private async Task RunBusy(Func<Task> action)
        {
            // A call made while another is running returns at once without running its action.
            // Callers that read a result, such as PrepareShiftForCorrectionsAsync, then see false.
            if (_busy) return;

            try
            {
                _busy = true;
                OnPropertyChanged(nameof(IsBusy));
                RaiseCommandStates();
                // Any exception from the action is logged in full and shown through BusyText; it
                // never reaches the caller.
                await action();
            }
            catch (Exception ex)
            {
                Log("EX: " + ex);
                BusyText = "Ошибка: " + ex.Message;
            }
            finally
            {
                _busy = false;
                // A progress text ("...") lasts only until the action returns; a failure message
                // the action or the catch set stays until the next action.
                if (BusyText.EndsWith("...", StringComparison.Ordinal)) BusyText = "";
                OnPropertyChanged(nameof(IsBusy));
                RaiseCommandStates();
            }
        }

        private void RaiseCommandStates()
        {
            // Invoke is synchronous, so a background caller waits until the UI thread has raised
            // every command's state.
            _uiDispatcher.Invoke(() =>
            {
                ConnectCommand.RaiseCanExecuteChanged();
                DisconnectCommand.RaiseCanExecuteChanged();
                CheckShiftCommand.RaiseCanExecuteChanged();
                OpenShiftCommand.RaiseCanExecuteChanged();
                CloseShiftAllCommand.RaiseCanExecuteChanged();
                PrintLastDocCopyCommand.RaiseCanExecuteChanged();
                OpenCorrectionCommand.RaiseCanExecuteChanged();
                WriteToiletCodeCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanOpenCorrections));
            });
        }

        /// <summary>
        /// Keeps one counter per calendar month in the selected settings dictionary, keyed by the
        /// "yyyy-MM" text. A missing key reads as 0, so the first click in a month stores 1.
        /// </summary>
        private void IncrementButtonCounter(Func<AppSettings, Dictionary<string, int>> selector)
        {
            try
            {
                var store = new AppSettingsStore("EvvoDex");
                var settings = store.Load();
                var dict = selector(settings);
                var key = DateTime.Now.ToString("yyyy-MM");
                dict.TryGetValue(key, out var cur);
                dict[key] = cur + 1;
                store.Save(settings);
            }
            catch (Exception ex) { Log("IncrementButtonCounter EX: " + ex.Message); }
        }

        /// <summary>
        /// Builds a new snapshot from the listed fields so later changes to _snap cannot alter the
        /// baseline kept in _previousSnap.
        /// </summary>
        private static KktSnapshot CloneSnap(KktSnapshot s) => new()
        {
            IsConnected = s.IsConnected,
            StatusText = s.StatusText,
            ComPort = s.ComPort,
            Baud = s.Baud,
            ModelName = s.ModelName,
            SerialNumber = s.SerialNumber,
            FnNumber = s.FnNumber,
            Inn = s.Inn,
            OrgName = s.OrgName,
            KktRegNumber = s.KktRegNumber,
            ShiftText = s.ShiftText,
            Shift24hText = s.Shift24hText,
            ShiftNumber = s.ShiftNumber,
            IsShiftExpired24h = s.IsShiftExpired24h,
            FnDaysLeft = s.FnDaysLeft,
            FnValidTo = s.FnValidTo,
            TaxSystems = s.TaxSystems,
            FfdNumber = s.FfdNumber,
            FfdKkt = s.FfdKkt,
            FfdFn = s.FfdFn,
            OfdInn = s.OfdInn,
            OfdName = s.OfdName,
            RetailAddress = s.RetailAddress,
            PlaceOfSettlement = s.PlaceOfSettlement,
            MarkingEnabled = s.MarkingEnabled,
            ExciseEnabled = s.ExciseEnabled,
            OfdHasUnsent = s.OfdHasUnsent,
            OfdUnsentDocumentsCount = s.OfdUnsentDocumentsCount,
            CanOpenShift = s.CanOpenShift,
            OperatorInfoText = s.OperatorInfoText
        };

        // ========== ОБНОВЛЕНИЯ ==========

        private async Task CheckForUpdatesOnStartupAsync()
        {
            try
            {
                // The 2 s delay lets the window finish loading before the network request.
                await Task.Delay(2000);
                var info = await _updateService.CheckForUpdateAsync(Log);
                if (info != null) ShowPendingUpdate(info);
            }
            catch (Exception ex)
            {
                Log("CheckForUpdatesOnStartup EX: " + ex.Message);
            }
        }

        private void ShowPendingUpdate(UpdateInfo info)
        {
            _pendingUpdate = info;
            // The button text is refreshed even when the update is postponed, so the next manual
            // check shows the right version; ToString(3) keeps major, minor and build.
            UpdateButtonText = "Обновить до " + info.NewVersion.ToString(3);
            // A postponed update is kept in _pendingUpdate but UpdateAvailable stays false, which
            // hides the prompt and disables the update command.
            if (_updatePostponed)
            {
                Log($"Доступно обновление {info.NewVersion}, но пользователь отложил его.");
                return;
            }
            UpdateAvailable = true;
            Log($"Доступно обновление: {info.NewVersion}");
            if (IsConnected)
                Log("ККМ подключена — обновление " + info.NewVersion.ToString(3) + " подождёт до отключения.");
        }

        private void PostponeUpdate()
        {
            // Does nothing unless the prompt is showing. The pending update is kept, so a later
            // manual check can show it again.
            if (!UpdateAvailable) return;
            _updatePostponed = true;
            UpdateAvailable = false;
            BusyText = "Обновление отложено. Установить позже — «Проверить обновления».";
            Log("Обновление отложено пользователем.");
        }

        private async Task ManualCheckForUpdatesAsync()
        {
            try
            {
                // Unlike device commands, this does not use RunBusy, so the "..." text is replaced
                // only by "Готово" on success and stays as it is if the check throws.
                BusyText = "Проверка обновлений...";
                var info = await _updateService.CheckForUpdateAsync(Log);
                if (info != null)
                {
                    _updatePostponed = false;
                    ShowPendingUpdate(info);
                }
                else
                {
                    Log($"Обновлений нет, установлена последняя версия ({AppVersion.Text}).");
                }
                BusyText = "Готово";
            }
            catch (Exception ex)
            {
                Log("ManualCheckForUpdates EX: " + ex.Message);
            }
        }

        private async Task DownloadUpdateAsync()
        {
            // Both guards return before any state changes; the IP/USB connection check repeats the
            // command's own condition.
            if (_pendingUpdate == null) return;
            if (IsConnected)
            {
                BusyText = "ККМ подключена — сначала отключитесь от ККМ.";
                Log("Обновление отложено: активно подключение к ККМ.");
                return;
            }

            // A local copy is taken so the progress closures keep the update they started with.
            var info = _pendingUpdate;
            try
            {
                IsDownloading = true;
                DownloadPercent = 0;
                DownloadStatusText = $"Скачивание v{info.NewVersion.ToString(3)}...";
                UpdateAvailable = false;
                Log("=== UPDATE START ===");

                // lastPct and mbDetail are written only inside the UI-thread invocations below, so
                // both callbacks always build the text from the latest pair. For example, at 40%
                // with detail D the text becomes "Скачивание vX.Y.Z: 40% (D)...".
                int lastPct = 0;
                string mbDetail = "";
                Action updateStatusText = () =>
                {
                    string txt = $"Скачивание v{info.NewVersion.ToString(3)}";
                    if (lastPct > 0) txt += $": {lastPct}%";
                    if (mbDetail.Length > 0) txt += $" ({mbDetail})";
                    DownloadStatusText = txt + "...";
                };

                var ok = await _updateService.DownloadAndApplyAsync(info, Log,
                    progress: pct =>
                    {
                        _uiDispatcher.Invoke(() =>
                        {
                            lastPct = pct;
                            DownloadPercent = pct;
                            updateStatusText();
                        });
                    },
                    progressDetail: detail =>
                    {
                        _uiDispatcher.Invoke(() =>
                        {
                            mbDetail = detail;
                            updateStatusText();
                        });
                    });

                // On success the application shuts down through the dispatcher and IsDownloading
                // stays true. On a false result or an exception the download flags are restored so
                // the user can try again.
                if (ok)
                {
                    DownloadStatusText = "Скачано. Установка и перезапуск — секунда-другая...";
                    Log("Обновление скачано, перезапуск...");
                    _uiDispatcher.Invoke(() => Application.Current.Shutdown());
                }
                else
                {
                    Log("Не удалось скачать обновление.");
                    IsDownloading = false;
                    UpdateAvailable = true;
                }
            }
            catch (Exception ex)
            {
                Log("DownloadUpdate EX: " + ex.Message);
                IsDownloading = false;
                UpdateAvailable = true;
            }
        }

        // ========== ОШИБКИ ККМ ==========

        /// Код последней ошибки драйвера ККМ, 0 — ошибок нет.
        public int LastKktErrorCode => _kkt.Service.LastErrorCode;

        /// Сырой текст последней ошибки драйвера ККМ.
        public string LastKktErrorRawText => _kkt.Service.LastErrorText;

        /// Этап последней ошибки драйвера ККМ.
        public string LastKktErrorStage => _kkt.Service.LastErrorStage;

        /// Человекочитаемое описание последней ошибки ККМ, "" — ошибок нет.
        /// Если для ошибки задан свой текст — используется он, иначе — описание по коду
        /// (LibFptrErrors.Format с запасным вариантом — сырым текстом).
        public string LastKktErrorFriendly
        {
            get
            {
                // An error code of 0 means there is no error, so any override or raw text is
                // ignored in that case.
                var code = LastKktErrorCode;
                if (code == 0) return string.Empty;
                var ovr = _kkt.Service.LastErrorOverride;
                if (!string.IsNullOrEmpty(ovr)) return ovr;
                return LibFptrErrors.Format(code, LastKktErrorRawText);
            }
        }

        // ========== КОРРЕКЦИИ ==========

        /// Пробивает чек коррекции с учётом версии ФФД из текущего снимка,
        /// затем обновляет данные ККТ и выгружает статистику коррекций в облако.
        public async Task<bool> PrintCorrectionReceiptAsync(CorrectionReceiptRequest request)
        {
            // Stays false if RunBusy skipped the action because another command was running, or if
            // the action threw before printing.
            var ok = false;
            await RunBusy(async () =>
            {
                BusyText = "Пробиваю чек коррекции...";
                // Writes the FFD flag into the caller's request object before it is passed on.
                request.IsFfd12OrHigher = _snap.IsFfd12OrHigher;
                ok = await _kkt.PrintCorrectionReceiptAsync(request, Log);

                // The refresh, cloud push and statistics sync run whatever the print result was.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);

                await SyncCorrectionLogToCloudAsync();
            });
            return ok;
        }

        /// Результат проверки версии ФФД перед отправкой пачки коррекций.
        public enum FfdCorrectionsCheck { Ok, VersionUndetermined, ReturnsRequireFfd11 }

        /// Проверка ФФД до того, как трогать смену: если версия ФФД не определена
        /// или в пачке есть возвраты (Код 3/4), а касса ниже ФФД 1.1 — отправка блокируется.
        public FfdCorrectionsCheck CheckFfdBeforeCorrections(IReadOnlyCollection<CorrectionReceiptType> receiptTypes, out string error)
        {
            // Works only from the last snapshot and makes no driver call; error is empty unless
            // the result is not Ok.
            error = "";
            // A null or blank FFD number is treated like "-", so an unread version always blocks
            // sending.
            var version = _snap.FfdNumber ?? "-";
            if (string.IsNullOrWhiteSpace(version) || version == "-")
            {
                error = "Не удалось определить версию ФФД кассы. Переподключите кассу и повторите отправку.";
                Log("❌ ФФД-проверка: версия ФФД не определена (FfdNumber = '-'). Отправка заблокирована, смена не тронута.");
                return FfdCorrectionsCheck.VersionUndetermined;
            }
            // Both return kinds block sending, but only when the snapshot is below FFD 1.1; sale
            // and purchase corrections pass on any known version.
            if (receiptTypes.Any(t => t == CorrectionReceiptType.ReturnIncome || t == CorrectionReceiptType.ReturnExpense)
                && !_snap.IsFfd11OrHigher)
            {
                error = $"Касса работает на ФФД {version}. Чеки «возврат прихода» и «возврат расхода» на этой версии ФФД не поддерживаются — нужна перерегистрация ККМ на ФФД 1.2. Обратитесь в техподдержку КТО.";
                Log($"❌ ФФД-проверка: в пачке есть возвраты, но касса на ФФД {version} (< 1.1). Нужно решение пользователя.");
                return FfdCorrectionsCheck.ReturnsRequireFfd11;
            }
            if (_snap.IsFfd12OrHigher)
                Log($"✅ ФФД-проверка: касса на ФФД {version} (≥ 1.2) — теги 2108/1212/1214 будут переданы автоматически. Можно готовить смену.");
            else
                Log($"✅ ФФД-проверка: касса на ФФД {version} — пачка совместима, можно готовить смену.");
            return FfdCorrectionsCheck.Ok;
        }

        public async Task<bool> PrepareShiftForCorrectionsAsync()
        {
            var result = false;
            await RunBusy(async () =>
            {
                Log("=== PREPARE SHIFT FOR CORRECTIONS ===");
                // Only the exact text "ОТКРЫТА" triggers the Z-report first. Any other value,
                // including "-", goes straight to opening.
                if (string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase))
                {
                    BusyText = "Закрытие смены перед коррекциями (Z-отчёт)...";
                    _snap = await _kkt.CloseShiftAndRefreshAsync(Log, false);
                    RaiseAll();
                    RebuildNotices();
                    await SmartUpdateToCloudAsync();
                    _previousSnap = CloneSnap(_snap);
                    // A close that is not confirmed returns before the open step, so the shift is
                    // never reopened after a failed Z-report.
                    if (!string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
                    {
                        Log("❌ Не удалось закрыть смену перед отправкой коррекций.");
                        result = false;
                        return;
                    }
                }
                else
                {
                    Log("Смена уже закрыта — Z-отчёт до коррекций не нужен, сразу открываем.");
                }
                BusyText = "Открытие смены для коррекций...";
                _snap = await _kkt.OpenShiftIfClosedAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                // True only when the final snapshot reports "ОТКРЫТА". The result also stays false
                // when RunBusy skipped the action.
                result = string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase);
                if (!result) Log("❌ Не удалось открыть смену перед отправкой коррекций.");
                else Log("✅ Смена открыта, можно отправлять коррекции.");
            });
            return result;
        }

        public async Task<bool> FinishCorrectionsShiftAsync()
        {
            var result = false;
            await RunBusy(async () =>
            {
                Log("=== FINISH SHIFT AFTER CORRECTIONS ===");
                BusyText = "Закрытие смены после коррекций (Z-отчёт)...";
                _snap = await _kkt.CloseShiftAndRefreshAsync(Log, false);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                // As with the other shift steps, success is read from the refreshed ShiftText, not
                // from the driver call's return value.
                result = string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase);
                Log(result ? "✅ Финальный Z-отчёт после коррекций сделан." : "❌ Не удалось закрыть смену после коррекций.");
            });
            return result;
        }

        public async Task RefreshKktInfoAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Обновляю данные ККТ...";
                // Same refresh-publish-push-baseline sequence as the refresh command, but without
                // the log header.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        /// <summary>
        /// This does not go through RunBusy, so it neither sets nor waits for the busy flag. It
        /// skips while busy or disconnected, and drops its read when a command ran meanwhile.
        /// </summary>
        public async Task AutoRefreshKktInfoSilentlyAsync()
        {
            // Any of the three conditions skips the whole read, so no driver call is made while a
            // command holds the busy flag.
            if (_disposed || _busy || !_snap.IsConnected) return;
            try
            {
                // The reference captured here is what the check after the read compares against;
                // any command that replaced _snap in the meantime makes this read stale.
                var before = _snap;
                var snap = await _kkt.RefreshShiftAsync(Log);
                // A command started or finished during the read holds the newer state: this read is dropped.
                if (_busy || !ReferenceEquals(before, _snap)) return;
                _snap = snap;
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                // Unlike the user-triggered refreshes, this also rereads activation and
                // subscription from the sheet row, so changes made in the table take effect
                // without reconnecting.
                await RereadActivationAsync();
            }
            catch (Exception ex)
            {
                Log("AUTO REFRESH EX: " + ex.Message);
            }
        }

        // ========== ОПЕРАТОР ИНН ==========

        public string OperatorInn
        {
            get => _operatorInn;
            set
            {
                // Equality is checked after normalization, so input that normalizes to the current
                // value neither raises a change nor saves again.
                var normalized = InnRuntimeStore.NormalizeInn(value);
                if (_operatorInn == normalized) return;
                _operatorInn = normalized;
                OnPropertyChanged(nameof(OperatorInn));
                InnRuntimeStore.SetAndSave(_operatorInn, Log);
            }
        }

        // ========== ОБЛАЧНЫЙ ЛОГ ==========

        /// <summary>Находит или создаёт строку клиента в облачной таблице по РНМ и применяет
        /// из неё активацию и подписку. Сначала проверяется доступность облака; при недоступности
        /// состояние сразу становится Offline. Запрос повторяется до 4 раз с паузами 0/1/2/4 с.</summary>
        public async Task FindAndApplyActivationAsync()
        {
            // Without a registration number ("-" marks an unread value) the method returns before
            // touching CloudState.
            var rnm = _snap.KktRegNumber;
            if (string.IsNullOrWhiteSpace(rnm) || rnm == "-") return;

            // ConfigureAwait(false) lets later steps continue on pool threads, which is why every
            // state change below goes through UiInvokeAsync.
            await UiInvokeAsync(() => CloudState = CloudConnState.Checking).ConfigureAwait(false);

            // A failed reachability probe switches to Offline at once, with no retries; the
            // 30-second timer then retries while connected.
            var probe = await CloudConnectivityCheck.ProbeAsync(2000).ConfigureAwait(false);
            if (!probe.Reachable)
            {
                Log($"Облако недоступно: {probe}");
                await UiInvokeAsync(() =>
                {
                    CloudLastError = probe.Reason + ": " + probe.Detail;
                    CloudState = CloudConnState.Offline;
                }).ConfigureAwait(false);
                return;
            }

            // The attempts wait 0, 1, 2 and 4 s before running, so a complete failure spends about
            // 7 s in delays plus the request times.
            var backoffsMs = new[] { 0, 1_000, 2_000, 4_000 };
            Exception? lastEx = null;

            for (int attempt = 0; attempt < backoffsMs.Length; attempt++)
            {
                if (backoffsMs[attempt] > 0)
                    await Task.Delay(backoffsMs[attempt]).ConfigureAwait(false);

                try
                {
                    // For example, " 12 34 " is sent as "1234", and the "---" marker is sent as
                    // null.
                    var normalizedRudesk = RudeskId == null || RudeskId == "---" ? null : RudeskId.Replace(" ", "").Trim();
                    var data = await _cloudLog.FindOrCreateByRnmAsync(rnm, _snap, Log, normalizedRudesk).ConfigureAwait(false);

                    // A null result resets lastEx, so after the last attempt the error text
                    // reflects only that attempt: a final null reports an empty response even if
                    // earlier attempts threw.
                    if (data == null)
                    {
                        Log($"FindOrCreateByRnm: попытка {attempt + 1}/{backoffsMs.Length} вернула null.");
                        lastEx = null;
                        continue;
                    }

                    // The row number and key are set before ApplySheetRowData, so the pushes that
                    // follow already have a target row.
                    await UiInvokeAsync(() =>
                    {
                        _currentSheetRow = data.SheetRow;
                        _currentLicenseKey = data.LicenseKey ?? "";
                        ApplySheetRowData(data);
                        CloudLastError = "";
                        CloudState = CloudConnState.Online;
                    }).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log($"FindOrCreateByRnm (attempt {attempt + 1}): {ex.Message}");
                }
            }

            await UiInvokeAsync(() =>
            {
                // Попытки исчерпаны: пустой ответ считается отказом так же, как исключение.
                CloudState = CloudConnState.Offline;
                if (lastEx != null)
                {
                    CloudLastError = "API: " + lastEx.Message;
                }
                else
                {
                    CloudLastError = "API: получен пустой ответ от Google Sheets";
                }
            }).ConfigureAwait(false);
            // The log line appears only when the last attempt threw; the empty-response case is
            // visible only through CloudLastError.
            if (lastEx != null)
                Log("FindAndApplyActivationAsync: все попытки исчерпаны. Last EX: " + lastEx.Message);
        }

        /// <summary>Перечитывает из Sheets только данные активации и подписки,
        /// не трогая остальную телеметрию.</summary>
        public async Task RereadActivationAsync()
        {
            // Rows below 2, including the -1 value set on disconnect, mean no client row is known,
            // so nothing is read.
            if (_currentSheetRow < 2) return;

            try
            {
                var data = await _cloudLog.RereadActivationAsync(_currentSheetRow, Log);
                if (data == null) return;
                // Unlike the full lookup, a blank key here leaves the existing key in place.
                if (!string.IsNullOrWhiteSpace(data.LicenseKey)) _currentLicenseKey = data.LicenseKey;
                ApplySheetRowData(data);
            }
            catch (Exception ex)
            {
                Log("RereadActivationAsync EX: " + ex.Message);
            }
        }

        private void ApplySheetRowData(SheetRowData data)
        {
            var wasActivated = _isActivated;
            // Only the value "Да" (case-insensitive) in the activation column activates; any other
            // text or an empty cell clears activation.
            _isActivated = string.Equals(data.Activation, "Да", StringComparison.OrdinalIgnoreCase);
            if (wasActivated != _isActivated)
            {
                Log($"Активация изменена: {wasActivated} → {_isActivated} (из Google Sheets, колонка H='{data.Activation}')");
            }
            _clockTampered = data.ClockTampered;

            _subscriptionEndDateStr = data.SubscriptionEndDate;
            _subscriptionEndDateTime = null;

            if (!string.IsNullOrWhiteSpace(data.SubscriptionEndDate))
            {
                // A null result, whether from a blank or an unparsable date, counts as "not
                // expired" in the check below.
                _subscriptionEndDateTime = GoogleSheetsKktLogService.TryParseDate(data.SubscriptionEndDate);
            }

            var subActiveData = string.Equals(data.Subscription, "Да", StringComparison.OrdinalIgnoreCase);
            var notExpiredData = _subscriptionEndDateTime == null
                                 || DateTime.Now <= _subscriptionEndDateTime.Value;

            // Подписка активируется только если ВСЕ условия выполнены:
            //  1. Колонка I = "Да"
            //  2. Срок не истёк
            //  3. Часы системы не переведены назад (ClockTampered = false)
            var wasSubActive = _isSubscriptionActive;
            // For example, "да" in the subscription column with an end date still ahead and
            // untouched clocks gives active; if the date is past or the clocks were tampered with,
            // it gives inactive.
            var newSubActive = subActiveData && notExpiredData && !_clockTampered;
            if (wasSubActive != newSubActive)
            {
                Log($"Подписка изменена: {wasSubActive} → {newSubActive} " +
                    $"(колонка I='{data.Subscription}', срок='{data.SubscriptionEndDate}', истёк={!notExpiredData}, часы={_clockTampered})");
            }
            _isSubscriptionActive = newSubActive;
            // Both subscription flags are always assigned the same value here.
            _hasCorrectionsSubscription = _isSubscriptionActive;

            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(HasCorrectionsSubscription));
            OnPropertyChanged(nameof(CanOpenCorrections));
            OnPropertyChanged(nameof(SubscriptionHint));
            OnPropertyChanged(nameof(ActivationHint));
            OnPropertyChanged(nameof(ClockTampered));
            RaiseCommandStates();
            RebuildNotices();
        }

        public async Task SmartUpdateToCloudAsync()
        {
            // Needs a known client row (2 or higher) and a connected register. The service
            // receives both snapshots and decides itself which values changed.
            if (_currentSheetRow < 2 || !_snap.IsConnected) return;
            try
            {
                var normalizedRudesk = RudeskId == null || RudeskId == "---" ? null : RudeskId.Replace(" ", "").Trim();
                // Block reasons are recomputed from the current snapshot and the driver's last
                // error on every push, not taken from the last RebuildNotices.
                var blockReasons = KktBlockReasons.Analyze(_snap, LastKktErrorCode, LastKktErrorRawText);
                var blockReasonsValue = KktBlockReasons.ToSheetValue(_snap, blockReasons, null);
                await _cloudLog.UpdateDeviceDataIfChangedAsync(
                    _currentSheetRow, _snap, _previousSnap, ClockTampered, Log, _currentLicenseKey, _tag2108Enabled, normalizedRudesk, blockReasonsValue);
            }
            catch (Exception ex)
            {
                Log("SmartUpdateToCloudAsync EX: " + ex.Message);
            }
        }

        /// <summary>Догружает в KKT_LOG статистику всех корректировочных чеков из архива.</summary>
        public async Task SyncCorrectionLogToCloudAsync()
        {
            // The connected snapshot is required because the upload is made for that register.
            if (!_snap.IsConnected) return; // нечего делать без подключённой кассы
            try
            {
                var stats = _correctionArchive.GetAllMonthlyStats();
                if (stats.Count == 0)
                {
                    Log("KKT_LOG: нет данных для выгрузки.");
                    return;
                }
                var store = new AppSettingsStore("EvvoDex");
                var settings = store.Load();
                Log($"KKT_LOG: найдено {stats.Count} месяцев с данными.");
                // The button counters stored in the settings are sent together with the correction
                // statistics.
                await _cloudLog.SyncCorrectionStatsToLogAsync(_snap, stats, Log,
                    settings.CloseShiftCounts, settings.PrintLastDocCopyCounts);
            }
            catch (Exception ex)
            {
                Log("SyncCorrectionLogToCloudAsync EX: " + ex.Message);
            }
        }

        // ========== IP-распознавание кассы ==========

        private readonly NetworkInfoService _networkInfo = new();

        private void LoadSavedIpSettings()
        {
            try
            {
                var store = new AppSettingsStore("EvvoDex");
                var s = store.Load();
                if (!string.IsNullOrWhiteSpace(s.LastIpAddress))
                    _kkmIpAddress = s.LastIpAddress;
                if (s.LastIpPort > 0)
                    _kkmIpPort = s.LastIpPort.ToString();
                // Only the exact text "IP" switches to IP mode; any other stored value keeps USB
                // mode.
                if (s.LastConnectionMode == "IP")
                    _isIpMode = true;
                if (!string.IsNullOrWhiteSpace(s.ToiletCode))
                    _toiletCodeText = s.ToiletCode;
                // Restores cached network identifiers so the network service has values before any
                // fresh lookup.
                _networkInfo.LoadFromCache(s.CachedExternalIp, s.CachedInternalIp, s.CachedMacAddress);
            }
            catch (Exception ex) { Log("LoadSavedIpSettings EX: " + ex.Message); }
        }

        /// <summary>
        /// Logger failures are swallowed so logging can never break a command or a background task.
        /// </summary>
        internal void Log(string s)
        {
            try { _logger.WriteLine(s); } catch { /* логгер недоступен — запись теряется */ }
        }

        private void OnPropertyChanged([CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        // Выполняет действие в UI-потоке; без диспетчера или уже в UI-потоке — сразу.
        private static Task UiInvokeAsync(Action action)
        {
            // Uses the application's dispatcher, not _uiDispatcher. With no application, or when
            // already on the UI thread, the action runs synchronously and a completed task is
            // returned.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }

        // ========== Блок-лист ККМ ==========
        public bool HasNotices => Notices.Count > 0;

        private void WireNotices()
        {
            Notices.CollectionChanged += (_, __) => OnPropertyChanged(nameof(HasNotices));
        }

        public bool IsKkmBlocked { get; private set; }
        private string _lastLoggedBlockReasons = string.Empty;
        public string KkmBlockReasonsText { get; private set; } = string.Empty;

        private void RebuildNotices()
        {
            // The list is rebuilt from scratch each time, so notices no longer supported by the
            // health result vanish.
            Notices.Clear();

            // Не подключены — блокировки нет
            if (!IsConnected)
            {
                SetBlockState(false, string.Empty);
                return;
            }

            // The health reading combines the snapshot, the corrections flag and the driver's last
            // error; the notices and the block state both come from this single reading.
            var health = _healthService.ReadHealth(_snap, HasCorrectionsSubscription, LastKktErrorCode, LastKktErrorRawText);
            foreach (var notice in _noticeBuilder.Build(health))
                Notices.Add(notice);
            var reasonsText = KktBlockReasons.ToText(health.BlockReasons);
            SetBlockState(health.IsBlocked, reasonsText);

            // Журнал — только при изменении состояния (не спамить на каждый refresh)
            if (reasonsText != _lastLoggedBlockReasons)
            {
                // Logs only when the reasons text changes, so repeated refreshes with the same
                // state write nothing. Going from blocked to no reasons updates the stored text
                // without a log line.
                _lastLoggedBlockReasons = reasonsText;
                if (health.IsBlocked)
                    Log("❌ ККМ заблокирована. Причины:\n" + reasonsText);
                else if (reasonsText.Length > 0)
                    Log("⚠ Состояние ККМ:\n" + reasonsText);
            }
        }

        /// <summary>Единый анализ состояния ККМ — для карточки и для «Скопировать отчёт».</summary>
        public List<BlockReason> GetBlockReasons()
        {
            // Returns an empty list while disconnected, so callers never analyze a stale snapshot.
            if (!IsConnected) return new List<BlockReason>();
            return KktBlockReasons.Analyze(_snap, LastKktErrorCode, LastKktErrorRawText);
        }

        /// <summary>Диагностика: все сырые показатели статуса ККМ — для отчёта.</summary>
        public List<KeyValuePair<string, string>> GetBlockDiagnostics()
        {
            if (!IsConnected) return new List<KeyValuePair<string, string>>();
            return KktBlockReasons.BuildDiagnostics(_snap, LastKktErrorCode, LastKktErrorRawText);
        }

        /// <summary>Текст для кнопки «Скопировать отчёт» — на свежих данных снимка.</summary>
        public string BuildBlockReportText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Состояние ККМ на {DateTime.Now:dd.MM.yyyy HH:mm}");
            if (!IsConnected)
            {
                sb.AppendLine("ККМ не подключена.");
                return sb.ToString();
            }
            var reasons = GetBlockReasons();
            // Reports one of three states: blocked, warnings only when there are reasons but no
            // block, or working when the list is empty.
            sb.AppendLine(KktBlockReasons.IsBlocked(_snap, reasons)
                ? "СТАТУС: ЗАБЛОКИРОВАНА"
                : (reasons.Count > 0 ? "СТАТУС: есть предупреждения" : "СТАТУС: работает"));
            if (reasons.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Причины:");
                sb.AppendLine(KktBlockReasons.ToText(reasons));
            }
            sb.AppendLine();
            sb.AppendLine("Данные ККМ:");
            foreach (var kv in GetBlockDiagnostics())
                sb.AppendLine($"{kv.Key}: {kv.Value}");
            return sb.ToString();
        }

        /// <summary>Перечитывает состояние ККМ и обновляет блок-лист.</summary>
        public Task RefreshBlockStatusAsync()
        {
            // Unlike the other refreshes, this neither pushes to the cloud nor replaces
            // _previousSnap.
            if (!IsConnected) return Task.CompletedTask;
            return RunBusy(async () =>
            {
                BusyText = "Читаю состояние ККМ...";
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
            });
        }

        private void SetBlockState(bool blocked, string text)
        {
            // Change events fire only when either value differs, so identical rebuilds stay
            // silent.
            if (IsKkmBlocked == blocked && KkmBlockReasonsText == text) return;
            IsKkmBlocked = blocked;
            KkmBlockReasonsText = text;
            OnPropertyChanged(nameof(IsKkmBlocked));
            OnPropertyChanged(nameof(KkmBlockReasonsText));
        }

        // ========== СОСТОЯНИЕ ОБЛАКА ==========

        public CloudConnState CloudState
        {
            get => _cloudState;
            // The icon and text depend only on the state, so both are raised alongside it.
            set
            {
                if (_cloudState == value) return;
                _cloudState = value;
                OnPropertyChanged(nameof(CloudState));
                OnPropertyChanged(nameof(CloudStateIcon));
                OnPropertyChanged(nameof(CloudStateText));
            }
        }

        /// <summary>
        /// Any state other than Online or Offline, in practice Checking, shows the ellipsis.
        /// </summary>
        public string CloudStateIcon => _cloudState switch
        {
            CloudConnState.Online => "☁",
            CloudConnState.Offline => "⚠",
            _ => "…"
        };

        /// <summary>
        /// When Offline, the stored error text replaces the generic "will retry" message; for
        /// example, an API failure shows "Облако: API: &lt;message&gt;".
        /// </summary>
        public string CloudStateText => _cloudState switch
        {
            CloudConnState.Online => "Облако: подключено",
            CloudConnState.Offline => string.IsNullOrWhiteSpace(_cloudLastError)
                ? "Облако: недоступно — повторим автоматически"
                : "Облако: " + _cloudLastError,
            _ => "Облако: проверка…"
        };

        public string CloudLastError
        {
            get => _cloudLastError;
            set
            {
                if (_cloudLastError == value) return;
                // Null is stored as an empty string, which makes CloudStateText fall back to the
                // generic offline message.
                _cloudLastError = value ?? "";
                OnPropertyChanged(nameof(CloudLastError));
                OnPropertyChanged(nameof(CloudStateText));
            }
        }

        public bool IsLogEnabled
        {
            get => _isLogEnabled;
            set
            {
                if (_isLogEnabled == value) return;
                _isLogEnabled = value;
                OnPropertyChanged(nameof(IsLogEnabled));
                OnPropertyChanged(nameof(LogIcon));
                OnPropertyChanged(nameof(LogText));
            }
        }

        public string LogIcon => _isLogEnabled ? "🟢" : "⚫";

        public string LogText => _isLogEnabled ? "Лог: вкл" : "Лог: выкл";

        // ========== НУЛЕВЫЕ СУММЫ Z-ОТЧЁТА ==========

        public KktChecks.ZeroSumsDisableResult ZeroSumsState
        {
            get => _zeroSumsState;
            set
            {
                if (_zeroSumsState == value) return;
                _zeroSumsState = value;
                OnPropertyChanged(nameof(ZeroSumsState));
                OnPropertyChanged(nameof(ZeroSumsStateIcon));
                OnPropertyChanged(nameof(ZeroSumsStateText));
            }
        }

        /// <summary>
        /// Both success results show the same check mark, NotSupported shows a question mark, and
        /// any other result, such as Failed, shows the warning icon.
        /// </summary>
        public string ZeroSumsStateIcon => _zeroSumsState switch
        {
            KktChecks.ZeroSumsDisableResult.Disabled => "✅",
            KktChecks.ZeroSumsDisableResult.AlreadyDisabled => "✅",
            KktChecks.ZeroSumsDisableResult.NotSupported => "❓",
            _ => "⚠"
        };

        public string ZeroSumsStateText => _zeroSumsState switch
        {
            KktChecks.ZeroSumsDisableResult.Disabled => "Нули в Z-отчёте: скрыты",
            KktChecks.ZeroSumsDisableResult.AlreadyDisabled => "Нули в Z-отчёте: уже скрыты",
            KktChecks.ZeroSumsDisableResult.NotSupported => "Нули в Z-отчёте: не определено (используется per-report флаг)",
            _ => "Нули в Z-отчёте: печатаются"
        };

        // ========== КОМАНДЫ ==========

        public RelayCommand ConnectCommand { get; }
        public RelayCommand DisconnectCommand { get; }
        public RelayCommand CheckShiftCommand { get; }
        public RelayCommand OpenShiftCommand { get; }
        public RelayCommand CloseShiftAllCommand { get; }
        public RelayCommand PrintLastDocCopyCommand { get; }
        public RelayCommand OpenCorrectionCommand { get; }
        public RelayCommand WriteToiletCodeCommand { get; }
        public RelayCommand UpdateCommand { get; }
        public RelayCommand PostponeUpdateCommand { get; }
        public RelayCommand CheckUpdatesCommand { get; }

        /// <summary>
        /// Raised by OpenCorrection only after every gate passes; whoever subscribes opens the
        /// correction window.
        /// </summary>
        public Action? OpenCorrectionRequested { get; set; }

        public string ToiletCodeText
        {
            get => _toiletCodeText;
            set
            {
                if (_toiletCodeText == value) return;
                // Null is stored as an empty string, so WriteToiletCodeAsync always receives a
                // string.
                _toiletCodeText = value ?? "";
                OnPropertyChanged(nameof(ToiletCodeText));
            }
        }

        public RelayCommand ScanNetworkCommand { get; }

        // ========== ДАННЫЕ ККТ ==========

        public bool IsConnected => _snap.IsConnected;

        public bool IsBusy => _busy;

        /// <summary>
        /// The snapshot's own status text wins; the connected/disconnected fallback is used only
        /// when it is null.
        /// </summary>
        public string StatusText => _snap.StatusText ?? (IsConnected ? "Подключено" : "Не подключено");

        public string BusyText
        {
            get => _busyText;
            // Only this class sets it. RunBusy clears texts ending in "..." when an action
            // finishes, while other messages stay until replaced.
            private set
            {
                if (_busyText == value) return;
                _busyText = value;
                OnPropertyChanged(nameof(BusyText));
            }
        }

        /// <summary>
        /// Every device field falls back to "-" (or a fixed operator text) so bindings never show
        /// null.
        /// </summary>
        public string OperatorInfoText => _snap.OperatorInfoText ?? "Оператор: системный администратор";
        public string ConnectedPort => _snap.ComPort ?? "-";
        public string ConnectedBaud => _snap.Baud ?? "-";
        public string ModelName => _snap.ModelName ?? "-";
        public string SerialNumber => _snap.SerialNumber ?? "-";
        /// <summary>
        /// Both names are aliases of SerialNumber and are raised with it in RaiseAll.
        /// </summary>
        public string FactoryNumber => SerialNumber;
        public string KktFactoryNumber => SerialNumber;
        public string KktVatin => _snap.Inn ?? "-";
        public string OrgName => _snap.OrgName ?? "-";
        public string OrgNameShort => OrgNameFormatter.Shorten(_snap.OrgName);
        public string KktRegNumber => _snap.KktRegNumber ?? "-";

        public string ShiftUiText
        {
            get
            {
                // The 24-hour flag takes precedence over the shift state text.
                if (_snap.IsShiftExpired24h) return "Истекла (>24ч)";
                var s = _snap.ShiftText;
                if (string.IsNullOrWhiteSpace(s) || s == "-") return "-";
                // Formats the state with only its first letter capitalized; for example, "ОТКРЫТА"
                // becomes "Открыта".
                return char.ToUpper(s[0]) + s.Substring(1).ToLower();
            }
        }

        public string Shift24hUiText => _snap.Shift24hText ?? "-";

        public string ShiftNumber => _snap.ShiftNumber?.ToString() ?? "-";

        public string ShiftOpenedAtText
        {
            get
            {
                var opened = _snap.ShiftOpenedAt;
                // Years up to 2000 count as unset clock values and display as "-".
                if (opened.HasValue && opened.Value.Year > 2000)
                    return opened.Value.ToString("dd.MM.yyyy HH:mm");
                return "-";
            }
        }

        public string ShiftDurationText
        {
            get
            {
                var opened = _snap.ShiftOpenedAt;
                if (!opened.HasValue || opened.Value.Year < 2000) return "-";
                // The absolute elapsed time is formatted, so an open time in the future still gets
                // a duration plus a warning. For example, 26 h 5 min gives "26ч 5м", and 45 min
                // gives "45м".
                var elapsed = DateTime.Now - opened.Value;
                var abs = elapsed.Duration();
                var text = abs.TotalHours >= 1
                    ? $"{(int)abs.TotalHours}ч {abs.Minutes}м"
                    : $"{(int)abs.TotalMinutes}м";
                if (elapsed.TotalSeconds < 0)
                    text += " ⚠ часы расходятся";
                return text;
            }
        }

        public bool IsShiftExpired24h => _snap.IsShiftExpired24h;

        public string ShiftExpired => IsShiftExpired24h ? "Да" : "Нет";

        public string FfdNumber => _snap.FfdNumber ?? "-";

        public bool IsFfd12OrHigher => _snap.IsFfd12OrHigher;

        public string FfdKkt
        {
            get
            {
                // A non-blank KKT FFD value is returned as-is. Otherwise the KKT part is always
                // "-" and only the storage part can carry a value.
                if (!string.IsNullOrWhiteSpace(_snap.FfdKkt)) return _snap.FfdKkt;
                var kkt = string.IsNullOrWhiteSpace(_snap.FfdKkt) ? "-" : _snap.FfdKkt;
                var fn = string.IsNullOrWhiteSpace(_snap.FfdFn) ? "-" : _snap.FfdFn;
                return "ККТ: " + kkt + " | ФН: " + fn;
            }
        }

        public string FnNumber => _snap.FnNumber ?? "-";

        public string FnDaysLeft => _snap.FnDaysLeft.HasValue ? _snap.FnDaysLeft.Value.ToString() : "-";

        public string FnExpireDate
        {
            get
            {
                if (_snap.FnValidTo.HasValue)
                    return _snap.FnValidTo.Value.ToString("dd.MM.yyyy");
                // The expiry date from the storage is preferred. Otherwise the date is computed
                // from the days left, so for example 30 days left gives today plus 30 days.
                if (_snap.FnDaysLeft.HasValue)
                    return DateTime.Today.AddDays(_snap.FnDaysLeft.Value).ToString("dd.MM.yyyy");
                return "-";
            }
        }

        public string OfdUnsentDisplay
        {
            get
            {
                // An unknown flag shows "-", false shows "Нет", and true shows the count when one
                // is known.
                if (!_snap.OfdHasUnsent.HasValue) return "-";
                if (!_snap.OfdHasUnsent.Value) return "Нет";
                var count = _snap.OfdUnsentDocumentsCount;
                return count.HasValue ? $"Есть ({count.Value} шт.)" : "Есть";
            }
        }

        /// <summary>
        /// Stricter than the display text: needs the flag set and a known count above zero.
        /// </summary>
        public bool HasOfdUnsent =>
            _snap.OfdHasUnsent.GetValueOrDefault() && _snap.OfdUnsentDocumentsCount.GetValueOrDefault() > 0;

        public string TaxSystems => _snap.TaxSystems ?? "-";
        public string OfdInn => _snap.OfdInn ?? "-";
        public string OfdName => _snap.OfdName ?? "-";
        public string RetailAddress => _snap.RetailAddress ?? "-";
        public string PlaceOfSettlement => _snap.PlaceOfSettlement ?? "-";
        public string MarkingEnabled => _snap.MarkingEnabled ?? "-";
        public string ExciseEnabled => _snap.ExciseEnabled ?? "-";

        // ========== СОСТОЯНИЕ ОБНОВЛЕНИЯ ==========

        public bool UpdateAvailable
        {
            get => _updateAvailable;
            // Every change also re-raises the KKT-blocked hint and the two update commands through
            // RaiseUpdateState.
            set
            {
                if (_updateAvailable == value) return;
                _updateAvailable = value;
                OnPropertyChanged(nameof(UpdateAvailable));
                RaiseUpdateState();
            }
        }

        /// <summary>
        /// RaiseAll also calls RaiseUpdateState, so this hint follows connects and disconnects as
        /// well as update-state changes.
        /// </summary>
        public bool IsUpdateBlockedByKkt => _updateAvailable && IsConnected;

        public string UpdateWaitHint => IsUpdateBlockedByKkt
            ? "ККМ подключена — обновление подождёт. Отключитесь от ККМ, чтобы установить."
            : "Новая версия готова к установке.";

        private void RaiseUpdateState()
        {
            OnPropertyChanged(nameof(IsUpdateBlockedByKkt));
            OnPropertyChanged(nameof(UpdateWaitHint));
            // On the UI thread the commands are raised directly; otherwise the raise is queued
            // with BeginInvoke and this call returns without waiting.
            if (_uiDispatcher.CheckAccess())
            {
                UpdateCommand?.RaiseCanExecuteChanged();
                PostponeUpdateCommand?.RaiseCanExecuteChanged();
                return;
            }
            _uiDispatcher.BeginInvoke(new Action(() =>
            {
                UpdateCommand?.RaiseCanExecuteChanged();
                PostponeUpdateCommand?.RaiseCanExecuteChanged();
            }));
        }

        public string UpdateButtonText
        {
            get => _updateButtonText;
            set
            {
                if (_updateButtonText == value) return;
                _updateButtonText = value;
                OnPropertyChanged(nameof(UpdateButtonText));
            }
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading == value) return;
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
                OnPropertyChanged(nameof(IsDownloadIndeterminate));
            }
        }

        public int DownloadPercent
        {
            get => _downloadPercent;
            set
            {
                if (_downloadPercent == value) return;
                _downloadPercent = value;
                OnPropertyChanged(nameof(DownloadPercent));
                OnPropertyChanged(nameof(IsDownloadIndeterminate));
            }
        }

        /// <summary>
        /// Shows an indeterminate bar while downloading until the first nonzero progress value
        /// arrives.
        /// </summary>
        public bool IsDownloadIndeterminate => _isDownloading && _downloadPercent == 0;

        public string DownloadStatusText
        {
            get => _downloadStatusText;
            set
            {
                if (_downloadStatusText == value) return;
                _downloadStatusText = value;
                OnPropertyChanged(nameof(DownloadStatusText));
            }
        }

        public string AppVersionText => "v" + AppVersion.Text;

        public string RudeskId
        {
            get => _rudeskId;
            set
            {
                if (_rudeskId == value) return;
                // Any non-"---" value is sent, with its spaces removed, on the next lookup or
                // cloud push.
                _rudeskId = value;
                OnPropertyChanged(nameof(RudeskId));
            }
        }

        public bool IsDeviceInfoExpanded
        {
            get => _isDeviceInfoExpanded;
            set
            {
                if (_isDeviceInfoExpanded == value) return;
                _isDeviceInfoExpanded = value;
                OnPropertyChanged(nameof(IsDeviceInfoExpanded));
            }
        }

        // ========== РЕЖИМ ПОДКЛЮЧЕНИЯ ==========

        public bool IsUsbMode
        {
            get => !_isIpMode;
            set
            {
                // Setting either mode property to false does nothing; only setting the other one
                // to true switches. So the pair always has exactly one mode on.
                if (!value) return;
                if (!_isIpMode) return;
                _isIpMode = false;
                OnPropertyChanged(nameof(IsUsbMode));
                OnPropertyChanged(nameof(IsIpMode));
            }
        }

        public bool IsIpMode
        {
            get => _isIpMode;
            set
            {
                if (!value) return;
                if (_isIpMode) return;
                _isIpMode = true;
                OnPropertyChanged(nameof(IsIpMode));
                OnPropertyChanged(nameof(IsUsbMode));
            }
        }

        public string KkmIpAddress
        {
            get => _kkmIpAddress;
            set
            {
                if (_kkmIpAddress == value) return;
                _kkmIpAddress = value;
                OnPropertyChanged(nameof(KkmIpAddress));
            }
        }

        public string KkmIpPort
        {
            get => _kkmIpPort;
            set
            {
                if (_kkmIpPort == value) return;
                _kkmIpPort = value;
                OnPropertyChanged(nameof(KkmIpPort));
            }
        }

        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                if (_isScanning == value) return;
                _isScanning = value;
                OnPropertyChanged(nameof(IsScanning));
            }
        }

        public FoundKkmDevice? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (ReferenceEquals(_selectedDevice, value)) return;
                _selectedDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
                // Choosing a found device copies its address and port into the connection fields;
                // the connection mode is not changed.
                if (value != null)
                {
                    KkmIpAddress = value.IpAddress;
                    KkmIpPort = value.Port.ToString();
                }
            }
        }

        // ========== АКТИВАЦИЯ И ПОДПИСКА ==========

        public bool IsActivated
        {
            get => _isActivated;
            set
            {
                // Sheet reads write _isActivated directly in ApplySheetRowData, so this setter
                // runs only when something outside that path assigns it.
                if (_isActivated == value) return;
                _isActivated = value;
                OnPropertyChanged(nameof(IsActivated));
                OnPropertyChanged(nameof(ActivationHint));
                RaiseCommandStates();
            }
        }

        public bool IsSubscriptionActive
        {
            get => _isSubscriptionActive;
            set
            {
                if (_isSubscriptionActive == value) return;
                _isSubscriptionActive = value;
                // Assigns both subscription flags together, as ApplySheetRowData does, and
                // re-raises command states.
                _hasCorrectionsSubscription = value;
                OnPropertyChanged(nameof(IsSubscriptionActive));
                OnPropertyChanged(nameof(HasCorrectionsSubscription));
                OnPropertyChanged(nameof(CanOpenCorrections));
                OnPropertyChanged(nameof(SubscriptionHint));
                RaiseCommandStates();
            }
        }

        public bool HasCorrectionsSubscription
        {
            get => _hasCorrectionsSubscription;
            set
            {
                if (_hasCorrectionsSubscription == value) return;
                _hasCorrectionsSubscription = value;
                OnPropertyChanged(nameof(HasCorrectionsSubscription));
                OnPropertyChanged(nameof(CanOpenCorrections));
                OnPropertyChanged(nameof(SubscriptionHint));
                OpenCorrectionCommand.RaiseCanExecuteChanged();
                // Unlike the other subscription setter, this one changes only the corrections flag
                // and rebuilds notices, because the health reading depends on it.
                RebuildNotices();
            }
        }

        public bool ClockTampered => _clockTampered;

        /// <summary>
        /// Includes !_busy, so the correction command is disabled while any RunBusy action runs.
        /// The subscription test uses IsSubscriptionActive, which this class keeps equal to
        /// HasCorrectionsSubscription everywhere except HasCorrectionsSubscription's own setter.
        /// </summary>
        public bool CanOpenCorrections =>
            IsConnected && IsActivated && IsSubscriptionActive && !_clockTampered && !_busy && !IsShiftExpired24h;

        public string ActivationHint => IsActivated
            ? string.Empty
            : "Нет активации. Кнопки Закрыть/Открыть/Копия недоступны.";

        public string SubscriptionHint
        {
            get
            {
                // Checked in priority order: tampered clocks, an expired end date, no
                // subscription, a shift older than 24 h, then the end date itself. Empty means
                // active with no known end.
                if (_clockTampered)
                    return "Часы ПК переведены назад! Чеки коррекций заблокированы.";
                if (!_isSubscriptionActive && _subscriptionEndDateTime.HasValue && DateTime.Now > _subscriptionEndDateTime.Value)
                    return "Подписка истекла " + _subscriptionEndDateStr;
                if (!_isSubscriptionActive)
                    return "Нет подписки на модуль чеков коррекции";
                if (IsShiftExpired24h)
                    return "Смена старше 24ч: сначала закройте смену";
                if (_subscriptionEndDateTime.HasValue)
                    return "Подписка до: " + _subscriptionEndDateStr;
                return string.Empty;
            }
        }

        private void RaiseAll()
        {
            // Raises every property derived from the snapshot or from activation state, so any
            // code that replaces _snap must call this (and usually RebuildNotices) for the UI to
            // update.
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(OperatorInfoText));
            OnPropertyChanged(nameof(ConnectedPort));
            OnPropertyChanged(nameof(ConnectedBaud));
            OnPropertyChanged(nameof(ModelName));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(FactoryNumber));
            OnPropertyChanged(nameof(KktFactoryNumber));
            OnPropertyChanged(nameof(KktVatin));
            OnPropertyChanged(nameof(OrgName));
            OnPropertyChanged(nameof(OrgNameShort));
            OnPropertyChanged(nameof(KktRegNumber));
            OnPropertyChanged(nameof(ShiftUiText));
            OnPropertyChanged(nameof(Shift24hUiText));
            OnPropertyChanged(nameof(ShiftNumber));
            OnPropertyChanged(nameof(ShiftOpenedAtText));
            OnPropertyChanged(nameof(ShiftDurationText));
            OnPropertyChanged(nameof(IsShiftExpired24h));
            OnPropertyChanged(nameof(ShiftExpired));
            OnPropertyChanged(nameof(FfdNumber));
            OnPropertyChanged(nameof(FfdKkt));
            OnPropertyChanged(nameof(FnNumber));
            OnPropertyChanged(nameof(FnDaysLeft));
            OnPropertyChanged(nameof(FnExpireDate));
            OnPropertyChanged(nameof(OfdUnsentDisplay));
            OnPropertyChanged(nameof(TaxSystems));
            OnPropertyChanged(nameof(OfdInn));
            OnPropertyChanged(nameof(OfdName));
            OnPropertyChanged(nameof(RetailAddress));
            OnPropertyChanged(nameof(PlaceOfSettlement));
            OnPropertyChanged(nameof(MarkingEnabled));
            OnPropertyChanged(nameof(ExciseEnabled));
            OnPropertyChanged(nameof(HasNotices));
            OnPropertyChanged(nameof(HasOfdUnsent));
            OnPropertyChanged(nameof(IsDeviceInfoExpanded));
            OnPropertyChanged(nameof(CanOpenCorrections));
            OnPropertyChanged(nameof(SubscriptionHint));
            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(ActivationHint));
            OnPropertyChanged(nameof(ClockTampered));
            OnPropertyChanged(nameof(RudeskId));
            RaiseUpdateState();
        }

        /// <summary>
        /// Checking is the first member, so it is also the default value of _cloudState before any
        /// lookup.
        /// </summary>
        public enum CloudConnState { Checking, Online, Offline }
    }
}
