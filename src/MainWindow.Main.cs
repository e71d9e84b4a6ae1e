using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorviVel.StationBridge.Models;
using DorviVel.StationBridge.Services;

namespace DorviVel.StationBridge;

public sealed partial class MainWindow : Window
{
    private const string WebsiteUrl = "https://dorvivel.com/";
    private const string HelpUrl = "https://dorvivel.com/remote-rig/help";
    private const string SupportUrl = "https://weldato.com/support";
    private const int MaxLogLines = 400;

    private static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// The release this build reports to the update service, taken from the Version in the
    /// project file and cut to "major.minor.patch" so it compares with the manifest's version.
    /// </summary>
    private static readonly string CurrentReleaseVersion = ReadReleaseVersion();

    // The manifest is small, so a short timeout keeps a dead service from hanging a check; the
    // installer download gets long enough for a slow line.
    private static readonly HttpClient UpdateHttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly HttpClient UpdateDownloadClient = new() { Timeout = TimeSpan.FromMinutes(30) };

    // 0 is "no limit"; CollectSettings indexes this array with TxLimitBox's selected index.
    private static readonly int[] TxLimitMinutes = { 0, 1, 3, 5, 10, 15, 20, 30 };

    private readonly int[] _baudRates = { 4800, 9600, 19200, 38400, 57600, 115200 };
    private readonly ObservableCollection<string> _ports = new();
    private readonly ObservableCollection<AudioDeviceInfo> _inputs = new();
    private readonly ObservableCollection<AudioDeviceInfo> _outputs = new();
    private readonly Queue<string> _logLines = new();
    private readonly StationBridgeEngine _engine = new();
    private readonly SettingsStore _settingsStore = new();
    // Cancelled when the window closes, which ends the background update checks.
    private readonly CancellationTokenSource _lifetimeCts = new();
    private BridgeSettings _settings;
    private string _bridgeToken = string.Empty;
    private CancellationTokenSource? _recoveryCts;
    private bool _loading;
    private bool _closing;
    private bool _closeReady;
    private bool _updateInProgress;
    // Set while code moves BroadcastToggle itself, so the change is not taken as a user request.
    private bool _settingBroadcastToggle;

    private readonly Grid LoginView;
    private readonly TextBox CallsignBox;
    private readonly TextBox PasswordBox;
    private readonly CheckBox RememberLoginBox;
    private readonly Border LoginStatusBorder;
    private readonly TextBlock LoginStatusText;
    private readonly Button SignInButton;
    private readonly Button LoginSupportButton;
    private readonly ScrollViewer BridgeView;
    private readonly TextBlock HeaderVersionText;
    private readonly Button StationTabButton;
    private readonly Button AboutTabButton;
    private readonly Border AboutPanel;
    private readonly Grid StationPanel;
    private readonly TextBlock AboutVersionText;
    private readonly Button AboutWebsiteButton;
    private readonly Button AboutHelpButton;
    private readonly Button AboutSupportButton;
    private readonly ComboBox RadioModelBox;
    private readonly ComboBox PttMethodBox;
    private readonly TextBlock ComPortLabel;
    private readonly ComboBox ComPortBox;
    private readonly ComboBox BaudRateBox;
    private readonly StackPanel CivPanel;
    private readonly TextBox CivAddressBox;
    private readonly Grid HamlibPanel;
    private readonly TextBox HamlibModelBox;
    private readonly TextBox HamlibAddressBox;
    private readonly TextBlock RadioNoteText;
    private readonly ComboBox TxLimitBox;
    private readonly ComboBox ItuRegionBox;
    private readonly CheckBox BandLockBox;
    private readonly Button TestRadioButton;
    private readonly ComboBox AudioInputBox;
    private readonly ComboBox AudioOutputBox;
    private readonly Button RefreshDevicesButton;
    private readonly Button AutoDetectButton;
    private readonly CheckBox AutoStartBox;
    private readonly CheckBox AutoReconnectBox;
    private readonly Button SaveSettingsButton;
    private readonly TextBlock TopStatusText;
    private readonly TextBlock BridgeNameText;
    private readonly TextBlock SignedInCallsignText;
    private readonly Button SignOutButton;
    private readonly TextBlock BridgeStatusText;
    private readonly Button StartStopButton;
    private readonly Button RefreshRigButton;
    private readonly TextBlock CatStateText;
    private readonly TextBlock AudioStateText;
    private readonly TextBlock PttStateText;
    private readonly TextBlock FrequencyText;
    private readonly TextBlock BandText;
    private readonly TextBlock ModeText;
    private readonly ProgressBar RxMeter;
    private readonly TextBlock RxMeterText;
    private readonly ProgressBar TxMeter;
    private readonly TextBlock TxMeterText;
    private readonly ToggleSwitch BroadcastToggle;
    private readonly TextBlock BroadcastStatusText;
    private readonly CheckBox AutoResumeLiveRadioBox;
    private readonly TextBox ShareUrlBox;
    private readonly Button CopyShareButton;
    private readonly Button OpenShareButton;
    private readonly TextBox LogBox;
    private readonly Button CheckUpdatesButton;
    private readonly Button SupportButton;

