/*
 * Code-behind for the station window: it signs out, discovers COM ports and audio devices, probes
 * the radio, gathers the form into settings, and starts or stops the bridge engine. Every handler
 * shares one mutable `_settings` object, the `_bridgeToken` and `_engine`, and writes them back
 * through `_settingsStore.SaveAsync`. `CollectSettings` must run before anything that reads
 * `_settings`, because that is the only step that copies form values into it. Start, stop,
 * sign-out and takeover each save `_settings` again so a later launch sees the last running state
 * and sign-in state.
 */
using System.Net.Http;
using System.Diagnostics;
using Microsoft.Win32;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorviVel.StationBridge.Models;
using DorviVel.StationBridge.Services;

namespace DorviVel.StationBridge;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Automatic recovery is cancelled before the engine stops. Then the token is cleared both in
    /// memory and in its protected form, and saved with RememberLogin off so a later launch finds
    /// no stored token to reuse.
    /// </summary>
    private async void SignOutButtonOnClick(object? sender, RoutedEventArgs e)
    {
        CancelAutomaticRecovery();
        if (_engine.IsRunning) await StopBridgeAsync();

        _bridgeToken = string.Empty;
        _settings.ProtectedBridgeToken = string.Empty;
        _settings.RememberLogin = false;
        await _settingsStore.SaveAsync(_settings);

        PasswordBox.Text = string.Empty;
        RememberLoginBox.IsChecked = false;
        SignInButton.Content = "Sign in to Station Bridge";
        BridgeView.IsVisible = false;
        LoginView.IsVisible = true;
    }

    private void RefreshDevices(bool initial)
    {
        // On the first call the saved selections come from `_settings`; on later calls they come
        // from the current combo boxes, so a refresh keeps what the user picked.
        var savedPort = initial ? _settings.ComPort : ComPortBox.SelectedItem as string;
        _ports.Clear();
        try { foreach (var port in Ft710Controller.GetPorts()) _ports.Add(port); }
        catch (Exception ex) { AppendLog("COM port discovery is not ready yet: " + ex.Message); }
        // Port selection cases. A remembered port that is still present is reselected. If a
        // refresh loses the selected port, the first port is chosen. At startup with no saved
        // port, the first port is chosen. At startup with a saved port that is now absent, nothing
        // is selected, so the missing port is not silently replaced.
        if (!string.IsNullOrWhiteSpace(savedPort) && _ports.Contains(savedPort)) ComPortBox.SelectedItem = savedPort;
        else if (!initial && _ports.Count > 0) ComPortBox.SelectedIndex = 0;
        else if (string.IsNullOrWhiteSpace(savedPort) && _ports.Count > 0) ComPortBox.SelectedIndex = 0;
        else ComPortBox.SelectedItem = null;

        // With nothing selected, the index falls back to -1 and the name to empty, which makes
        // FindSavedAudioDevice pick the first entry.
        var savedInputIndex = initial ? _settings.RadioAudioInputIndex : (AudioInputBox.SelectedItem as AudioDeviceInfo)?.Index ?? -1;
        var savedInputName = initial ? _settings.RadioAudioInputName : (AudioInputBox.SelectedItem as AudioDeviceInfo)?.Name ?? string.Empty;
        var savedOutputIndex = initial ? _settings.RadioAudioOutputIndex : (AudioOutputBox.SelectedItem as AudioDeviceInfo)?.Index ?? -1;
        var savedOutputName = initial ? _settings.RadioAudioOutputName : (AudioOutputBox.SelectedItem as AudioDeviceInfo)?.Name ?? string.Empty;
        _inputs.Clear();
        try { foreach (var device in AudioDeviceService.GetInputs()) _inputs.Add(device); }
        catch (Exception ex) { _inputs.Add(new AudioDeviceInfo(-1, "Windows default input")); AppendLog("Audio input discovery is not ready yet: " + ex.Message); }
        _outputs.Clear();
        try { foreach (var device in AudioDeviceService.GetOutputs()) _outputs.Add(device); }
        catch (Exception ex) { _outputs.Add(new AudioDeviceInfo(-1, "Windows default output")); AppendLog("Audio output discovery is not ready yet: " + ex.Message); }

        AudioInputBox.SelectedItem = FindSavedAudioDevice(_inputs, savedInputIndex, savedInputName);
        AudioOutputBox.SelectedItem = FindSavedAudioDevice(_outputs, savedOutputIndex, savedOutputName);
        // Auto-detection only runs at startup when neither audio device was ever saved with a real
        // index.
        if (initial && savedInputIndex < 0 && savedOutputIndex < 0) AutoDetectAudio();
        // Each audio count is one less than its list size. If discovery failed, the placeholder
        // alone reports 0.
        AppendLog($"Found {_ports.Count} COM port(s), {_inputs.Count - 1} audio input(s), and {_outputs.Count - 1} audio output(s).");
    }

    /// <summary>
    /// A saved name takes priority and is matched case-insensitively; if it is not found the result
    /// is null, with no fallback to the index. Without a name, a matching index wins. A saved index
    /// of 0 or more that is missing gives null. A negative index with no match gives the first
    /// entry.
    /// </summary>
    private static AudioDeviceInfo? FindSavedAudioDevice(
        IEnumerable<AudioDeviceInfo> devices,
        int savedIndex,
        string savedName)
    {
        // The sequence is materialized once because it may be searched twice below.
        var list = devices.ToArray();
        if (!string.IsNullOrWhiteSpace(savedName))
        {
            return list.FirstOrDefault(x =>
                string.Equals(x.Name, savedName, StringComparison.OrdinalIgnoreCase));
        }

        var found = list.FirstOrDefault(x => x.Index == savedIndex);
        if (found is null && savedIndex >= 0) return null;
        return found ?? list.FirstOrDefault();
    }

    private void AutoDetectAudio()
    {
        var inputIndex = AudioDeviceService.AutoDetectRadioInput(_inputs);
        var outputIndex = AudioDeviceService.AutoDetectRadioOutput(_outputs);
        // If the detected index matches no entry (for example -1), the first entry in the list is
        // selected instead.
        AudioInputBox.SelectedItem = _inputs.FirstOrDefault(x => x.Index == inputIndex) ?? _inputs.FirstOrDefault();
        AudioOutputBox.SelectedItem = _outputs.FirstOrDefault(x => x.Index == outputIndex) ?? _outputs.FirstOrDefault();
        AppendLog(inputIndex >= 0 || outputIndex >= 0
            ? "Selected the most likely radio USB audio devices."
            : "No named radio USB Audio device was found; select the devices manually.");
    }

    /// <summary>
    /// There are two paths. A running engine reports its live rig state without opening anything.
    /// Otherwise a throwaway controller tries each planned speed and address until the radio
    /// answers.
    /// </summary>
    private async Task TestRadioAsync()
    {
        // With the bridge running, report what it reads right now — everything's already open, nothing to guess.
        if (_engine.IsRunning)
        {
            var state = _engine.Rig.State;
            // The radio counts as answering only when it is connected and has reported a non-zero
            // frequency.
            var working = state.Connected && state.FrequencyHz > 0;
            SetBridgeStatus(working
                ? $"Radio test: {SelectedRadio.Name} is answering — {state.FrequencyHz / 1_000_000d:0.000000} MHz {state.Mode}."
                : "Radio test: Station Bridge is running but the radio is not answering CAT.");
            AppendLog("RADIO TEST (bridge running): " + (working ? $"OK {state.FrequencyHz} Hz {state.Mode}" : "no CAT response"));
            return;
        }

        // This copies the form into `_settings` without saving to disk, so the probe uses the
        // values currently on screen.
        CollectSettings();
        var radio = SelectedRadio;
        // Hamlib can work without a COM port, so only the other families stop here.
        if (radio.Family != RigFamily.Hamlib && string.IsNullOrWhiteSpace(_settings.ComPort))
        {
            SetBridgeStatus("Radio test: choose the radio's CAT port first."); return;
        }

        TestRadioButton.IsEnabled = false;
        try
        {
            // A trailing h is trimmed before hex parsing: "A4h" becomes "A4", which parses to
            // 0xA4. Text that does not parse falls back to the radio's catalogue address.
            var civHex = (_settings.CivAddress ?? string.Empty).Trim().TrimEnd('h', 'H');
            var civ = byte.TryParse(civHex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex)
                ? hex : radio.CivAddress;
            // The saved baud rate comes first, then the model default, then the fixed list.
            // Non-positive values are dropped and Distinct keeps first-occurrence order. Saved
            // 38400 with default 115200 gives 38400, 115200, 19200, 57600, 9600, 4800.
            var bauds = new[] { _settings.BaudRate, radio.DefaultBaud, 115200, 38400, 19200, 57600, 9600, 4800 }
                .Where(b => b > 0).Distinct().ToList();
            // Icom with the wrong SAVED CI-V address hears silence — probe the other common
            // addresses too, so a radio set to its default still gets identified.
            var attempts = new List<(int Baud, byte Civ)>();
            if (radio.Family == RigFamily.Hamlib)
                // rigctld does the speed negotiation itself; one attempt is the whole story.
                attempts.Add((_settings.BaudRate, 0));
            else
            {
                // Every baud rate is tried with the parsed CI-V address. For Icom, the model's own
                // address and every catalogued Icom address are then tried at the saved baud rate
                // only, skipping the one already used.
                attempts.AddRange(bauds.Select(b => (b, civ)));
                if (radio.Family == RigFamily.Icom)
                    foreach (var alt in new[] { radio.CivAddress }
                        .Concat(RadioCatalog.All.Where(r => r.Family == RigFamily.Icom).Select(r => r.CivAddress))
                        .Distinct().Where(alt => alt != civ))
                        attempts.Add((_settings.BaudRate, alt));
            }

            // Attempts run in order, and the first one that connects returns; a failure is logged
            // and the loop moves on.
            for (var i = 0; i < attempts.Count; i++)
            {
                var (baud, address) = attempts[i];
                SetBridgeStatus($"Radio test {i + 1}/{attempts.Count}: trying {radio.Name} at {baud:N0} baud{(radio.Family == RigFamily.Icom ? $", CI-V {address:X2}h" : "")}…");
                // `await using` disposes the controller at the end of each iteration, including
                // after a failure or the successful return, so the port is released before the
                // next attempt and the test never keeps it open.
                await using var rig = new Ft710Controller();
                rig.Configure(radio, address, _settings.PttMethod, _settings.HamlibAddress, _settings.HamlibModel);
                try
                {
                    // The timeout only bounds ConnectAsync: 15 s for Hamlib, 4 s for others.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(radio.Family == RigFamily.Hamlib ? 15 : 4));
                    await rig.ConnectAsync(_settings.ComPort, baud, timeout.Token);
                    // The pause gives the controller time before State is read; without it
                    // frequency and mode may still be unset.
                    await Task.Delay(1500);
                    var state = rig.State;
                    var fixes = new List<string>();
                    // Any baud rate or CI-V address that differs from the saved one becomes a
                    // suggested change in the success message.
                    if (baud != _settings.BaudRate) fixes.Add($"set CAT baud to {baud:N0}");
                    if (radio.Family == RigFamily.Icom && address != civ) fixes.Add($"set CI-V address to {address:X2}");
                    var message = $"Radio test passed: {radio.Name} answered — {state.FrequencyHz / 1_000_000d:0.000000} MHz {state.Mode}, S-meter {(state.RxLevel ?? 0):0}%."
                        + (fixes.Count > 0 ? $" Please {string.Join(" and ", fixes)}, then Save settings." : " Your settings are correct.");
                    SetBridgeStatus(message);
                    AppendLog("RADIO TEST: " + message);
                    // Keep the fields in step with what actually worked, so a Save stores something right.
                    if (baud != _settings.BaudRate && _baudRates.Contains(baud)) BaudRateBox.SelectedItem = baud;
                    if (radio.Family == RigFamily.Icom && address != civ) CivAddressBox.Text = address.ToString("X2");
                    return;
                }
                catch (Exception ex) { AppendLog($"RADIO TEST {i + 1}: {ex.Message}"); }
            }
            var hint = radio.Family switch
            {
                RigFamily.Icom => "Check the CI-V address and CI-V USB baud rate in the radio's menu, and that the USB cable is connected.",
                RigFamily.Hamlib => "Check that Hamlib is installed, the Hamlib model number, and the COM port.",
                _ => "Check that the right radio and COM port are selected, the radio is on, and its CAT/USB baud rate matches."
            };
            // This is reached only after every attempt has failed.
            SetBridgeStatus($"Radio test failed: the {radio.Name} did not answer on {_settings.ComPort} at any speed. {hint}");
        }
        finally { TestRadioButton.IsEnabled = true; }
    }

    private void ShowTab(bool about)
    {
        AboutPanel.IsVisible = about;
        StationPanel.IsVisible = !about;
        StationTabButton.Classes.Set("primary", !about);
        AboutTabButton.Classes.Set("primary", about);
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler. Any failure
    /// is swallowed.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { /* a missing browser isn't worth a crash */ }
    }

    /// <summary>
    /// When no model is selected, the first catalogue entry is used.
    /// </summary>
    private RadioDefinition SelectedRadio =>
        RadioModelBox.SelectedItem as RadioDefinition
        ?? RadioCatalog.All[0];

    /// <summary>
    /// A named CAT port is needed whenever this computer speaks to the radio itself — every
    /// radio except Hamlib-by-network, where rigctld does the serial work (and a COM port, if
    /// one is given, simply makes rigctld start it for us).
    /// </summary>
    private bool RadioNeedsComPort()
    {
        var radio = RadioModelBox.SelectedItem as RadioDefinition ?? RadioCatalog.Find(_settings.RadioModel);
        if (radio.Family != RigFamily.Hamlib) return true;
        // The Hamlib model box text wins when it parses as an integer: "0" gives false and "5"
        // gives true. Unparseable or empty text falls back to the saved model.
        return int.TryParse(HamlibModelBox.Text, out var m) ? m > 0 : _settings.HamlibModel > 0;
    }

    private void OnRadioChanged()
    {
        var radio = SelectedRadio;
        // The `_loading` guard keeps saved baud and CI-V values from being overwritten by model
        // defaults while settings are being loaded into the form.
        if (!_loading && radio.DefaultBaud > 0 && _baudRates.Contains(radio.DefaultBaud))
            BaudRateBox.SelectedItem = radio.DefaultBaud;
        if (!_loading && radio.Family == RigFamily.Icom)
            CivAddressBox.Text = radio.CivAddress.ToString("X2");
        ApplyRadioUi(radio);
    }

    private void ApplyRadioUi(RadioDefinition radio)
    {
        CivPanel.IsVisible = radio.Family == RigFamily.Icom;
        // The watermark is set even when the CI-V panel is hidden, so it is already correct if the
        // user switches to an Icom.
        CivAddressBox.Watermark = radio.CivAddress.ToString("X2");
        HamlibPanel.IsVisible = radio.Family == RigFamily.Hamlib;
        ComPortLabel.Text = radio.Family == RigFamily.Hamlib
            ? "Radio COM port (only if Station Bridge starts rigctld)"
            : "CAT port";
        var setupGuide = radio.Family switch
        {
            RigFamily.Icom => "Set the radio's USB audio as the transmit source (IC-7300/IC-705/IC-7610: Connectors > MOD Input > DATA OFF MOD = USB) and leave CI-V USB Echo Back at its default.",
            RigFamily.Kenwood => "Set the radio's USB / ACC2 audio as the transmit source for DATA so remote voice reaches the transmitter.",
            RigFamily.Yaesu => "Set the radio's mode source / DATA input to REAR / USB so remote voice reaches the transmitter.",
            RigFamily.Hamlib => "Install Hamlib (hamlib.github.io). Enter your radio's Hamlib model number and COM port so Station Bridge starts rigctld for you, or run rigctld yourself and leave the model number empty.",
            _ => string.Empty
        };
        // The note and the family guide are joined with a space, skipping blank ones. The block is
        // hidden when both are empty.
        var text = string.Join(" ", new[] { radio.Note, setupGuide }.Where(x => !string.IsNullOrWhiteSpace(x)));
        RadioNoteText.Text = text;
        RadioNoteText.IsVisible = text.Length > 0;
    }

    /// <summary>
    /// This updates and returns the shared `_settings` instance rather than a copy.
    /// </summary>
    private BridgeSettings CollectSettings()
    {
        // The port is only overwritten when one is selected, so an empty selection keeps the
        // previous port.
        if (ComPortBox.SelectedItem is string p) _settings.ComPort = p;
        _settings.BaudRate = BaudRateBox.SelectedItem is int b ? b : 38_400;
        _settings.RadioModel = SelectedRadio.Name;
        // Out-of-range indexes are clamped into 0–2, so no selection (-1) becomes method 0.
        _settings.PttMethod = (PttMethod)Math.Clamp(PttMethodBox.SelectedIndex, 0, 2);
        _settings.CivAddress = (CivAddressBox.Text ?? string.Empty).Trim();
        _settings.HamlibAddress = string.IsNullOrWhiteSpace(HamlibAddressBox.Text)
            ? "127.0.0.1:4532" : HamlibAddressBox.Text.Trim();
        _settings.HamlibModel = int.TryParse(HamlibModelBox.Text, out var m) && m > 0 ? m : 0;
        // The selected index looks up the minutes array, defaulting to 10. The ITU region is the
        // index plus one, defaulting to 2.
        _settings.TxLimitMinutes = TxLimitBox.SelectedIndex >= 0 ? TxLimitMinutes[TxLimitBox.SelectedIndex] : 10;
        _settings.ItuRegion = ItuRegionBox.SelectedIndex >= 0 ? ItuRegionBox.SelectedIndex + 1 : 2;
        _settings.BandLock = BandLockBox.IsChecked == true;
        if (AudioInputBox.SelectedItem is AudioDeviceInfo input)
        {
            _settings.RadioAudioInputIndex = input.Index;
            _settings.RadioAudioInputName = input.Name;
        }
        if (AudioOutputBox.SelectedItem is AudioDeviceInfo output)
        {
            _settings.RadioAudioOutputIndex = output.Index;
            _settings.RadioAudioOutputName = output.Name;
        }
        _settings.AutoReconnect = AutoReconnectBox.IsChecked == true;
        _settings.AutoStart = AutoStartBox.IsChecked == true;
        _settings.AutoResumeLiveRadio = AutoResumeLiveRadioBox.IsChecked == true;
        _settings.RememberLogin = RememberLoginBox.IsChecked == true;
        // The token is stored protected only while Remember is ticked. Unticking it means the next
        // save clears the stored token.
        _settings.ProtectedBridgeToken = _settings.RememberLogin
            ? _settingsStore.ProtectToken(_bridgeToken)
            : string.Empty;
        return _settings;
    }

    private async Task SaveSettingsAsync()
    {
        var settings = CollectSettings();
        // The startup registration is updated before the settings file is written.
        UpdateWindowsAutoStartRegistration(settings.AutoStart);
        await _settingsStore.SaveAsync(settings);
        AppendLog("Settings saved securely for this Windows account.");
    }

    private static void UpdateWindowsAutoStartRegistration(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        // This uses the per-user Run key; if it cannot be opened, nothing changes.
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        if (key is null) return;
        if (enabled)
            key.SetValue("DorviVelStationBridge", $"\"{Environment.ProcessPath}\" --autostart");
        else
            key.DeleteValue("DorviVelStationBridge", throwOnMissingValue: false);
    }

    /// <summary>
    /// One button toggles the engine. Any pending automatic recovery is cancelled first.
    /// </summary>
    private async void StartStopButtonOnClick(object? sender, RoutedEventArgs e)
    {
        CancelAutomaticRecovery();
        if (_engine.IsRunning) await StopBridgeAsync();
        else await StartBridgeAsync();
    }

    /// <summary>
    /// Passing false for saveUiSettings starts from `_settings` as it stands, without reading the
    /// form. Errors become a status message and a false result instead of an exception.
    /// </summary>
    private async Task<bool> StartBridgeAsync(
        bool saveUiSettings = true,
        CancellationToken cancellationToken = default)
    {
        SetControlsEnabled(false);
        try
        {
            if (saveUiSettings) await SaveSettingsAsync();
            // The token is checked after settings are saved, so the form is still persisted when
            // the user is not signed in.
            if (string.IsNullOrWhiteSpace(_bridgeToken)) throw new InvalidOperationException("Sign in to Station Bridge first.");
            await _engine.StartAsync(_settings, _bridgeToken, cancellationToken);
            BridgeNameText.Text = _engine.BridgeName;
            StartStopButton.Content = "Stop Station Bridge";
            StartStopButton.Classes.Remove("primary");
            StartStopButton.Classes.Add("danger");
            TopStatusText.Text = "ONLINE";
            TopStatusText.Foreground = Avalonia.Media.Brushes.LightGreen;
            CatStateText.Text = "CONNECTED";
            BroadcastToggle.IsEnabled = true;
            // WasRunning is persisted only after the engine started successfully.
            _settings.WasRunning = true;
            await _settingsStore.SaveAsync(_settings);
            return true;
        }
        catch (Exception ex)
        {
            SetBridgeStatus(ex.Message);
            AppendLog("START FAILED: " + ex.Message);
            return false;
        }
        finally { SetControlsEnabled(!_engine.IsRunning); }
    }

    private async Task StopBridgeAsync()
    {
        StartStopButton.IsEnabled = false;
        // Broadcasting is switched off in the UI before the engine stops.
        BroadcastToggle.IsChecked = false;
        await _engine.StopAsync();
        StartStopButton.Content = "Start Station Bridge";
        StartStopButton.Classes.Remove("danger");
        StartStopButton.Classes.Add("primary");
        StartStopButton.IsEnabled = true;
        TopStatusText.Text = "OFFLINE";
        TopStatusText.Foreground = Avalonia.Media.Brushes.LightPink;
        CatStateText.Text = "OFFLINE";
        AudioStateText.Text = "WAITING";
        BroadcastToggle.IsEnabled = false;
        SetControlsEnabled(true);
        // Both running flags are cleared and persisted so a later launch does not resume the
        // bridge.
        _settings.WasRunning = false;
        _settings.ResumeLiveRadio = false;
        await _settingsStore.SaveAsync(_settings);
    }

    /// <summary>
    /// This does the same teardown as signing out, but also clears WasRunning and explains the
    /// takeover on the login view.
    /// </summary>
    private async Task HandleBridgeSupersededAsync()
    {
        CancelAutomaticRecovery();
        if (_engine.IsRunning) await StopBridgeAsync();
        _bridgeToken = string.Empty;
        _settings.ProtectedBridgeToken = string.Empty;
        _settings.RememberLogin = false;
        _settings.WasRunning = false;
        await _settingsStore.SaveAsync(_settings);

        PasswordBox.Text = string.Empty;
        RememberLoginBox.IsChecked = false;
        SignInButton.Content = "Sign in to Station Bridge";
        LoginView.IsVisible = true;
        BridgeView.IsVisible = false;
        LoginStatusText.Text =
            "This computer was disconnected because a newer Station Bridge signed in. Sign in here again only if this computer should take control back.";
        LoginStatusBorder.IsVisible = true;
        AppendLog("TAKEOVER COMPLETE: the older station released the radio and stopped reconnecting.");
    }

    private async Task RefreshRigAsync()
    {
        try
        {
            // A disconnected rig is reported through the same log path as a send failure; nothing
            // is thrown to the caller.
            if (!_engine.Rig.IsConnected) throw new InvalidOperationException("Start Station Bridge first.");
            // These raw CAT strings ask the radio for its frequency and mode, as the log line
            // below states; replies are not awaited here.
            await _engine.Rig.SendRawAsync("FA;");
            await _engine.Rig.SendRawAsync("MD0;");
            AppendLog("Requested fresh frequency and mode from the radio.");
        }
        catch (Exception ex) { AppendLog("Refresh: " + ex.Message); }
    }
}
