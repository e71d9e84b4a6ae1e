/*
 * Drives the main window headlessly, one user scenario per test. Each test first writes fresh
 * settings, then opens and shows a window. It sets controls and raises button clicks directly,
 * then polls the UI dispatcher until the expected visible state or saved settings appear. The
 * assembly attribute names HeadlessApp as the app the headless runner builds, and its module
 * initializer moves the settings folder before any test reads it. Each test signs in to the shared
 * test service with its own account number, and closes every window it opens by waiting for the
 * Closed event, so one window's bridge is shut down before the next window opens.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DorviVel.StationBridge.Models;
using DorviVel.StationBridge.Services;
using RadioSimulator;

[assembly: AvaloniaTestApplication(typeof(DorviVel.StationBridge.Tests.HeadlessApp))]

namespace DorviVel.StationBridge.Tests;

/// <summary>
/// The headless xUnit runner finds this class through the assembly attribute above and calls
/// BuildAvaloniaApp to get the application that every AvaloniaFact runs on.
/// </summary>
public static class HeadlessApp
{
    // The settings path is fixed once per process, so the settings folder moves to a
    // temporary one before anything reads it; each test then overwrites the settings file.
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("bridge-ui-").FullName);

    /// <summary>
    /// Builds the real App on the headless platform with default options, so windows can be shown
    /// and their controls found without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The window as a user drives it: sign-in and out, settings, radio test, start/stop, takeover, update check.</summary>
public sealed class MainWindowTests
{
    /// <summary>
    /// Unless keepSettings is set, this writes settings for the test service URL and the given port
    /// with auto-reconnect, was-running and auto-start all turned off. A test that passes
    /// keepSettings true reopens on whatever the previous window saved, such as a remembered token.
    /// </summary>
    private static async Task<MainWindow> OpenAsync(string port = "", bool keepSettings = false)
    {
        if (!keepSettings)
        {
            var settings = Service.Settings(await Service.ApiUrlAsync(), port);
            settings.AutoReconnect = false;
            settings.WasRunning = false;
            settings.AutoStart = false;
            // The settings are saved before the window is constructed, so the window reads them
            // instead of whatever an earlier test left in the shared temporary folder.
            await new SettingsStore().SaveAsync(settings);
        }
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Looks the control up by name and throws at once with that name, so a renamed control fails
    /// with a clear message instead of a null reference later.
    /// </summary>
    private static T Get<T>(Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException("No control " + name);

    private static string Text(Window window, string name) => Get<TextBlock>(window, name).Text ?? string.Empty;

    /// <summary>
    /// Raises the routed Click event with no pointer input. Any async work the handler starts
    /// finishes later, which is why callers follow a click with UntilAsync.
    /// </summary>
    private static void Click(Window window, string name) =>
        Get<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// On each pass this first runs the queued UI jobs, so continuations posted by the window's
    /// async handlers get to run. It then checks the condition, throws TimeoutException once past
    /// the deadline (15 s by default), and otherwise waits 50 ms.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, int ms = 15_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            // The condition is checked before the deadline, so a state reached on the last pass
            // still counts.
            if (condition()) return;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The wait ends on either outcome, the bridge view or the login status border, so callers
    /// assert which one happened.
    /// </summary>
    private static async Task SignInAsync(Window window, int account, string password = Service.Password, bool remember = true)
    {
        Get<TextBox>(window, "CallsignBox").Text = Service.Callsign(account);
        Get<TextBox>(window, "PasswordBox").Text = password;
        Get<CheckBox>(window, "RememberLoginBox").IsChecked = remember;
        Click(window, "SignInButton");
        await UntilAsync(() => Get<Button>(window, "SignInButton").IsEnabled
            && (Get<Control>(window, "BridgeView").IsVisible || Get<Control>(window, "LoginStatusBorder").IsVisible));
    }

    /// <summary>Closes the window and waits until its close handler has stopped the bridge and saved.</summary>
    private static async Task CloseAsync(Window window)
    {
        var closed = false;
        // The handler is attached before Close so the flag cannot be missed; the 20 s wait allows
        // for the close handler's stop and save.
        window.Closed += (_, _) => closed = true;
        window.Close();
        await UntilAsync(() => closed, 20_000);
    }

    [AvaloniaFact]
    public async Task AWrongPasswordIsRefusedAndTheRightOneSignsInAndOut()
    {
        var window = await OpenAsync();
        try
        {
            // Account 5 with a wrong password must be refused and leave the login view in place.
            await SignInAsync(window, 5, "wrong-password");
            Assert.True(Get<Control>(window, "LoginStatusBorder").IsVisible);
            Assert.Contains("Callsign or password is incorrect", Text(window, "LoginStatusText"));
            Assert.True(Get<Control>(window, "LoginView").IsVisible);
            Assert.False(Get<Control>(window, "BridgeView").IsVisible);

            await SignInAsync(window, 5);
            Assert.True(Get<Control>(window, "BridgeView").IsVisible);
            Assert.False(Get<Control>(window, "LoginView").IsVisible);
            Assert.Equal("Signed in as " + Service.Callsign(5), Text(window, "SignedInCallsignText"));
            // The station name comes from the accounts the test service registers, where account i
            // is named Station i.
            Assert.Equal("Station 5", Text(window, "BridgeNameText"));
            Assert.True(string.IsNullOrEmpty(Get<TextBox>(window, "PasswordBox").Text));

            Click(window, "SignOutButton");
            await UntilAsync(() => Get<Control>(window, "LoginView").IsVisible);
            Assert.False(Get<Control>(window, "BridgeView").IsVisible);
            // Sign-out must also wipe the token from the saved settings, not only switch the view.
            Assert.Equal(string.Empty, new SettingsStore().Load().ProtectedBridgeToken);
        }
        finally { await CloseAsync(window); }
    }

    [AvaloniaFact]
    public async Task SettingsAreSavedAndTheTokenIsKeptOnlyWithRemember()
    {
        var first = await OpenAsync();
        await SignInAsync(first, 6, remember: true);
        // This first window must be closed before reading the settings, because closing saves
        // them.
        await CloseAsync(first);
        var saved = new SettingsStore().Load();
        Assert.Equal(Service.Callsign(6), saved.Callsign);
        Assert.False(string.IsNullOrEmpty(saved.ProtectedBridgeToken));
        // Off Windows, the test expects UnprotectToken to return the stored value unchanged; on
        // Windows the stored form is not checked.
        if (!OperatingSystem.IsWindows()) Assert.Equal(saved.ProtectedBridgeToken, new SettingsStore().UnprotectToken(saved.ProtectedBridgeToken));

        // The remembered sign-in opens straight on the bridge.
        var window = await OpenAsync(keepSettings: true);
        try
        {
            Assert.True(Get<Control>(window, "BridgeView").IsVisible);
            Assert.False(Get<Control>(window, "LoginView").IsVisible);
            Assert.Equal("Signed in as " + Service.Callsign(6), Text(window, "SignedInCallsignText"));

            Get<ComboBox>(window, "TxLimitBox").SelectedIndex = 3;   // 5 minutes
            Get<ComboBox>(window, "ItuRegionBox").SelectedIndex = 0; // Region 1
            Get<CheckBox>(window, "BandLockBox").IsChecked = false;
            Click(window, "SaveSettingsButton");
            // Saving is asynchronous, so the test polls the settings file until all three new
            // values are present together.
            await UntilAsync(() => new SettingsStore().Load() is { TxLimitMinutes: 5, ItuRegion: 1, BandLock: false });
            // With remember still on, saving other settings must keep the token.
            Assert.False(string.IsNullOrEmpty(new SettingsStore().Load().ProtectedBridgeToken));

            Get<CheckBox>(window, "RememberLoginBox").IsChecked = false;
            Click(window, "SaveSettingsButton");
            // Turning remember off and saving must clear the stored token while keeping the
            // earlier limit of 5 minutes.
            await UntilAsync(() => new SettingsStore().Load() is { RememberLogin: false, ProtectedBridgeToken: "" });
            Assert.Equal(5, new SettingsStore().Load().TxLimitMinutes);
        }
        finally { await CloseAsync(window); }
    }

    [AvaloniaFact]
    public async Task TestRadioFindsTheRadiosBaudRate()
    {
        using var radio = SimulatedRadio.Start("yaesu");
        var window = await OpenAsync(radio.PortPath);
        try
        {
            await SignInAsync(window, 10);
            // The FT-710 stand-in runs at 38,400 baud.
            Get<ComboBox>(window, "BaudRateBox").SelectedItem = 19200;
            Click(window, "TestRadioButton");
            await UntilAsync(() => Text(window, "BridgeStatusText").StartsWith("Radio test passed"));
            Assert.Contains("Please set CAT baud to 38,400", Text(window, "BridgeStatusText"));
            Assert.Equal(38400, Get<ComboBox>(window, "BaudRateBox").SelectedItem);
        }
        finally { await CloseAsync(window); }
    }

    [AvaloniaFact]
    public async Task StartShowsTheRadioAndStopGoesOffline()
    {
        using var radio = SimulatedRadio.Start("yaesu");
        var window = await OpenAsync(radio.PortPath);
        try
        {
            await SignInAsync(window, 7);
            Click(window, "StartStopButton");
            // Start is asynchronous, so the test waits for the top status before reading the other
            // fields.
            await UntilAsync(() => Text(window, "TopStatusText") == "ONLINE");
            Assert.Equal("CONNECTED", Text(window, "CatStateText"));
            // The window shows the frequency with thousands separators, e.g. 14,074,000.
            await UntilAsync(() => new string(Text(window, "FrequencyText").Where(char.IsAsciiDigit).ToArray())
                == radio.FrequencyHz.ToString());
            // The band label is derived from the polled frequency; a frequency such as 14,074,000
            // Hz falls in the 20 m band.
            Assert.Equal("20m", Text(window, "BandText"));
            Assert.Equal("Station 7", Text(window, "BridgeNameText"));

            Click(window, "StartStopButton");
            // Stopping must return both the top status and the CAT state to OFFLINE.
            await UntilAsync(() => Text(window, "TopStatusText") == "OFFLINE");
            Assert.Equal("OFFLINE", Text(window, "CatStateText"));
            // The window goes offline before the stop's settings are written.
            await UntilAsync(() => !new SettingsStore().Load().WasRunning);
        }
        finally { await CloseAsync(window); }
    }

    [AvaloniaFact]
    public async Task ANewerSignInElsewhereReturnsTheWindowToSignIn()
    {
        using var radio = SimulatedRadio.Start("yaesu");
        var window = await OpenAsync(radio.PortPath);
        try
        {
            await SignInAsync(window, 8);
            Click(window, "StartStopButton");
            await UntilAsync(() => Text(window, "TopStatusText") == "ONLINE");

            // A second sign-in of the same callsign from outside the window takes the station
            // over. The running window must notice on its own, hence the 30 s wait.
            await Service.SignInAsync(8);
            await UntilAsync(() => Get<Control>(window, "LoginView").IsVisible, 30_000);
            Assert.False(Get<Control>(window, "BridgeView").IsVisible);
            Assert.True(Get<Control>(window, "LoginStatusBorder").IsVisible);
            Assert.Contains("newer Station Bridge signed in", Text(window, "LoginStatusText"));
            await UntilAsync(() => Text(window, "TopStatusText") == "OFFLINE");
            var saved = new SettingsStore().Load();
            // After the takeover, the saved token must be empty and remember switched off.
            Assert.Equal(string.Empty, saved.ProtectedBridgeToken);
            Assert.False(saved.RememberLogin);
        }
        finally { await CloseAsync(window); }
    }

    [AvaloniaFact]
    public async Task AManualUpdateCheckReportsTheSameVersionAsUpToDate()
    {
        var window = await OpenAsync();
        try
        {
            await SignInAsync(window, 9);
            Click(window, "CheckUpdatesButton");
            await UntilAsync(() => Text(window, "BridgeStatusText").Contains("up to date"));
            // The test service was started with this same release version, so the check must
            // report nothing newer. The button must be usable again afterwards.
            Assert.Equal($"Station Bridge {Service.ReleaseVersion} is up to date.", Text(window, "BridgeStatusText"));
            Assert.True(Get<Button>(window, "CheckUpdatesButton").IsEnabled);
        }
        finally { await CloseAsync(window); }
    }
}
