/*
 * Drives ChromeKioskController with a shell script that InstallBrowser puts at Chrome's per-user
 * path; the script logs each start as its pid followed by its bracketed arguments. The tests check
 * the launch flags and profile folder, and that the same URL keeps one process while a new URL
 * replaces it. They also check that KioskExited fires only when the browser ends by itself, and
 * the message given when no browser is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace FenmeTro.Windows.Tests;

public class ChromeKioskControllerTests : KioskTestBase
{
    private const string Url = "https://example.test/page?kiosk=1&lang=nl";

    [Fact]
    public void EnsureRunningStartsTheBrowserOnceAUrlAndReplacesItForAnother()
    {
        InstallBrowser();
        using var chrome = new ChromeKioskController();

        chrome.EnsureRunning(Url);
        Assert.True(WaitFor(() => Starts.Length == 1));
        var profile = Path.Combine(DataHome, "PinPortal", "Kiosk", "ChromeProfile");
        // Each argument is bracketed by the script, so this pins the exact flags, their order and
        // the profile folder under the data home. The URL comes last, whole, even though its query
        // holds & and =.
        Assert.EndsWith($" [--kiosk] [--no-first-run] [--disable-session-crashed-bubble] [--user-data-dir={profile}] [{Url}]", Starts[0]);
        // The script writes its own pid first; that pid is kept here to check later whether the
        // process was ended.
        var first = int.Parse(Starts[0].Split(' ')[0]);

        chrome.EnsureRunning(Url);
        // Calling again with the same URL while the process lives starts nothing new and leaves
        // that process running.
        Assert.False(HasEnded(first));

        chrome.EnsureRunning("https://example.test/other");
        Assert.True(WaitFor(() => Starts.Length == 2));
        Assert.EndsWith(" [https://example.test/other]", Starts[1]);
        // By the time the second start is logged, the process for the first URL has ended.
        Assert.True(HasEnded(first));
        Assert.True(chrome.IsRunning);
    }

    [Fact]
    public void KioskExitedIsRaisedWhenTheBrowserEndsByItselfAndNotOnStop()
    {
        // A lifetime of one second makes the browser exit on its own during the test.
        InstallBrowser(seconds: 1);
        using var chrome = new ChromeKioskController();
        var exits = 0;
        chrome.KioskExited += (_, _) => Interlocked.Increment(ref exits);

        chrome.EnsureRunning(Url);
        Assert.True(WaitFor(() => exits == 1));

        // After the browser exits by itself, this call starts a second process.
        chrome.EnsureRunning(Url);
        Assert.True(WaitFor(() => Starts.Length == 2));
        chrome.Stop();
        // The wait outlasts the script's one-second life, so any event from the stopped process
        // would be counted. Exits staying at one shows that ending the browser through Stop raises
        // nothing.
        Thread.Sleep(1500);
        Assert.Equal(1, exits);
    }

    [Fact]
    public void WithoutBrowserEnsureRunningThrowsFileNotFound()
    {
        using var chrome = new ChromeKioskController();

        // No InstallBrowser call is made here, so no chrome.exe exists under this test's data
        // home.
        var exception = Assert.Throws<FileNotFoundException>(() => chrome.EnsureRunning(Url));

        Assert.Equal("Google Chrome is niet geïnstalleerd. Installeer Chrome en start de kiosk opnieuw.", exception.Message);
    }

    /// <summary>
    /// GetProcessById throws ArgumentException once no process has that id, and that counts as
    /// ended, as does a process that reports HasExited.
    /// </summary>
    private static bool HasEnded(int pid)
    {
        try
        {
            return Process.GetProcessById(pid).HasExited;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }
}
