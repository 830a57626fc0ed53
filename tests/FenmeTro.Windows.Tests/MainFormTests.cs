/*
 * Runs MainForm end to end on one shared UI thread. The activation server is either a fake from
 * Serve or an address on a port where nothing listens, and a fake browser script is installed
 * where needed. RunKiosk shows a form, then polls the texts of all its controls and its Visible
 * flag on the UI thread until the test's condition holds, and then closes it. The cases cover a
 * pending code with the server's message, a linked code that opens the browser and hides the form,
 * and restarting a browser that exits. They also cover falling back to the saved URL and the
 * messages for no connection or no Chrome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace FenmeTro.Windows.Tests;

public class MainFormTests : KioskTestBase
{
    private const string Url = "https://example.test/kiosk?screen=1&lang=nl";
    /// <summary>
    /// The active answer carries Url, whose query holds &amp; and =, so tests can match it exactly
    /// among the browser's bracketed arguments.
    /// </summary>
    private const string Active = "{\"status\":\"active\",\"code\":\"123456789\",\"url\":\"" + Url + "\"}";
    /// <summary>
    /// The field is static, so every test in the class shares the one UI thread that is started on
    /// first use.
    /// </summary>
    private static readonly Control UiThread = StartUiThread();

    [Theory]
    [InlineData("123456789", "123 456 789", "123456789")]
    [InlineData("12345", "--- --- ---", null)]
    public void NewInstallationShowsTheServersCodeAndMessage(string code, string shown, string? saved)
    {
        Serve(_ => (200, $"{{\"status\":\"pending\",\"code\":\"{code}\",\"message\":\"Koppel een pagina.\"}}"));

        var (texts, visible) = RunKiosk(texts => texts.Contains("Koppel een pagina."));

        Assert.Contains("Koppel een pagina.", texts);
        Assert.Contains(shown, texts);
        Assert.True(visible);
        // A new store reads the file, so this checks what was written to disk.
        Assert.Equal(saved, new AppSettingsStore().Load().ActivationCode);
    }

    [Fact]
    public void LinkedCodeOpensTheBrowserHidesTheCardAndKeepsTheUrl()
    {
        InstallBrowser();
        // The settings hold the nine-digit code and no last URL, so a browser start can only come
        // from the server's answer.
        SaveSettings(null);
        Serve(_ => (200, Active));

        var (_, visible) = RunKiosk(_ => Starts.Length == 1);

        Assert.EndsWith($" [{Url}]", Starts.Single());
        Assert.False(visible);
        // The URL from the active answer is saved as LastActiveUrl.
        Assert.Equal(Url, new AppSettingsStore().Load().LastActiveUrl);
    }

    [Fact]
    public void BrowserThatEndsByItselfIsStartedAgain()
    {
        InstallBrowser(seconds: 1);
        SaveSettings(null);
        Serve(_ => (200, Active));

        // The script lives one second, so a second start with the same URL shows that the form
        // starts the browser again after it ends by itself.
        RunKiosk(_ => Starts.Length == 2);

        Assert.Equal(2, Starts.Count(start => start.EndsWith($" [{Url}]")));
    }

    [Fact]
    public void ServerAwayOpensTheCachedUrl()
    {
        InstallBrowser();
        SaveSettings(Url);
        // FreePort gives a port that has just been released, so nothing listens there and the
        // request fails; the saved Url must be opened instead.
        Environment.SetEnvironmentVariable("KIOSK_ACTIVATION_URL", $"http://127.0.0.1:{FreePort()}/kiosk/activate.php");

        var (_, visible) = RunKiosk(_ => Starts.Length == 1);

        Assert.EndsWith($" [{Url}]", Starts.Single());
        Assert.False(visible);
    }

    [Fact]
    public void ServerAwayWithoutCachedUrlSaysThereIsNoConnection()
    {
        SaveSettings(null);
        Environment.SetEnvironmentVariable("KIOSK_ACTIVATION_URL", $"http://127.0.0.1:{FreePort()}/kiosk/activate.php");

        // The check uses StartsWith because the shown text may go on after this sentence.
        var (texts, _) = RunKiosk(texts => texts.Any(text => text.StartsWith("Geen verbinding met de activatieserver.")));

        Assert.Contains(texts, text => text.StartsWith("Geen verbinding met de activatieserver."));
    }

    [Fact]
    public void WithoutBrowserTheCardSaysChromeIsNotInstalled()
    {
        SaveSettings(null);
        Serve(_ => (200, Active));

        var (texts, visible) = RunKiosk(texts => texts.Contains("Google Chrome is niet geïnstalleerd. Installeer Chrome en start de kiosk opnieuw."));

        Assert.Contains("Google Chrome is niet geïnstalleerd. Installeer Chrome en start de kiosk opnieuw.", texts);
        Assert.True(visible);
    }

    private static void SaveSettings(string? lastActiveUrl)
    {
        var store = new AppSettingsStore();
        var settings = store.Load();
        settings.ActivationCode = "123456789";
        settings.LastActiveUrl = lastActiveUrl;
        store.Save(settings);
    }

    /// <summary>
    /// Shows the kiosk's form until done holds for the texts of its controls, or for at most eight seconds,
    /// then closes it; gives the texts and whether the form was visible at the end.
    /// </summary>
    private static (string[] Texts, bool Visible) RunKiosk(Func<string[], bool> done)
    {
        MainForm? form = null;
        // The result holds the last poll, so if done never holds within eight seconds, the texts
        // and visibility from the final poll are returned.
        var result = (Texts: new string[0], Visible: false);
        // The form is made and shown on the UI thread, because WinForms controls belong to the
        // thread that creates them.
        UiThread.Invoke(() => (form = new MainForm()).Show());
        // Each look runs on the UI thread, so the texts, Visible and what done reads belong together.
        WaitFor(() => (bool)UiThread.Invoke(() =>
        {
            result = (Texts(form!).ToArray(), form!.Visible);
            return done(result.Texts);
        }), seconds: 8);
        // The form is closed on the UI thread, and this happens even when the wait timed out.
        UiThread.Invoke(() => form!.Close());
        return result;
    }

    /// <summary>
    /// Mono's WinForms posts every await's continuation to the UI thread of its first control, so all the
    /// tests' forms live on one UI thread that stays.
    /// </summary>
    private static Control StartUiThread()
    {
        // The TaskCompletionSource hands the control back from the new thread; Result blocks until
        // the control's handle exists.
        var started = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            // Reading Handle creates the window handle now, on this thread, so that Invoke from
            // other threads has a target.
            _ = control.Handle;
            started.SetResult(control);
            // Application.Run without a form keeps the message loop going. Because the thread is a
            // background thread, the test process can still exit.
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment for its UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return started.Task.Result;
    }

    /// <summary>
    /// The walk is depth-first, with each child's text ahead of its own children's texts. The text
    /// of the control passed in is not included.
    /// </summary>
    private static IEnumerable<string> Texts(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Texts(child).Prepend(child.Text));
}
