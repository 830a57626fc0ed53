/*
 * Checks that EnsureCurrentUserStartup writes the running program's path, in quotes, as the
 * PinPortalKiosk value under the current user's Run key.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FenmeTro.Windows.Tests;

public class StartupRegistrationTests
{
    [Fact]
    public void WritesTheQuotedExePathUnderTheRunKey()
    {
        const string runPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The Run key is created if it is missing, so it exists before EnsureCurrentUserStartup
        // runs.
        Registry.CurrentUser.CreateSubKey(runPath)!.Dispose();

        StartupRegistration.EnsureCurrentUserStartup();

        using var runKey = Registry.CurrentUser.OpenSubKey(runPath);
        Assert.Equal($"\"{Application.ExecutablePath}\"", runKey!.GetValue("PinPortalKiosk"));
    }
}
