/*
 * End-to-end tests that run the helper as a process and talk to it over WebSocket: widgets use
 * 21222, local extensions use 21221, and remote extensions use 21226 or the configured remotePort.
 * They fix the relay protocol's behaviour: snapshots and status requests when widgets connect,
 * token and PIN checks, browser naming, command filtering, silent-tab expiry, config reload, and
 * the single-instance and browser-started modes.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace BmcHelper.Tests;

public class RelayTests
{
    /// <summary>
    /// The request the helper sends an extension to ask for its current media state.
    /// </summary>
    private const string Status = """{"action":"GET_STATUS"}""";

    [Fact]
    public void ExtensionSessionRelaysMediaUpdatesToWidgets()
    {
        using var helper = new HelperProcess();
        using var widget = new Client("/");
        // A widget's first message is always the SNAPSHOT, here empty.
        Assert.Equal("""{"type":"SNAPSHOT","sessions":[]}""", widget.Next());

        using (var noToken = new Client("/?client=firefox", 21221))
            Assert.Equal("closed 1008 Token required", noToken.Next());

        // The client name is lowercased ("Firefox" becomes "firefox") and the token is URL-decoded
        // ("t%201" becomes "t 1"). Status arrives at once because a widget is already connected.
        var firefox = new Client("/?client=Firefox&token=t%201", 21221);
        Assert.Equal(Status, firefox.Next());
        firefox.Send("""{"type":"MEDIA_UPDATE","token":"t 1","data":{"id":7,"title":"x","token":"t 1"}}""");
        // The relayed update drops the token from data and adds the browser name plus
        // _firstReceived and _lastReceived timestamps.
        Assert.Matches("""^{"type":"MEDIA_UPDATE","browser":"firefox","data":{"id":7,"title":"x","_firstReceived":\d+,"_lastReceived":\d+}}$""",
            widget.Next());

        // another token, and a non-primary update of a cached tab, relay nothing; "closed" drops the tab
        firefox.Send("""{"type":"MEDIA_UPDATE","token":"other","data":{"id":8}}""");
        firefox.Send("""{"type":"MEDIA_UPDATE","token":"t 1","data":{"id":7,"isPrimary":false}}""");
        firefox.Send("""{"type":"MEDIA_UPDATE","token":"t 1","data":{"id":7,"closed":true}}""");
        // Only the closed update reaches the widget, and it is passed on as sent, without
        // timestamps.
        Assert.Contains("\"data\":{\"id\":7,\"closed\":true}", widget.Next());

        using var unknown = new Client("/?client=netscape&token=t2", 21221);
        unknown.Send("""{"type":"MEDIA_UPDATE","token":"t2","data":{"id":1}}""");
        // A client name the helper doesn't recognise is reported under the generic name asserted
        // here.
        widget.Expect("\"browser\":\"chromium\"");

        // a second firefox connection replaces the first without dropping the browser
        using var firefox2 = new Client("/?client=firefox&token=t3", 21221);
        // The replaced connection is closed with normal closure 1000, and the widget receives no
        // BROWSER_DISCONNECTED.
        Assert.StartsWith("closed 1000", firefox.Expect("closed"));
        firefox2.Send("""{"type":"MEDIA_UPDATE","token":"t3","data":{"id":10}}""");
        Assert.Contains("\"browser\":\"firefox\",\"data\":{\"id\":10", widget.Next());

        using (var widget2 = new Client("/"))
            Assert.Matches("""^{"type":"SNAPSHOT","sessions":\[{"browser":"firefox","data":{"id":10,.*"chromium".*]}$""", widget2.Next());

        firefox2.Dispose();
        // Losing the only connection for a browser produces BROWSER_DISCONNECTED and removes its
        // tabs from later snapshots.
        Assert.Equal("""{"type":"BROWSER_DISCONNECTED","browser":"firefox"}""", widget.Next());
        using var widget3 = new Client("/");
        Assert.DoesNotContain("firefox", widget3.Next());
    }

    [Fact]
    public void HostInfoGoesToLocalExtensionsOnly()
    {
        using var helper = new HelperProcess("""{"remoteAccess":true,"pin":"1234","name":"Desk"}""");
        using var local = new Client("/?client=chrome&token=t", 21221);
        local.Send("""{"type":"GET_HOST_INFO","token":"t"}""");
        // Host info reflects the config file: pin, remoteAccess as remoteEnabled, and name.
        Assert.Equal("""{"action":"HOST_INFO","ip":"127.0.0.1","pin":"1234","remoteEnabled":true,"name":"Desk"}""",
            local.Next());

        // The remote listener starts after the widget relay, so the test waits for its own log
        // line.
        HelperProcess.Eventually(() => helper.Log.Contains("Multi-PC extension listener on 21226"));
        using var widget = new Client("/");
        widget.Next(); // snapshot, then the widget's GET_STATUS round goes out at once
        using var remote = new Client("/?client=chrome&token=t&pin=1234", 21226);
        Assert.Equal(Status, remote.Next());
        remote.Send("""{"type":"GET_HOST_INFO","token":"t"}""");
        remote.Send("""{"type":"MEDIA_UPDATE","token":"t","data":{"id":1}}""");
        // Tabs from a remote extension are reported with the "pc2-" prefix before the client name.
        widget.Expect("\"browser\":\"pc2-chrome\"");
        // The remote GET_HOST_INFO gets no reply, so nothing arrives within 500 ms.
        Assert.Null(remote.Next(500));
    }

    [Fact]
    public void WidgetGetsSnapshotAndExtensionsAreAskedForStatus()
    {
        using var helper = new HelperProcess();
        using var firefox = new Client("/?client=firefox&token=f", 21221);
        using var chrome = new Client("/?client=chrome&token=c", 21221);
        firefox.Send("""{"type":"MEDIA_UPDATE","token":"f","data":{"id":1}}""");
        chrome.Send("""{"type":"MEDIA_UPDATE","token":"c","data":{"id":2}}""");
        // Without a widget, extensions are never asked for status.
        Assert.Null(firefox.Next(500)); // no widget yet: nobody asks

        using var widget = new Client("/");
        string snapshot = widget.Next()!;
        Assert.Contains("""{"browser":"firefox","data":{"id":1""", snapshot);
        Assert.Contains("""{"browser":"chrome","data":{"id":2""", snapshot);
        // A widget connecting both receives cached tabs in its snapshot and triggers GET_STATUS to
        // every connected extension.
        Assert.Equal(Status, firefox.Next());
        Assert.Equal(Status, chrome.Next());

        // REFRESH asks every extension for status again.
        widget.Send("""{"type":"REFRESH"}""");
        Assert.Equal(Status, firefox.Next());
        Assert.Equal(Status, chrome.Next());
    }

    [Fact]
    public void WidgetCommandsReachTheNamedBrowser()
    {
        using var helper = new HelperProcess();
        using var widget = new Client("/");
        widget.Next();
        using var brave = new Client("/?client=brave&token=b", 21221);
        Assert.Equal(Status, brave.Next());

        widget.Send("""{"type":"COMMAND","browser":"brave","cmd":{"action":"SEEK","payload":{"t":5},"targetTabId":12,"targetMediaId":42,"targetSite":"yt","extra":1}}""");
        // Only known command fields are forwarded and "extra" is dropped. targetMediaId is sent on
        // as the string "42".
        Assert.Equal("""{"action":"SEEK","payload":{"t":5},"targetTabId":12,"targetMediaId":"42","targetSite":"yt"}""", brave.Next());

        widget.Send("""{"type":"COMMAND","browser":"brave","cmd":{"action":"RUN_SCRIPT"}}""");
        widget.Send("""{"type":"COMMAND","browser":"edge","cmd":{"action":"NEXT"}}""");
        widget.Send("""{"type":"COMMAND","browser":"brave","cmd":{"action":"NEXT"}}""");
        // RUN_SCRIPT and the command for an unconnected browser produce nothing, so the next
        // message is NEXT.
        Assert.Equal("""{"action":"NEXT"}""", brave.Next());
    }

    [Fact]
    public void WidgetSetsTheRemotePin()
    {
        // A custom remotePort is seeded to check that the PIN update keeps other keys.
        using var helper = new HelperProcess("""{"remotePort":21230}""");
        using var widget = new Client("/");
        using var ext = new Client("/?client=chrome&token=t", 21221);
        ext.Send("""{"type":"GET_HOST_INFO","token":"t"}""");
        // Defaults without a config entry: empty pin, remote access off, and the machine name.
        Assert.Contains($$"""pin":"","remoteEnabled":false,"name":"{{Environment.MachineName}}"}""", ext.Expect("HOST_INFO"));

        widget.Send("""{"type":"SET_REMOTE_PIN","pin":"4321"}""");
        // The PIN takes effect only after the config reloads, so GET_HOST_INFO is re-sent until it
        // shows 4321.
        HelperProcess.Eventually(() =>
        {
            ext.Send("""{"type":"GET_HOST_INFO","token":"t"}""");
            return ext.Expect("HOST_INFO").Contains("\"pin\":\"4321\"");
        });
        var config = JsonNode.Parse(File.ReadAllText(helper.ConfigFile))!;
        Assert.Equal(21230, (int)config["remotePort"]!);
    }

    [Fact]
    public void ConfigTurnsTheMultiPcListenerOnAndOff()
    {
        using var helper = new HelperProcess("""{"remoteAccess":true,"pin":"1","remotePort":21227}""");
        HelperProcess.Eventually(() => Listens(21227));
        // An empty pin turns the remote listener off even with remoteAccess true.
        File.WriteAllText(helper.ConfigFile, """{"remoteAccess":true,"pin":"","remotePort":21227}""");
        HelperProcess.Eventually(() => !Listens(21227));
        // Without remotePort the listener falls back to 21226.
        File.WriteAllText(helper.ConfigFile, """{"remoteAccess":true,"pin":"1"}""");
        HelperProcess.Eventually(() => Listens(21226));
        File.WriteAllText(helper.ConfigFile, """{"remoteAccess":false,"pin":"1"}""");
        HelperProcess.Eventually(() => !Listens(21226));
    }

    [Fact]
    public void RemoteExtensionNeedsThePinAndActsAsPc2Browser()
    {
        using var helper = new HelperProcess("""{"remoteAccess":true,"pin":"4321"}""");
        HelperProcess.Eventually(() => helper.Log.Contains("Multi-PC extension listener on 21226"));
        using var widget = new Client("/");
        widget.Next();

        // A wrong or missing PIN is refused with close code 1008.
        Assert.Equal("closed 1008 Invalid PIN", Remote("&pin=0000").Next());
        Assert.Equal("closed 1008 Invalid PIN", Remote("").Next());
        using (var opera = Remote("&pin=4321"))
        {
            Assert.Equal(Status, opera.Next());
            opera.Send("""{"type":"MEDIA_UPDATE","token":"r","data":{"id":3}}""");
            widget.Expect("\"browser\":\"pc2-opera\"");
            widget.Send("""{"type":"COMMAND","browser":"pc2-opera","cmd":{"action":"TOGGLE"}}""");
            Assert.Equal("""{"action":"TOGGLE"}""", opera.Next());
        }

        // the right pin reset the count; five failures in a row lock the address out
        for (int i = 0; i < 4; i++) Remote("&pin=0").Next();
        using (var again = Remote("&pin=4321")) Assert.Equal(Status, again.Next());
        for (int i = 0; i < 5; i++) Remote("&pin=0").Next();
        // After five failures in a row even the correct PIN is refused from that address.
        Assert.Equal("closed 1008 Too many attempts", Remote("&pin=4321").Next());
    }

    [Fact]
    public void SilentTabIsDroppedAfter15Seconds()
    {
        using var helper = new HelperProcess();
        using var widget = new Client("/");
        using var edge = new Client("/?client=edge&token=e", 21221);
        edge.Send("""{"type":"MEDIA_UPDATE","token":"e","data":{"id":9}}""");
        widget.Expect("\"id\":9,\"_firstReceived\"");
        // The wait is up to 32 seconds, long enough for the helper to notice the silent tab and
        // report it.
        var m = widget.Next(32000);
        // Expiry is reported to widgets in the same form as a closed update from the extension.
        Assert.Equal("""{"type":"MEDIA_UPDATE","browser":"edge","data":{"id":9,"closed":true}}""", m);
    }

    [Fact]
    public void StartModes()
    {
        using (var standalone = new HelperProcess())
        using (var second = new HelperProcess(dataHome: standalone.DataHome, waitForPorts: false))
            Assert.True(second.Process.WaitForExit(10000)); // one instance

        using var browser = new HelperProcess(browserArg: "chrome-extension://abc/");
        Assert.Contains("Started by browser (chrome-extension://abc/)", browser.Log);
        using (var widget = new Client("/")) Assert.Contains("SNAPSHOT", widget.Next());
        // Closing standard input ends a helper that was started with a browser argument.
        browser.Process.StandardInput.Close();
        Assert.True(browser.Process.WaitForExit(10000));
    }

    /// <summary>
    /// The given suffix is appended after the token, so passing an empty string sends no pin at
    /// all.
    /// </summary>
    private static Client Remote(string pin) => new("/?client=opera&token=r" + pin, 21226);

    private static bool Listens(int port)
    {
        // Connecting succeeds only while something listens on the port. A refused connection
        // raises SocketException.
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
