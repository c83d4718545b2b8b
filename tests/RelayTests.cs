using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

// The relay runs only behind the licence check: each test opens it through the service's private
// OpenRelay, against a relay hub of its own on this machine.
public sealed class RelayTests : IDisposable
{
    private const string Address = "wss://127.0.0.1:5443";
    private static readonly BlockingCollection<string> Replies = new BlockingCollection<string>();
    /// <summary>
    /// The field initializer runs before the constructor body, so the hub is already listening when
    /// OpenRelay connects to it.
    /// </summary>
    private WebSocketServer hub = StartHub();

    public RelayTests()
    {
        StandIns.Up();
        RelayService.FetchAccessToken();
        typeof(RelayService).GetMethod("OpenRelay", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Address + "/relay" });
    }

    private static WebSocket Socket => (WebSocket)typeof(RelayService).GetField("socket", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    public void Dispose() => hub.Stop();

    [Theory]
    [InlineData("{\"type\":\"getproducts\"}", "getprodmachines")]
    [InlineData("{\"type\":\"GetProductionData\"}", "getProductionData")]
    [InlineData("{\"type\":\"GetProductsForTimespanList\",\"reportname\":\"dag\",\"reportdate\":\"2026-01-02\"}", "dag(Daterange(2026-01-02))")]
    [InlineData("{\"type\":\"GetProductsForTimespanList\",\"reportname\":\"dag\",\"reportdate\":\"\",\"startdate\":\"2026-01-02\",\"enddate\":\"2026-01-03\"}", "dag(Daterange(;2026-01-02;2026-01-03))")]
    [InlineData("{\"type\":\"okand\"}", null)]
    public void RequestIsAnsweredWithWhatTheApiReports(string request, string reportname)
    {
        var expected = string.Empty;
        if (reportname != null) Stubs.WebApi.Report("Bearer " + RelayService.AccessToken, JsonConvert.SerializeObject(new { reportname }), out expected);

        var reply = Ask(request);

        Assert.Equal("relay", (string)reply["from"]);
        Assert.Equal("office", (string)reply["to"]);
        Assert.Equal(JObject.Parse(request)["type"], reply["message"]["type"]);
        Assert.Equal(expected, (string)reply["message"]["data"]);
    }

    [Fact]
    public void RefusedApiCallGivesNullDataAndANewToken()
    {
        RelayService.AccessToken = "refused";
        Assert.Equal(JTokenType.Null, Ask("{\"type\":\"GetProductionData\"}")["message"]["data"].Type);
        Assert.Matches("^[0-9a-f]{32}$", RelayService.AccessToken);
    }

    [Fact]
    public void WatchdogReconnectsAndStopCloses()
    {
        hub.Stop();
        Assert.False(Socket.IsAlive);
        hub = StartHub();
        // The relay must reconnect to the restarted hub on its own within 35 seconds.
        Assert.True(SpinWait.SpinUntil(() => Socket.ReadyState == WebSocketState.Open, 35000));

        // OnStop runs on a new instance, yet it closes the socket that the constructor opened,
        // because that socket is static.
        typeof(RelayService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new RelayService(), null);
        Assert.Equal(WebSocketState.Closed, Socket.ReadyState);
    }

    private JObject Ask(string message)
    {
        hub.WebSocketServices["/relay"].Sessions.Broadcast("{\"from\":\"office\",\"to\":\"relay\",\"message\":" + message + "}");
        Assert.True(Replies.TryTake(out var reply, 10000));
        return JObject.Parse(reply);
    }

    private static WebSocketServer StartHub()
    {
        var server = new WebSocketServer(Address);
        server.SslConfiguration.ServerCertificate = new X509Certificate2("relay.pfx", "relay");
        server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
        server.AddWebSocketService<Hub>("/relay");
        server.Start();
        return server;
    }

    private sealed class Hub : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e) => Replies.Add(Encoding.UTF8.GetString(e.RawData));
    }
}