    /// <summary>
    /// Builds the layout, takes every named control from the window's name scope, fills the
    /// pickers, shows the saved settings and wires the handlers. A remembered sign-in opens
    /// straight on the bridge view; the automatic start and the update checks begin once the
    /// window is open.
    /// </summary>
    public MainWindow()
    {
        BuildLayout();
        var names = NameScope.GetNameScope(this)
            ?? throw new InvalidOperationException("The window layout has no name scope.");
        T Named<T>(string name) where T : class =>
            names.Find<T>(name) ?? throw new InvalidOperationException($"The window layout has no control named {name}.");

        LoginView = Named<Grid>(nameof(LoginView));
        CallsignBox = Named<TextBox>(nameof(CallsignBox));
        PasswordBox = Named<TextBox>(nameof(PasswordBox));
        RememberLoginBox = Named<CheckBox>(nameof(RememberLoginBox));
        LoginStatusBorder = Named<Border>(nameof(LoginStatusBorder));
        LoginStatusText = Named<TextBlock>(nameof(LoginStatusText));
        SignInButton = Named<Button>(nameof(SignInButton));
        LoginSupportButton = Named<Button>(nameof(LoginSupportButton));
        BridgeView = Named<ScrollViewer>(nameof(BridgeView));
        HeaderVersionText = Named<TextBlock>(nameof(HeaderVersionText));
        StationTabButton = Named<Button>(nameof(StationTabButton));
        AboutTabButton = Named<Button>(nameof(AboutTabButton));
        AboutPanel = Named<Border>(nameof(AboutPanel));
        StationPanel = Named<Grid>(nameof(StationPanel));
        AboutVersionText = Named<TextBlock>(nameof(AboutVersionText));
        AboutWebsiteButton = Named<Button>(nameof(AboutWebsiteButton));
        AboutHelpButton = Named<Button>(nameof(AboutHelpButton));
        AboutSupportButton = Named<Button>(nameof(AboutSupportButton));
        RadioModelBox = Named<ComboBox>(nameof(RadioModelBox));
        PttMethodBox = Named<ComboBox>(nameof(PttMethodBox));
        ComPortLabel = Named<TextBlock>(nameof(ComPortLabel));
        ComPortBox = Named<ComboBox>(nameof(ComPortBox));
        BaudRateBox = Named<ComboBox>(nameof(BaudRateBox));
        CivPanel = Named<StackPanel>(nameof(CivPanel));
        CivAddressBox = Named<TextBox>(nameof(CivAddressBox));
        HamlibPanel = Named<Grid>(nameof(HamlibPanel));
        HamlibModelBox = Named<TextBox>(nameof(HamlibModelBox));
        HamlibAddressBox = Named<TextBox>(nameof(HamlibAddressBox));
        RadioNoteText = Named<TextBlock>(nameof(RadioNoteText));
        TxLimitBox = Named<ComboBox>(nameof(TxLimitBox));
        ItuRegionBox = Named<ComboBox>(nameof(ItuRegionBox));
        BandLockBox = Named<CheckBox>(nameof(BandLockBox));
        TestRadioButton = Named<Button>(nameof(TestRadioButton));
        AudioInputBox = Named<ComboBox>(nameof(AudioInputBox));
        AudioOutputBox = Named<ComboBox>(nameof(AudioOutputBox));
        RefreshDevicesButton = Named<Button>(nameof(RefreshDevicesButton));
        AutoDetectButton = Named<Button>(nameof(AutoDetectButton));
        AutoStartBox = Named<CheckBox>(nameof(AutoStartBox));
        AutoReconnectBox = Named<CheckBox>(nameof(AutoReconnectBox));
        SaveSettingsButton = Named<Button>(nameof(SaveSettingsButton));
        TopStatusText = Named<TextBlock>(nameof(TopStatusText));
        BridgeNameText = Named<TextBlock>(nameof(BridgeNameText));
        SignedInCallsignText = Named<TextBlock>(nameof(SignedInCallsignText));
        SignOutButton = Named<Button>(nameof(SignOutButton));
        BridgeStatusText = Named<TextBlock>(nameof(BridgeStatusText));
        StartStopButton = Named<Button>(nameof(StartStopButton));
        RefreshRigButton = Named<Button>(nameof(RefreshRigButton));
        CatStateText = Named<TextBlock>(nameof(CatStateText));
        AudioStateText = Named<TextBlock>(nameof(AudioStateText));
        PttStateText = Named<TextBlock>(nameof(PttStateText));
        FrequencyText = Named<TextBlock>(nameof(FrequencyText));
        BandText = Named<TextBlock>(nameof(BandText));
        ModeText = Named<TextBlock>(nameof(ModeText));
        RxMeter = Named<ProgressBar>(nameof(RxMeter));
        RxMeterText = Named<TextBlock>(nameof(RxMeterText));
        TxMeter = Named<ProgressBar>(nameof(TxMeter));
        TxMeterText = Named<TextBlock>(nameof(TxMeterText));
        BroadcastToggle = Named<ToggleSwitch>(nameof(BroadcastToggle));
        BroadcastStatusText = Named<TextBlock>(nameof(BroadcastStatusText));
        AutoResumeLiveRadioBox = Named<CheckBox>(nameof(AutoResumeLiveRadioBox));
        ShareUrlBox = Named<TextBox>(nameof(ShareUrlBox));
        CopyShareButton = Named<Button>(nameof(CopyShareButton));
        OpenShareButton = Named<Button>(nameof(OpenShareButton));
        LogBox = Named<TextBox>(nameof(LogBox));
        CheckUpdatesButton = Named<Button>(nameof(CheckUpdatesButton));
        SupportButton = Named<Button>(nameof(SupportButton));

        RadioModelBox.ItemsSource = RadioCatalog.All;
        // Listed in PttMethod's order, because CollectSettings casts the selected index.
        PttMethodBox.ItemsSource = new[] { "CAT command", "RTS line", "DTR line" };
        BaudRateBox.ItemsSource = _baudRates;
        TxLimitBox.ItemsSource = TxLimitMinutes
            .Select(m => m == 0 ? "No limit" : m == 1 ? "1 minute" : $"{m} minutes")
            .ToArray();
        ItuRegionBox.ItemsSource = new[] { "ITU Region 1", "ITU Region 2", "ITU Region 3" };
        ComPortBox.ItemsSource = _ports;
        AudioInputBox.ItemsSource = _inputs;
        AudioOutputBox.ItemsSource = _outputs;

        _settings = _settingsStore.Load();
        ShowSettings();

        HeaderVersionText.Text = $"Version {CurrentReleaseVersion} · Secure home station link for Remote Rig";
        AboutVersionText.Text = $"Version {CurrentReleaseVersion}";
        // Live sharing needs a running bridge; StartBridgeAsync enables the toggle.
        BroadcastToggle.IsEnabled = false;

        WireHandlers();
        ApplyRadioUi(SelectedRadio);
        RefreshDevices(initial: true);

        _bridgeToken = _settings.RememberLogin
            ? _settingsStore.UnprotectToken(_settings.ProtectedBridgeToken)
            : string.Empty;
        if (_bridgeToken.Length > 0) ShowSignedIn(BridgeNameText.Text ?? "Home Station");

        // The Run entry written by UpdateWindowsAutoStartRegistration passes --autostart; a
        // start by hand always shows the window.
        var startedWithComputer = Environment.GetCommandLineArgs()
            .Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));
        if (startedWithComputer && _settings.StartMinimized) WindowState = WindowState.Minimized;

        Opened += OnWindowOpened;
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// Puts the loaded settings into the controls. <see cref="_loading"/> is set meanwhile so
    /// OnRadioChanged keeps the saved baud rate and CI-V address instead of the radio's defaults.
    /// </summary>
    private void ShowSettings()
    {
        _loading = true;
        try
        {
            CallsignBox.Text = _settings.Callsign;
            RememberLoginBox.IsChecked = _settings.RememberLogin;
            RadioModelBox.SelectedItem = RadioCatalog.Find(_settings.RadioModel);
            PttMethodBox.SelectedIndex = Math.Clamp((int)_settings.PttMethod, 0, 2);
            BaudRateBox.SelectedItem = _settings.BaudRate;
            CivAddressBox.Text = _settings.CivAddress;
            HamlibAddressBox.Text = _settings.HamlibAddress;
            HamlibModelBox.Text = _settings.HamlibModel > 0
                ? _settings.HamlibModel.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            // A limit that is not in the list shows the 10 minute default rather than nothing.
            var limitIndex = Array.IndexOf(TxLimitMinutes, _settings.TxLimitMinutes);
            TxLimitBox.SelectedIndex = limitIndex >= 0 ? limitIndex : Array.IndexOf(TxLimitMinutes, 10);
            ItuRegionBox.SelectedIndex = Math.Clamp(_settings.ItuRegion, 1, 3) - 1;
            BandLockBox.IsChecked = _settings.BandLock;
            AutoStartBox.IsChecked = _settings.AutoStart;
            AutoReconnectBox.IsChecked = _settings.AutoReconnect;
            AutoResumeLiveRadioBox.IsChecked = _settings.AutoResumeLiveRadio;
        }
        finally
        {
            _loading = false;
        }
    }

    private void WireHandlers()
    {
        SignInButton.Click += async (_, _) => await SignInAsync();
        SignOutButton.Click += SignOutButtonOnClick;
        StartStopButton.Click += StartStopButtonOnClick;
        TestRadioButton.Click += async (_, _) => await RunSafelyAsync("Radio test", TestRadioAsync);
        RefreshDevicesButton.Click += (_, _) => RefreshDevices(initial: false);
        AutoDetectButton.Click += (_, _) => AutoDetectAudio();
        SaveSettingsButton.Click += async (_, _) => await RunSafelyAsync("Save settings", SaveSettingsAsync);
        RefreshRigButton.Click += async (_, _) => await RefreshRigAsync();
        StationTabButton.Click += (_, _) => ShowTab(about: false);
        AboutTabButton.Click += (_, _) => ShowTab(about: true);
        AboutWebsiteButton.Click += (_, _) => OpenInBrowser(WebsiteUrl);
        AboutHelpButton.Click += (_, _) => OpenInBrowser(HelpUrl);
        AboutSupportButton.Click += (_, _) => OpenInBrowser(SupportUrl);
        LoginSupportButton.Click += (_, _) => OpenInBrowser(SupportUrl);
        SupportButton.Click += (_, _) => OpenInBrowser(SupportUrl);
        CheckUpdatesButton.Click += async (_, _) => await CheckForUpdateManuallyAsync();
        RadioModelBox.SelectionChanged += (_, _) => OnRadioChanged();
        BroadcastToggle.IsCheckedChanged += async (_, _) => await OnBroadcastToggleChangedAsync();
        CopyShareButton.Click += async (_, _) => await CopyShareLinkAsync();
        OpenShareButton.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(ShareUrlBox.Text)) OpenInBrowser(ShareUrlBox.Text);
        };

        // The engine raises its events from background loops; controls are only touched on the
        // UI thread.
        _engine.Log += line => Dispatcher.UIThread.Post(() => AppendLog(line));
        _engine.StatusChanged += status => Dispatcher.UIThread.Post(() => OnEngineStatusChanged(status));
        _engine.RigStateChanged += state => Dispatcher.UIThread.Post(() => ShowRigState(state));
        _engine.Superseded += () => Dispatcher.UIThread.Post(() => _ = RunSafelyAsync("Takeover", HandleBridgeSupersededAsync));
    }

    /// <summary>
    /// Runs a handler's task and shows a failure in the status and the log instead of letting it
    /// escape from an event handler.
    /// </summary>
    private async Task RunSafelyAsync(string what, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            SetBridgeStatus($"{what} failed: {ex.Message}");
            AppendLog($"{what.ToUpperInvariant()} FAILED: {ex.Message}");
        }
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        _ = RunUpdateChecksAsync(_lifetimeCts.Token);
        // Only a bridge that was running when the app last closed is brought back, and only with
        // a remembered sign-in to start it with.
        if (_bridgeToken.Length > 0 && _settings.AutoReconnect && _settings.WasRunning)
        {
            AppendLog("Restoring the Station Bridge that was running when this computer last closed it.");
            await BeginAutomaticRecoveryAsync(startNow: true);
        }
    }

    /// <summary>
    /// Signs in with the callsign and password. The password is only sent, never kept: the box is
    /// cleared on success and the returned bridge token is stored (protected) only while
    /// Remember is ticked.
    /// </summary>
    private async Task SignInAsync()
    {
        LoginStatusBorder.IsVisible = false;
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        try
        {
            using var api = new BridgeNativeApiClient();
            var result = await api.LoginAsync(
                _settings.ApiUrl, CallsignBox.Text ?? string.Empty, PasswordBox.Text ?? string.Empty, CancellationToken.None);
            _bridgeToken = result.BridgeToken;
            _settings.Callsign = result.Callsign;
            CallsignBox.Text = result.Callsign;
            PasswordBox.Text = string.Empty;
            ShowSignedIn(result.BridgeName);
            AppendLog($"Signed in as {result.Callsign} for {result.BridgeName}.");
            await _settingsStore.SaveAsync(CollectSettings());
        }
        catch (Exception ex)
        {
            LoginStatusText.Text = ex.Message;
            LoginStatusBorder.IsVisible = true;
        }
        finally
        {
            SignInButton.Content = "Sign in to Station Bridge";
            SignInButton.IsEnabled = true;
        }
    }

    private void ShowSignedIn(string bridgeName)
    {
        SignedInCallsignText.Text = string.IsNullOrWhiteSpace(_settings.Callsign)
            ? "Signed in"
            : $"Signed in as {_settings.Callsign}";
        BridgeNameText.Text = bridgeName;
        LoginStatusBorder.IsVisible = false;
        LoginView.IsVisible = false;
        BridgeView.IsVisible = true;
    }

    /// <summary>
    /// Adds a line to the activity log, newest last, keeping only the latest lines. The engine's
    /// lines already carry a time; other lines get one here.
    /// </summary>
    private void AppendLog(string message)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => AppendLog(message));
            return;
        }

        // Multi-line exception text is folded so each entry stays one line of the log.
        message = message.ReplaceLineEndings(" ").Trim();
        var line = HasTimestamp(message) ? message : $"{DateTime.Now:HH:mm:ss}  {message}";
        _logLines.Enqueue(line);
        while (_logLines.Count > MaxLogLines) _logLines.Dequeue();
        LogBox.Text = string.Join(Environment.NewLine, _logLines);
        // Scrolling the box's own viewer keeps the newest line in sight; moving the caret instead
        // would also scroll the whole window to the log. Posted so it runs after layout has
        // measured the new text.
        if (LogBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } viewer)
            Dispatcher.UIThread.Post(viewer.ScrollToEnd, DispatcherPriority.Background);
    }

    private static bool HasTimestamp(string message) =>
        message.Length >= 8 && message[2] == ':' && message[5] == ':' &&
        char.IsAsciiDigit(message[0]) && char.IsAsciiDigit(message[1]) &&
        char.IsAsciiDigit(message[3]) && char.IsAsciiDigit(message[4]) &&
        char.IsAsciiDigit(message[6]) && char.IsAsciiDigit(message[7]);

    private void SetBridgeStatus(string status)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetBridgeStatus(status));
            return;
        }

        BridgeStatusText.Text = status;
    }

    /// <summary>
    /// Engine and remote-audio states share one event; the audio ones also set the TURN AUDIO tile.
    /// </summary>
    private void OnEngineStatusChanged(string status)
    {
        SetBridgeStatus(status);
        var audioState = DescribeAudioState(status);
        if (audioState is not null) AudioStateText.Text = audioState;
    }

    private string? DescribeAudioState(string status)
    {
        if (_engine.Audio.IsConnected || status.Contains("audio connected", StringComparison.OrdinalIgnoreCase))
            return "CONNECTED";
        var mentionsAudio = status.Contains("audio", StringComparison.OrdinalIgnoreCase)
            || status.Contains("TURN", StringComparison.Ordinal);
        if (!mentionsAudio) return null;
        if (status.Contains("ended", StringComparison.OrdinalIgnoreCase)
            || status.Contains("waiting for Remote Rig", StringComparison.OrdinalIgnoreCase)
            || status.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || status.Contains("closed", StringComparison.OrdinalIgnoreCase)
            || status.Contains("disconnected", StringComparison.OrdinalIgnoreCase))
        {
            return "WAITING";
        }
        return "CONNECTING";
    }

    /// <summary>
    /// Shows a rig reading. TX power is read as a percentage of 100 W, so the TX meter's 0–100
    /// scale is also watts. A running bridge whose radio stops answering starts automatic
    /// recovery.
    /// </summary>
    private void ShowRigState(RigState state)
    {
        FrequencyText.Text = state.FrequencyHz > 0
            ? state.FrequencyHz.ToString("N0", CultureInfo.InvariantCulture)
            : "—";
        BandText.Text = string.IsNullOrWhiteSpace(state.Band) ? "—" : state.Band;
        ModeText.Text = string.IsNullOrWhiteSpace(state.Mode) ? "—" : state.Mode;
        PttStateText.Text = state.Ptt ? "TX" : "RX";
        var rx = Math.Clamp(state.RxLevel ?? 0, 0, 100);
        RxMeter.Value = rx;
        RxMeterText.Text = $"{rx:0}%";
        var tx = Math.Clamp(state.TxLevel ?? 0, 0, 100);
        TxMeter.Value = tx;
        TxMeterText.Text = $"{tx:0} W";
        CatStateText.Text = state.Connected ? "CONNECTED" : _engine.IsRunning ? "NO RESPONSE" : "OFFLINE";

        // Readings are posted, so one from before the start finished can arrive after it; the
        // controller's current state decides whether the radio is really silent.
        if (!state.Connected && _engine.IsRunning && !_engine.Rig.State.Connected && !_closing)
            _ = BeginAutomaticRecoveryAsync(startNow: false);
    }

    /// <summary>
    /// Settings and device pickers are locked while the bridge runs, since it uses what was saved
    /// when it started. Start/Stop, sign-out, the test and saving stay available.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        foreach (var control in new Control[]
        {
            RadioModelBox, PttMethodBox, ComPortBox, BaudRateBox, CivAddressBox, HamlibModelBox,
            HamlibAddressBox, TxLimitBox, ItuRegionBox, BandLockBox, AudioInputBox, AudioOutputBox,
            RefreshDevicesButton, AutoDetectButton
        })
        {
            control.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Starts the bridge now (startNow) or after a short wait, and keeps trying every few seconds
    /// until it runs with the radio answering, AutoReconnect is turned off, the user presses
    /// Start/Stop or signs out, or the window closes. Only one recovery runs at a time. A bridge
    /// still running with a silent radio is stopped and started again, and Broadcast Live comes
    /// back when it was on and AutoResumeLiveRadio is set.
    /// </summary>
    private async Task BeginAutomaticRecoveryAsync(bool startNow)
    {
        if (_recoveryCts is not null || _closing || AutoReconnectBox.IsChecked != true || _bridgeToken.Length == 0)
            return;

        var cts = new CancellationTokenSource();
        _recoveryCts = cts;
        var token = cts.Token;
        // Captured now, because stopping a silent bridge below clears the saved flag.
        var resumeLive = _settings.ResumeLiveRadio;
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                if (attempt > 0 || !startNow) await Task.Delay(RecoveryInterval, token);
                if (_closing || AutoReconnectBox.IsChecked != true || _bridgeToken.Length == 0) return;
                if (_engine.IsRunning && _engine.Rig.State.Connected) return;

                bool started;
                try
                {
                    if (_engine.IsRunning)
                    {
                        AppendLog("RECOVERY: the radio stopped answering; restarting Station Bridge.");
                        await StopBridgeAsync();
                        // StopBridgeAsync records a deliberate stop; this one is not.
                        _settings.WasRunning = true;
                        _settings.ResumeLiveRadio = resumeLive;
                    }

                    // A separate source per attempt: the engine links its run to this token, and
                    // it is released once the attempt is over so a later cancel cannot stop a
                    // good run.
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    started = await StartBridgeAsync(saveUiSettings: false, attemptCts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppendLog("RECOVERY: " + ex.Message);
                    started = false;
                }
                token.ThrowIfCancellationRequested();
                if (!started)
                {
                    if (attempt == 0) AppendLog($"RECOVERY: retrying every {RecoveryInterval.TotalSeconds:0} seconds while Reconnect automatically is on.");
                    continue;
                }

                if (attempt > 0 || !startNow) AppendLog("RECOVERY: Station Bridge is back online.");
                if (resumeLive && _settings.AutoResumeLiveRadio)
                {
                    AppendLog("Restoring Share Frequency & Live Radio.");
                    SetBroadcastToggle(true);
                    await StartLiveRadioAsync();
                }
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user, sign-out, takeover or closing.
        }
        finally
        {
            if (ReferenceEquals(_recoveryCts, cts)) _recoveryCts = null;
            cts.Dispose();
        }
    }

    private void CancelAutomaticRecovery()
    {
        var cts = _recoveryCts;
        _recoveryCts = null;
        cts?.Cancel();
    }

    private async Task OnBroadcastToggleChangedAsync()
    {
        if (_settingBroadcastToggle) return;
        if (BroadcastToggle.IsChecked == true) await StartLiveRadioAsync();
        else await StopLiveRadioAsync();
    }

    private void SetBroadcastToggle(bool on)
    {
        _settingBroadcastToggle = true;
        try { BroadcastToggle.IsChecked = on; }
        finally { _settingBroadcastToggle = false; }
    }

    /// <summary>
    /// Starts Broadcast Live on the radio input the bridge uses and shows its public link. A
    /// failure turns the toggle back off and says why.
    /// </summary>
    private async Task StartLiveRadioAsync()
    {
        BroadcastStatusText.Text = "Starting Broadcast Live…";
        try
        {
            var spec = await _engine.Live.StartAsync(_settings.RadioAudioInputIndex, _settings.RadioAudioInputName);
            // Turned off again while it was starting: honour the later choice.
            if (BroadcastToggle.IsChecked != true)
            {
                await _engine.Live.StopAsync();
                return;
            }

            ShareUrlBox.Text = spec.Url;
            BroadcastStatusText.Text = "Broadcast Live is on: frequency, band, mode and receiver audio are being shared.";
            AppendLog("LIVE RADIO: broadcasting at " + spec.Url);
            _settings.ResumeLiveRadio = true;
            await _settingsStore.SaveAsync(_settings);
        }
        catch (Exception ex)
        {
            SetBroadcastToggle(false);
            BroadcastStatusText.Text = "Broadcast Live could not start: " + ex.Message;
            AppendLog("LIVE RADIO FAILED: " + ex.Message);
        }
    }

    private async Task StopLiveRadioAsync()
    {
        // Set before any await so a caller that restores the flag afterwards (recovery) wins.
        _settings.ResumeLiveRadio = false;
        ShareUrlBox.Text = string.Empty;
        BroadcastStatusText.Text = "Live sharing is off.";
        try
        {
            await _engine.Live.StopAsync();
            AppendLog("LIVE RADIO: stopped.");
            await _settingsStore.SaveAsync(_settings);
        }
        catch (Exception ex)
        {
            AppendLog("LIVE RADIO STOP: " + ex.Message);
        }
    }

    private async Task CopyShareLinkAsync()
    {
        var link = ShareUrlBox.Text;
        if (string.IsNullOrWhiteSpace(link))
        {
            BroadcastStatusText.Text = "Turn on Broadcast Live first; the link appears here.";
            return;
        }

        if (Clipboard is null) return;
        await Clipboard.SetTextAsync(link);
        BroadcastStatusText.Text = "Live Radio link copied.";
    }

    private async Task CheckForUpdateManuallyAsync()
    {
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            SetBridgeStatus("Checking for Station Bridge updates…");
            await CheckForUpdateAsync(_lifetimeCts.Token, manual: true);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            SetBridgeStatus("Update check failed: " + ex.Message);
            AppendLog("UPDATE CHECK FAILED: " + ex.Message);
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checks for a release a few minutes after start and then every few hours. The check is
    /// silent apart from the log; an update installs only when the station is idle.
    /// </summary>
    private async Task RunUpdateChecksAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(FirstUpdateCheckDelay, cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await CheckForUpdateAsync(cancellationToken, manual: false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    AppendLog("UPDATE CHECK: " + ex.Message);
                }
                await Task.Delay(UpdateCheckInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The window is closing.
        }
    }

    /// <summary>
    /// The release manifest sits beside the service: the last part of the API address is replaced,
    /// so https://host/api/station-bridge-native.php checks https://host/api/station-bridge-update.php.
    /// </summary>
    private string UpdateManifestUrl => new Uri(new Uri(_settings.ApiUrl), "station-bridge-update.php").ToString();

    private static string ReadReleaseVersion()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Nobody is using the station: the radio is not keyed, no remote operator's audio is
    /// connected, and no one is listening to Broadcast Live.
    /// </summary>
    private bool StationIsIdle() =>
        !_engine.Rig.State.Ptt
        && !_engine.Audio.IsConnected
        && !(_engine.Live.IsRunning && _engine.Live.ListenerCount > 0);

    /// <summary>
    /// The first close is held back while the bridge stops (PTT dropped, CAT released) and the
    /// settings are saved; then the window closes for real. WasRunning and ResumeLiveRadio are
    /// left as they were, so the next start restores the station.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeReady) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;

        CancelAutomaticRecovery();
        _lifetimeCts.Cancel();
        try
        {
            // A radio that never answers must not keep the window open for good.
            var stop = _engine.DisposeAsync().AsTask();
            if (await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(10))) != stop)
                AppendLog("CLOSE: the bridge did not stop within 10 seconds.");
        }
        catch (Exception ex)
        {
            AppendLog("CLOSE: " + ex.Message);
        }

        try
        {
            await _settingsStore.SaveAsync(CollectSettings());
        }
        catch (Exception ex)
        {
            AppendLog("CLOSE: settings were not saved: " + ex.Message);
        }

        _closeReady = true;
        Close();
    }
}
