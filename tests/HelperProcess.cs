/*
 * Test harness. HelperProcess starts the built helper through dotnet with XDG_DATA_HOME pointed at
 * a throwaway folder, optionally seeds config.json, and reads the helper's log from that folder.
 * Client is a WebSocket client whose background task queues each received message, and finally a
 * "closed" marker, for tests to take in order. Eventually polls a condition every 100 ms and fails
 * the test when time runs out.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // fixed ports

namespace BmcHelper.Tests;

// The built helper as a user starts it, on a fresh data folder
internal sealed class HelperProcess : IDisposable
{
    /// <summary>
    /// A new GUID folder per instance gives each test an empty config and log.
    /// </summary>
    public readonly string DataHome = Path.Combine(Path.GetTempPath(), "bmc-" + Guid.NewGuid().ToString("N"));
    public string ConfigFile => Path.Combine(DataHome, "BrowserMediaControls", "config.json");
    public readonly Process Process;

    public HelperProcess(string? config = null, string? browserArg = null, string? dataHome = null, bool waitForPorts = true)
    {
        // Passing another instance's folder lets a second helper share its data, as the
        // single-instance check needs.
        DataHome = dataHome ?? DataHome;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        if (config != null) File.WriteAllText(ConfigFile, config);
        // Standard input is redirected so a test can close it and end a helper that was started in
        // browser mode.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BmcHelper.dll"));
        if (browserArg != null) psi.ArgumentList.Add(browserArg);
        psi.Environment["XDG_DATA_HOME"] = DataHome;
        psi.Environment["BMCHELPER_PROBE_ADDRESS"] = "127.0.0.1";
        Process = Process.Start(psi)!;
        // The helper opens its ports asynchronously, so the constructor waits for the widget-relay
        // log line before tests connect.
        if (waitForPorts) Eventually(() => Log.Contains("Widget relay listening on 21222"));
    }

    public string Log
    {
        get
        {
            string path = Path.Combine(Path.GetDirectoryName(ConfigFile)!, "helper.log");
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite allows reading while the helper still has the log open for
            // writing.
            using var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return r.ReadToEnd();
        }
    }

    public static void Eventually(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The deadline is checked only after the condition fails, so a condition that turns
            // true on the last poll still passes.
            Assert.True(DateTime.UtcNow < until, "condition not met in time");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // WaitForExit after Kill makes sure the process has released its files before the folder
        // is deleted.
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        if (Directory.Exists(DataHome)) Directory.Delete(DataHome, true);
    }
}

// A browser extension or the widget, as a WebSocket client on 127.0.0.1
internal sealed class Client : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly BlockingCollection<string> _inbox = new();

    public Client(string pathAndQuery, int port = 21222)
    {
        _ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{pathAndQuery}"), CancellationToken.None).Wait();
        _ = Task.Run(async () =>
        {
            var buf = new byte[65536];
            try
            {
                while (true)
                {
                    var r = await _ws.ReceiveAsync(buf, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // Each completed receive becomes one inbox entry of at most 65536 bytes.
                    _inbox.Add(Encoding.UTF8.GetString(buf, 0, r.Count));
                }
            }
            catch { }
            // Always queued last, for example "closed 1008 Token required". When no close status
            // arrived, the code part is empty.
            _inbox.Add($"closed {(int?)_ws.CloseStatus} {_ws.CloseStatusDescription}");
        });
    }

    public void Send(string text)
        => _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>The next message (or "closed CODE REASON"), null when none comes in time.</summary>
    public string? Next(int ms = 5000) => _inbox.TryTake(out var m, ms) ? m : null;

    /// <summary>Skips messages until one holds the part.</summary>
    public string Expect(string part)
    {
        while (true)
        {
            // Each wait lasts up to 10 seconds. Messages that don't contain the part are consumed
            // and lost.
            string? m = Next(10000);
            Assert.True(m != null, "no message with " + part);
            if (m.Contains(part)) return m;
        }
    }

    public void Dispose() => _ws.Dispose();
}
