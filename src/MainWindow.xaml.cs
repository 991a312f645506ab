/*
 * Runs the launcher's main window. When the window loads, it asks the server's public status
 * endpoint for the player count through one shared HttpClient, and it asks again every 30 seconds;
 * each result updates the status card, the player count and the play-button indicator. Both the
 * Play button and the auto-connect option call Connect, which first tries the game's URL protocol,
 * then a direct launch of the executable, and finally the server page in the browser. The saved
 * settings are loaded once at construction and loaded again whenever the settings dialog closes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FennoTec;

/// <summary>
/// FennoTec — RedM edition.
/// </summary>
public partial class MainWindow : Window
{
    private const string ServerJoinCode = "SERVER_CODE";
    private const string ServerDetailUrl = "https://servers.redm.net/servers/detail/SERVER_CODE";
    private const string ConnectUri = "cfx.re/join/SERVER_CODE";
    private const string RedMProtocol = "redm://connect/cfx.re/join/SERVER_CODE";
    private const string WebsiteUrl = "https://prairie.example";
    private const string DiscordUrl = "https://discord.gg/INVITE_CODE";
    private const string DevDiscordUrl = "https://discord.gg/DEV_INVITE_CODE";
    private const string RulesUrl = "https://prairie.example/rules";
    private const string SupportUrl = "https://discord.gg/INVITE_CODE";

    // Per-server dynamic metadata — straight from RedM's public server API
    private const string DynamicJsonUrl = "https://servers-frontend.fivem.net/api/servers/single/SERVER_CODE";
    /// <summary>
    /// One static client serves every status request; the 8-second timeout caps how long a status
    /// check can stay on CHECKING before the timeout branch runs.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
        DefaultRequestHeaders = { { "User-Agent", "FennoTec/1.0 (+https://prairie.example)" } }
    };

    /// <summary>
    /// Fires on the UI thread, so each tick can update the status controls directly.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Belongs to whichever status request is running at the moment; each new refresh and the
    /// window's Closed handler cancel it.
    /// </summary>
    private CancellationTokenSource? _statusCts;
    /// <summary>
    /// Read by the Loaded handler for auto-connect and by Connect for minimizing; it is replaced
    /// after the settings dialog closes.
    /// </summary>
    private LauncherSettings _settings;

    public MainWindow()
    {
        InitializeComponent();
        _settings = SettingsDialog.LoadOrDefault();

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The handler is an async lambda, so a tick can start while an earlier request is still
        // running; RefreshStatusAsync cancels that earlier request itself.
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();

        Loaded += async (_, _) =>
        {
            // Awaiting the first check before starting the timer means the first tick comes 30
            // seconds after a finished result, and auto-connect only starts once the status is
            // known.
            await RefreshStatusAsync();
            _statusTimer.Start();
            if (_settings.AutoConnect)
            {
                SetFooter("auto-connect enabled — launching RedM...");
                Connect();
            }
        };

        Closed += (_, _) =>
        {
            _statusTimer.Stop();
            // Stops an in-flight status request, so it does not try to update controls on a window
            // that has closed.
            _statusCts?.Cancel();
        };
    }

    // --- Drag / window chrome ---
    private void DragRegion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws when the left button is no longer down by the time it runs, so that
            // exception is ignored.
            try { DragMove(); } catch { }
        }
    }
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    // --- Menu actions ---
    private void ExitButton_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Sets the footer before Connect runs, so that a later message from whichever launch path
    /// succeeds replaces it.
    /// </summary>
    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        SetFooter("launching RedM...");
        Connect();
    }

    // Launch RedM and connect.
    //
    // Strategy (most reliable → fallback):
    //   1. The redm://connect URL via the shell handler, which launches the
    //      game with the connect code pre-set.
    //   2. If that fails, start a RedM executable from a known install path
    //      directly with the connect argument.
    //   3. Otherwise open the server page in the browser.
    private void Connect()
    {
        // Process.Start throws when no program is registered for the protocol; that exception is
        // what moves control to the fallbacks below.
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = RedMProtocol,
                UseShellExecute = true
            };
            Process.Start(startInfo);
            SetFooter("connect handed off to RedM.");
            // Minimizing happens only when the protocol launch succeeds, not after the
            // direct-launch or browser fallbacks.
            if (_settings.MinimizeOnConnect)
            {
                WindowState = WindowState.Minimized;
            }
        }
        catch (Exception ex)
        {
            // Fall back to direct RedM launch via possible install paths
            if (TryLaunchRedMExecutable())
            {
                SetFooter("launched RedM client directly.");
                return;
            }

            // Last resort — open the server page so the user can connect manually
            try
            {
                var fallback = new ProcessStartInfo
                {
                    FileName = ServerDetailUrl,
                    UseShellExecute = true
                };
                Process.Start(fallback);
                SetFooter("opened server page in browser.");
            }
            catch
            {
                // Reached only when all three paths have failed; the text shows the manual console
                // command and the error from the protocol attempt, not the one from the browser
                // attempt.
                MessageBox.Show(
                    "Could not launch RedM.\n\n" +
                    "Open the game manually and press F8, then run:\n\n" +
                    $"    connect {ConnectUri}\n\n" +
                    $"Details: {ex.Message}",
                    "FennoTec — Connect failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    // Try a few common RedM install locations and pass the server code as an argument.
    private bool TryLaunchRedMExecutable()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Checked in this order; the first file that exists and starts without throwing ends the
        // search.
        var candidates = new[]
        {
            Path.Combine(localAppData, @"RedM\RedM.exe"),
            Path.Combine(localAppData, @"RedM\RedM.app\RedM_DiagnosticsHelper.exe"),
            @"C:\Program Files\RedM\RedM.exe",
            @"C:\Program Files (x86)\RedM\RedM.exe"
        };
        foreach (var path in candidates)
        {
            // Paths that do not exist are skipped without trying to start them; a path that exists
            // but fails to start moves on to the next one.
            if (!File.Exists(path)) continue;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = $"\"+connect {ConnectUri}\"",
                    UseShellExecute = true
                };
                Process.Start(psi);
                return true;
            }
            catch { /* try next candidate */ }
        }
        // A false result sends Connect on to the browser fallback.
        return false;
    }

    // --- Footer / quick links ---
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, and setting Owner keeps the dialog above this
        // window.
        var dlg = new SettingsDialog { Owner = this };
        dlg.ShowDialog();
        // Re-read what the dialog saved, so "minimize when connecting" applies without a restart.
        _settings = SettingsDialog.LoadOrDefault();
    }
    private void SupportButton_Click(object sender, RoutedEventArgs e) => OpenExternal(SupportUrl);
    private void RulesButton_Click(object sender, RoutedEventArgs e) => OpenExternal(RulesUrl);
    private void DiscordButton_Click(object sender, RoutedEventArgs e) => OpenExternal(DiscordUrl);
    private void DiscordLink_Click(object sender, MouseButtonEventArgs e) => OpenExternal(DiscordUrl);

    /// <summary>
    /// UseShellExecute is needed so that a URL opens in the default browser instead of being
    /// treated as an executable path; any launch error is shown only in the footer.
    /// </summary>
    private void OpenExternal(string url)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
            Process.Start(psi);
            SetFooter("opened " + url);
        }
        catch (Exception ex)
        {
            SetFooter("failed to open: " + ex.Message);
        }
    }

    // --- Live status from the RedM server ---
    // The server runs on RedM, which exposes the same public API as FiveM:
    //   https://servers-frontend.fivem.net/api/servers/single/<code>
    // The response includes Data.clients (current count) and
    // Data.vars.sv_maxClients (cap). We extract those to drive the
    // ServerStatus card and the two PLAY button states.
    private async Task RefreshStatusAsync()
    {
        // Cancels the previous request's token before replacing it, so only the newest refresh is
        // allowed to write its result.
        _statusCts?.Cancel();
        _statusCts = new CancellationTokenSource();
        var ct = _statusCts.Token;
        SetStatus("CHECKING", StatusKind.Pending);

        try
        {
            using var resp = await Http.GetAsync(DynamicJsonUrl, ct);
            // A non-success HTTP status is treated as offline and does not parse the body.
            if (!resp.IsSuccessStatusCode)
            {
                SetStatus("OFFLINE", StatusKind.Offline);
                PlayersText.Text = "— / —";
                PlayStatusText.Text = "offline";
                PlayStatusDot.Fill = (Brush)FindResource("WlRedBrightBrush");
                return;
            }

            // Malformed JSON throws here and is handled by the general catch, which reports
            // UNREACHABLE.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;

            // If a field is missing, it stays 0; any success response that parses counts as
            // ONLINE, even when it has no Data object.
            int clients = 0, max = 0;
            if (root.TryGetProperty("Data", out var data))
            {
                if (data.TryGetProperty("clients", out var c) && c.ValueKind == JsonValueKind.Number)
                    clients = c.GetInt32();
                // A numeric max under Data is used first; otherwise the max is read from the
                // string under vars, which is used only if int.TryParse accepts it.
                if (data.TryGetProperty("sv_maxclients", out var m) && m.ValueKind == JsonValueKind.Number)
                    max = m.GetInt32();
                else if (data.TryGetProperty("vars", out var vars) &&
                         vars.TryGetProperty("sv_maxClients", out var mStr) &&
                         mStr.ValueKind == JsonValueKind.String &&
                         int.TryParse(mStr.GetString(), out var mInt))
                    max = mInt;
            }

            SetStatus("ONLINE", StatusKind.Online);
            // For example, clients 12 and max 48 show "12 / 48"; if no max was found, max stays 0
            // and only "12" is shown.
            PlayersText.Text = max > 0 ? $"{clients} / {max}" : $"{clients}";
            PlayStatusText.Text = "online";
            PlayStatusDot.Fill = (Brush)FindResource("WlGreenBrush");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 8-second timeout as TaskCanceledException, and cancellation
            // by a newer refresh or by closing the window also ends up here.
            SetStatus("TIMEOUT", StatusKind.Offline);
            PlayStatusText.Text = "timeout";
            PlayStatusDot.Fill = (Brush)FindResource("WlRedBrightBrush");
        }
        catch (Exception ex)
        {
            SetStatus("UNREACHABLE", StatusKind.Offline);
            PlayStatusText.Text = "offline";
            PlayStatusDot.Fill = (Brush)FindResource("WlRedBrightBrush");
            SetFooter("status error: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses only the brush for the status dot: Pending is muted, Online is green, Offline is
    /// red.
    /// </summary>
    private enum StatusKind { Pending, Online, Offline }

    private void SetStatus(string text, StatusKind kind)
    {
        StatusText.Text = text;
        // FindResource throws if a key is missing from the window's resources, so these brush keys
        // must exist there.
        StatusDot.Fill = kind switch
        {
            StatusKind.Online => (Brush)FindResource("WlGreenBrush"),
            StatusKind.Offline => (Brush)FindResource("WlRedBrightBrush"),
            _ => (Brush)FindResource("WlMutedBrush")
        };
    }

    /// <summary>
    /// Puts a local clock time in front of each message, for example "[14:05:09] launching
    /// RedM..."; each call replaces the previous footer text.
    /// </summary>
    private void SetFooter(string text) =>
        FooterMessage.Text = $"[{DateTime.Now:HH:mm:ss}] {text}";
}
