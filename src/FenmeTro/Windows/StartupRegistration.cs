/*
 * Registers the running executable under the current user's Run key so Windows starts the kiosk at
 * sign-in, rewriting the entry on every launch.
 */
using System;
using Microsoft.Win32;

namespace FenmeTro.Windows;

internal static class StartupRegistration
{
    public static void EnsureCurrentUserStartup()
    {
        try
        {
            var processPath = System.Windows.Forms.Application.ExecutablePath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return;
            }

            using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // The path is quoted so a folder with spaces stays one command; a missing key writes
            // nothing, and any registry error is swallowed so startup continues.
            runKey?.SetValue("PinPortalKiosk", $"\"{processPath}\"");
        }
        catch
        {
        }
    }
}
