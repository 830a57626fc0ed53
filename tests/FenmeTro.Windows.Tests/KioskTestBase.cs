using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenmeTro.Windows.Tests;

/// <summary>
/// Gives each test its own LocalApplicationData (XDG_DATA_HOME under Mono) and, where asked, its own
/// activation server; tests.runsettings points HOME, and with it Mono's registry, at a test folder.
/// </summary>
public abstract class KioskTestBase : IDisposable
{
    private HttpListener? _listener;

    protected KioskTestBase()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    protected string DataHome { get; } = Path.Combine(Path.GetTempPath(), "kiosk test " + Guid.NewGuid().ToString("N"));

    protected string SettingsPath => Path.Combine(DataHome, "PinPortal", "Kiosk", "settings.json");

    /// <summary>
    /// Each start of the browser stand-in, as its pid followed by its arguments, each in brackets.
    /// </summary>
    protected string[] Starts => File.Exists(StartsPath) ? File.ReadAllLines(StartsPath) : new string[0];

    private string StartsPath => Path.Combine(DataHome, "starts");

    /// <summary>
    /// Puts a browser stand-in at Chrome's per-user path that records its start and lives for the given
    /// seconds.
    /// </summary>
    protected void InstallBrowser(int seconds = 30)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(DataHome, "Google", "Chrome", "Application")).FullName, "chrome.exe");
        File.WriteAllText(path, $"#!/bin/sh\nline=\"$$$(printf ' [%s]' \"$@\")\"\necho \"$line\" >> '{StartsPath}'\nexec sleep {seconds}\n");
        Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
    }

    protected static bool WaitFor(Func<bool> condition, int seconds = 5)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(50);
        }

        return condition();
    }

    /// <summary>
    /// Starts a server on 127.0.0.1 that answers each POST body through answer, and points
    /// KIOSK_ACTIVATION_URL at it.
    /// </summary>
    protected void Serve(Func<string, (int Status, string Body)> answer)
    {
        var url = $"http://127.0.0.1:{FreePort()}/kiosk/";
        _listener = new HttpListener();
        _listener.Prefixes.Add(url);
        _listener.Start();
        new Thread(() =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    using var reader = new StreamReader(context.Request.InputStream);
                    var (status, body) = answer(reader.ReadToEnd());
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                }
            }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("KIOSK_ACTIVATION_URL", url + "activate.php");
    }

    protected static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener?.Close();
        Environment.SetEnvironmentVariable("KIOSK_ACTIVATION_URL", null);
        Directory.Delete(DataHome, true);
    }
}
