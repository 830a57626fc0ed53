/*
 * Runs Chrome in kiosk mode on one URL and reports when it ends on its own. EnsureRunning starts
 * Chrome only when no live process already shows the same URL, and stops any earlier process
 * first. Stop kills the process and clears its state. While it runs, the _stopping flag keeps the
 * exit it causes from being reported through KioskExited. Chrome is looked up in the App Paths
 * registry keys, then in the standard install folders, and it always gets its own profile folder
 * under local application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace FenmeTro.Windows;

internal sealed class ChromeKioskController : IDisposable
{
    private Process? _chromeProcess;
    private string? _currentUrl;
    /// <summary>
    /// Set only while Stop runs, so exits caused by Stop are not reported.
    /// </summary>
    private bool _stopping;

    public event EventHandler? KioskExited;

    /// <summary>
    /// False both when nothing was started and after the process has exited.
    /// </summary>
    public bool IsRunning => _chromeProcess is { HasExited: false };

    public void EnsureRunning(string url)
    {
        // URLs compare ordinally, so a difference in case or a trailing slash counts as a new URL
        // and restarts Chrome.
        if (IsRunning && string.Equals(_currentUrl, url, StringComparison.Ordinal))
        {
            return;
        }

        // Stopping first means a process showing another URL never keeps running next to the new
        // one.
        Stop();
        var chromePath = FindChromePath() ?? throw new FileNotFoundException("Google Chrome is niet geïnstalleerd. Installeer Chrome en start de kiosk opnieuw.");
        var profilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PinPortal", "Kiosk", "ChromeProfile");
        Directory.CreateDirectory(profilePath);

        var startInfo = new ProcessStartInfo
        {
            FileName = chromePath,
            UseShellExecute = false,
            // The profile path and the URL are quoted, so spaces, '&' and '?' stay within one argument.
            Arguments = $"--kiosk --no-first-run --disable-session-crashed-bubble \"--user-data-dir={profilePath}\" \"{url}\"",
        };

        _chromeProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("Chrome kon niet worden gestart.");
        // Without EnableRaisingEvents the Exited event is not raised.
        _chromeProcess.EnableRaisingEvents = true;
        _chromeProcess.Exited += ChromeProcessExited;
        _currentUrl = url;
    }

    private void ChromeProcessExited(object? sender, EventArgs eventArgs)
    {
        // The exit caused by Kill can arrive during Stop; the flag keeps it from reaching
        // listeners as an unexpected end.
        if (_stopping)
        {
            return;
        }

        KioskExited?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        if (_chromeProcess is null)
        {
            return;
        }

        _stopping = true;

        try
        {
            if (!_chromeProcess.HasExited)
            {
                // Chrome's child processes end with its browser process, so killing that one is enough.
                _chromeProcess.Kill();
                // Waits at most three seconds; cleanup below proceeds even if the process has not
                // finished by then.
                _chromeProcess.WaitForExit(3000);
            }
        }
        catch
        {
        }
        finally
        {
            // Done in finally so even a failed Kill leaves the controller cleared and ready for a
            // new start.
            _chromeProcess.Exited -= ChromeProcessExited;
            _chromeProcess.Dispose();
            _chromeProcess = null;
            _currentUrl = null;
            _stopping = false;
        }
    }

    private static string? FindChromePath()
    {
        // Per-user registration first, then the machine-wide 64-bit and 32-bit views; a value is
        // used only if that file exists.
        foreach (var registryKey in new[]
                 {
                     @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe",
                     @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe",
                     @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe",
                 })
        {
            if (Registry.GetValue(registryKey, null, null) is string path && File.Exists(path))
            {
                return path;
            }
        }

        // Fallback when no registry entry points at an existing file: both Program Files folders,
        // then the per-user install folder.
        foreach (var programFiles in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 })
        {
            var candidate = Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Null makes EnsureRunning throw its not-installed error.
        return null;
    }

    public void Dispose() => Stop();
}
