/*
 * Starts the kiosk once per session: a named mutex marks the first instance, and the using
 * declaration holds it for the whole run. A later launch exits before any window is created.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace FenmeTro.Windows;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        using var singleInstance = new Mutex(true, "PinPortalKiosk.Windows.SingleInstance", out var isFirstInstance);
        if (!isFirstInstance)
        {
            return;
        }

        Application.Run(new MainForm());
    }
}
