/*
 * Shows a full-screen, always-on-top code screen and hands the display to Chrome once the
 * activation server links the code to an HTTPS page. Without a stored code, each check registers
 * the installation and saves the nine-digit code it gets; with one, each check resolves that code.
 * An active reply stores the URL, starts Chrome, hides the form and slows polling from ten seconds
 * to one minute, while any other reply stops Chrome and shows the code screen again. A five-second
 * watchdog and the Chrome exit event both restart Chrome while a URL is active, and a failed check
 * keeps using the last saved HTTPS URL. Ctrl+Alt+Shift+Q closes the form and Chrome with it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenmeTro.Windows;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Window message sent for a registered hotkey.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Id passed to both RegisterHotKey and UnregisterHotKey and matched against WParam in WndProc.
    /// </summary>
    private const int ExitHotkeyId = 0x504B;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;

    private readonly AppSettingsStore _settingsStore = new();
    private readonly AppSettings _settings;
    private readonly ActivationClient _activationClient = new();
    private readonly ChromeKioskController _chrome = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly System.Windows.Forms.Timer _activationTimer = new();
    private readonly System.Windows.Forms.Timer _watchdogTimer = new();
    private readonly Label _codeLabel = new();
    private readonly Label _statusLabel = new();
    /// <summary>
    /// Timer ticks and await continuations run on the UI thread, so this flag needs no locking; it
    /// stops a tick from starting a second check while one awaits the server.
    /// </summary>
    private bool _checking;
    private bool _closing;
    /// <summary>
    /// URL Chrome should currently show; null means the code screen is in charge, and the watchdog
    /// and exit handler do nothing.
    /// </summary>
    private string? _activeUrl;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr windowHandle, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr windowHandle, int id);

    public MainForm()
    {
        // Settings load first because BuildInterface reads the stored code.
        _settings = _settingsStore.Load();
        StartupRegistration.EnsureCurrentUserStartup();
        _chrome.KioskExited += ChromeKioskExited;

        BuildInterface();

        _activationTimer.Interval = 10_000;
        _activationTimer.Tick += async (_, _) => await CheckActivationAsync();

        _watchdogTimer.Interval = 5_000;
        _watchdogTimer.Tick += (_, _) => RestartChromeWhenNeeded();

        // Polling starts only once the form is shown, and the immediate check avoids a ten-second
        // wait for the first one.
        Shown += async (_, _) =>
        {
            _activationTimer.Start();
            _watchdogTimer.Start();
            await CheckActivationAsync();
        };
    }

    private void BuildInterface()
    {
        Text = "PinPortal Kiosk";
        BackColor = Color.FromArgb(7, 28, 55);
        ForeColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        KeyPreview = true;

        var card = new RoundedPanel
        {
            BackColor = Color.White,
            Size = new Size(640, 430),
            Anchor = AnchorStyles.None,
        };
        Controls.Add(card);
        // Centers the 640x430 card; e.g. a 1920x1080 client area puts it at (640, 325).
        card.Location = new Point((ClientSize.Width - card.Width) / 2, (ClientSize.Height - card.Height) / 2);

        // The first position uses the form's size before maximizing, so this handler recenters the
        // card when the window reaches full screen.
        Resize += (_, _) => card.Location = new Point((ClientSize.Width - card.Width) / 2, (ClientSize.Height - card.Height) / 2);

        var icon = new Label
        {
            Text = "✓",
            Font = new Font("Segoe UI", 42, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 174, 239),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(270, 24),
            Size = new Size(100, 70),
        };
        card.Controls.Add(icon);

        card.Controls.Add(new Label
        {
            Text = "PinPortal Kiosk",
            Font = new Font("Segoe UI", 24, FontStyle.Bold),
            ForeColor = Color.FromArgb(7, 28, 55),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(40, 98),
            Size = new Size(560, 48),
        });

        card.Controls.Add(new Label
        {
            Text = "Geef deze code door om de juiste pagina te koppelen.",
            Font = new Font("Segoe UI", 12),
            ForeColor = Color.FromArgb(72, 84, 101),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(40, 148),
            Size = new Size(560, 35),
        });

        // Shows placeholders until a nine-digit code exists.
        _codeLabel.Text = FormatCode(_settings.ActivationCode);
        _codeLabel.Font = new Font("Consolas", 34, FontStyle.Bold);
        _codeLabel.ForeColor = Color.FromArgb(7, 28, 55);
        _codeLabel.BackColor = Color.FromArgb(238, 245, 250);
        _codeLabel.TextAlign = ContentAlignment.MiddleCenter;
        _codeLabel.Location = new Point(85, 205);
        _codeLabel.Size = new Size(470, 82);
        card.Controls.Add(_codeLabel);

        _statusLabel.Text = _settings.ActivationCode is null ? "Unieke kioskcode aanvragen…" : "Wachten totdat een HTTPS-URL aan deze code is gekoppeld…";
        _statusLabel.Font = new Font("Segoe UI", 11);
        _statusLabel.ForeColor = Color.FromArgb(72, 84, 101);
        _statusLabel.TextAlign = ContentAlignment.MiddleCenter;
        _statusLabel.Location = new Point(55, 312);
        _statusLabel.Size = new Size(530, 60);
        card.Controls.Add(_statusLabel);

        card.Controls.Add(new Label
        {
            Text = "De code blijft bewaard totdat de app wordt verwijderd.",
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(112, 124, 141),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(40, 382),
            Size = new Size(560, 25),
        });
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        // Registered as a system-wide hotkey, so it still reaches this window while Chrome has
        // focus and the form is hidden.
        RegisterHotKey(Handle, ExitHotkeyId, ModControl | ModAlt | ModShift, (uint)Keys.Q);
    }

    protected override void OnHandleDestroyed(EventArgs eventArgs)
    {
        // Released before the handle goes away, since the registration is tied to this window
        // handle.
        UnregisterHotKey(Handle, ExitHotkeyId);
        base.OnHandleDestroyed(eventArgs);
    }

    protected override void WndProc(ref Message message)
    {
        // Only this hotkey id closes the form; every other message goes to the base handler.
        if (message.Msg == WmHotkey && message.WParam.ToInt32() == ExitHotkeyId)
        {
            Close();
            return;
        }

        base.WndProc(ref message);
    }

    private async Task CheckActivationAsync()
    {
        // Skips overlapping checks and any tick that arrives after shutdown began.
        if (_checking || _shutdown.IsCancellationRequested)
        {
            return;
        }

        _checking = true;

        try
        {
            // Register while no code is stored; otherwise resolve the stored code.
            var result = _settings.ActivationCode is null
                ? await _activationClient.RegisterAsync(_settings.InstallationId, _shutdown.Token)
                : await _activationClient.ResolveAsync(_settings.ActivationCode, _settings.InstallationId, _shutdown.Token);

            // A code is taken only when none is stored and the reply holds exactly nine digits; a
            // malformed code leaves the next tick to register again.
            if (_settings.ActivationCode is null &&
                result.Code is { Length: 9 } newCode &&
                newCode.All(char.IsDigit))
            {
                _settings.ActivationCode = result.Code;
                _settingsStore.Save(_settings);
                _codeLabel.Text = FormatCode(result.Code);
            }

            if (result.IsActiveHttpsUrl)
            {
                _activeUrl = result.Url;
                // Persisted so the outage fallback below can reuse it, also after a restart.
                _settings.LastActiveUrl = result.Url;
                _settingsStore.Save(_settings);
                StartChrome(result.Url!);
                // Once active, the server is asked only once a minute whether the link still
                // holds.
                _activationTimer.Interval = 60_000;
                return;
            }

            // A response that is not active forgets the last URL, stops Chrome and returns to the
            // code screen with polling back at ten seconds.
            _activeUrl = null;
            // Saves only when something changed, which avoids a file write on every ten-second
            // poll.
            if (_settings.LastActiveUrl is not null)
            {
                _settings.LastActiveUrl = null;
                _settingsStore.Save(_settings);
            }

            _chrome.Stop();
            ShowActivation(result.Message ?? "Wachten op activatie…");
            _activationTimer.Interval = 10_000;
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // If the server is temporarily unavailable, a previously activated
            // URL can continue. Activation-mode is used only before activation.
            if (_settings.LastActiveUrl is { } cachedUrl && Uri.TryCreate(cachedUrl, UriKind.Absolute, out var cachedUri) && cachedUri.Scheme == Uri.UriSchemeHttps)
            {
                // Unlike the success path, this branch leaves the polling interval and the saved
                // settings as they are.
                _activeUrl = cachedUrl;
                StartChrome(cachedUrl);
                return;
            }

            // Without a usable cached URL the error appears on the code screen, and the next tick
            // retries.
            ShowActivation($"Geen verbinding met de activatieserver. Nieuwe poging volgt automatisch.\n{exception.Message}");
        }
        finally
        {
            // Cleared in finally so a failed or cancelled check never blocks later ticks.
            _checking = false;
        }
    }

    private void StartChrome(string url)
    {
        try
        {
            // EnsureRunning does nothing when Chrome already shows this URL, so repeated active
            // replies do not restart it.
            _chrome.EnsureRunning(url);
            // Hidden so Chrome is what is on screen; ShowActivation brings the form back.
            Hide();
        }
        catch (Exception exception)
        {
            // E.g. with Chrome missing, the message stays on the code screen and the watchdog
            // retries every five seconds while _activeUrl is set.
            ShowActivation(exception.Message);
        }
    }

    private void RestartChromeWhenNeeded()
    {
        // Covers exits the event missed and start attempts that failed earlier.
        if (_activeUrl is not null && !_chrome.IsRunning)
        {
            StartChrome(_activeUrl);
        }
    }

    /// <summary>
    /// The Exited event comes from a thread-pool thread, so the handler is sent back to the UI
    /// thread, which alone stops and disposes Chrome's process, before it awaits and checks.
    /// </summary>
    private async void ChromeKioskExited(object? sender, EventArgs eventArgs)
    {
        if (_closing || _activeUrl is null || IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(() => ChromeKioskExited(sender, eventArgs));
            return;
        }

        try
        {
            // Waits a second and then re-checks, so a closing form or a Chrome the watchdog
            // already restarted is left alone; shutdown cancels the wait.
            await Task.Delay(1_000, _shutdown.Token);
            if (!_closing && _activeUrl is not null && !_chrome.IsRunning)
            {
                StartChrome(_activeUrl);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ShowActivation(string message)
    {
        _statusLabel.Text = message;
        // Only a hidden form is reshown, maximized and brought to the front; a visible one just
        // gets the new text.
        if (!Visible)
        {
            Show();
            WindowState = FormWindowState.Maximized;
            Activate();
        }
    }

    private static string FormatCode(string? code)
    {
        // Any value that is not nine characters long shows placeholders; e.g. "123456789" becomes
        // "123 456 789".
        if (code is not { Length: 9 })
        {
            return "--- --- ---";
        }

        return $"{code[..3]} {code[3..6]} {code[6..]}";
    }

    protected override void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        // Set first so any exit handler already queued through BeginInvoke does nothing.
        _closing = true;
        _activationTimer.Stop();
        _watchdogTimer.Stop();
        // Cancelling before disposal ends an in-flight request and the restart delay without
        // running their follow-up code.
        _shutdown.Cancel();
        _chrome.KioskExited -= ChromeKioskExited;
        // Disposing the controller stops Chrome, so closing the kiosk also closes the browser.
        _chrome.Dispose();
        _activationClient.Dispose();
        _shutdown.Dispose();
        base.OnFormClosing(eventArgs);
    }

    private sealed class RoundedPanel : Panel
    {
        /// <summary>
        /// Clips the panel to a rounded rectangle with 24-pixel corner arcs, rebuilt on each resize
        /// to follow the new size.
        /// </summary>
        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            using var path = new GraphicsPath();
            var radius = 24;
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(Width - radius, Height - radius, radius, radius, 0, 90);
            path.AddArc(0, Height - radius, radius, radius, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }
    }
}
