/*
 * A Windows service that reads its settings from Tabell.xml and a licence value from a SQL table,
 * then fetches a bearer token from the API server. It then asks a licence server for a WebSocket
 * address, trying three product codes in turn. It opens that socket and starts a ten-second
 * watchdog that reconnects it. Each incoming JSON message is answered by calling the HTTP API and
 * sending the result back with sender and receiver swapped. State is shared through static fields,
 * so OnStart must run first: it sets ApiBaseUrl, DeviceId, AccessToken and the socket that the
 * handlers and timer use.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Xml;
using WebSocketSharp;
using Timer = System.Timers.Timer;

public sealed class RelayService : ServiceBase
{
    /// <summary>
    /// DeviceId holds the last licens row read in OnStart, and ApiBaseUrl is apiserver plus "/"
    /// plus product; every API URL is built on ApiBaseUrl.
    /// </summary>
    public static string DeviceId = string.Empty, ApiBaseUrl = string.Empty;
    /// <summary>
    /// These three values are posted as form fields by FetchAccessToken and are not changed
    /// anywhere here.
    /// </summary>
    public static string ClientId = "USE_MANAGERID";
    public static string ApiKey = "USE_MANAGERID";
    public static string ClientName = "USE_MANAGERID";
    /// <summary>
    /// Bearer token written only by FetchAccessToken and read by the three Post methods; if the
    /// token call fails it keeps its previous value, which is empty at start.
    /// </summary>
    public static string AccessToken = string.Empty;
    /// <summary>
    /// Default licence server, replaced in OnStart only when Tabell.xml has a licensserver node.
    /// </summary>
    public static string LicenseServerUrl = "https://almevia.se";
    public static bool IsStarted = false;
    /// <summary>
    /// Set true in Client_OnOpen and false in HandleConnectionChanged; the watchdog checks
    /// socket.IsAlive instead of this flag.
    /// </summary>
    public static bool IsConnected;
    public static string AppVersion = string.Empty;
    /// <summary>
    /// Static so the static event handlers and timer callback can reach them; both are assigned
    /// only in OpenRelay.
    /// </summary>
    private static Timer aTimer;
    private static WebSocket socket;
    private System.ComponentModel.IContainer components;
    
    public RelayService()
    {
        var seqsettings = "http://localhost:5341";
        // Serilog sends events to a Seq endpoint on the local machine; SelfLog writes sink
        // failures to standard error so they can be seen.
        Log.Logger = new LoggerConfiguration().WriteTo.Seq(seqsettings).CreateLogger();
        Serilog.Debugging.SelfLog.Enable(Console.Error);
        // Passed as the last property on every Log call below.
        AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        InitializeComponent();
    }
    
    /// <summary>
    /// Runs the same start and stop sequence the service controller would, with Console.ReadLine
    /// blocking in between.
    /// </summary>
    public void RunInteractive(string[] args)
    {
        OnStart(args);
        Console.ReadLine();
        OnStop();
    }
    
    // Retrives licens key-code linked to the database string
    public string LookupActiveUrl(string code, string facility)
    {
        var jsondata = String.Empty;
        var info = string.Empty;
        // The facility argument goes into the code query parameter and the code argument into
        // product.
        var request = (HttpWebRequest)WebRequest.Create(LicenseServerUrl + "/licens.php?code=" + facility + "&product=" + code);
        request.AutomaticDecompression = DecompressionMethods.GZip;
        
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var reader = new StreamReader(stream))
        {
            jsondata = reader.ReadToEnd();
        }
        
        // Each schedule entry overwrites info, so the last entry decides the result: its keycode,
        // or empty if it has expired. Days truncates toward zero, so an expire date of today still
        // counts; for example, at 10:00 today's midnight gives -10 hours, which is 0 days.
        // Yesterday's date gives -34 hours, which is -1 day, so info is cleared. A malformed date
        // throws a FormatException into OnStart's catch.
        foreach (var rsp in JObject.Parse(jsondata)["schedule"])
        {
            info = rsp["keycode"].ToString();
            if ((DateTime.ParseExact(rsp["expire"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture) - DateTime.Now).Days < 0)
            {
                info = string.Empty;
            }
        }
        
        // Returns empty when schedule has no entries.
        return info;
    }
    
    protected override void OnStart(string[] args)
    {
        var eventLog = new EventLog();
        eventLog.Source = "MetrikService";
        
        try
        {
            //Läser in applikationsnamn och databas.
            var xmlDoc = new XmlDocument();
            // The relative path resolves against the process working directory.
            xmlDoc.Load("Tabell.xml");
            // Takes the text of the first child of the sqlcon node.
            var connectionString = xmlDoc.DocumentElement.SelectSingleNode("sqlcon").ChildNodes[0].InnerText;
            
            var builder = new SqlConnectionStringBuilder(connectionString);
            // When no catalog is named, ";Initial Catalog=system" is added, with the separator
            // only when missing; "Server=x" becomes "Server=x;Initial Catalog=system". An empty
            // string makes Substring throw, which lands in the catch below.
            if (builder.InitialCatalog == string.Empty)
            {
                if (connectionString.Substring(connectionString.Length - 1, 1) != ";")
                {
                    connectionString = connectionString + ";";
                }
                
                connectionString += "Initial Catalog=system";
            }
            
            Console.WriteLine(connectionString);
            
            // apiserver and product must exist, because SelectSingleNode returns null and
            // InnerText would throw; licensserver is optional thanks to the null-conditional
            // fallback.
            var apiurl = xmlDoc.DocumentElement.SelectSingleNode("apiserver").InnerText;
            if (apiurl == string.Empty)
            {
                apiurl = "https://norrevan.se";
            }
            
            var product = xmlDoc.DocumentElement.SelectSingleNode("product").InnerText;
            if (product == string.Empty)
            {
                product = "PERSONALITY";
            }
            
            // With an empty product, this becomes apiserver + "/PERSONALITY".
            ApiBaseUrl = apiurl + "/" + product;
            LicenseServerUrl = xmlDoc.DocumentElement.SelectSingleNode("licensserver")?.InnerText ?? LicenseServerUrl;
            Console.WriteLine("API URL: " + ApiBaseUrl);
            
            // Henter licens
            var conn = new SqlConnection(connectionString);
            conn.Open();
            var myCommand = new SqlCommand("SELECT licens FROM licens", conn);
            myCommand.CommandType = CommandType.Text;
            
            // Reads every row and keeps the last; with no rows DeviceId stays empty and the
            // licence lookups below use an empty code.
            var myreader = myCommand.ExecuteReader();
            while (myreader.Read())
            {
                DeviceId = myreader["licens"].ToString();
            }
            
            myreader.Close();
            conn.Close();
            Console.WriteLine(DeviceId);
            // Must follow the ApiBaseUrl assignment, since the token URL is built from it.
            FetchAccessToken();
            
            // The three product codes are tried in order, and the first non-empty keycode becomes
            // the WebSocket address.
            var info = LookupActiveUrl("rt_server", DeviceId);
            
            if (info == string.Empty)
            {
                info = LookupActiveUrl("vm_server", DeviceId);
            }
            
            if (info == string.Empty)
            {
                info = LookupActiveUrl("QYLEXBAS", DeviceId);
            }
            
            if (info != string.Empty)
            {
                Console.WriteLine("Socket | " + info);
                
                // The keycode is used unchanged as the WebSocket URL.
                OpenRelay(info);
            }
            else
            {
                Console.WriteLine("Licensen saknas");
                eventLog.WriteEntry("Licensen saknas", EventLogEntryType.Information);
                // Serilog binds the five arguments to the template properties by position.
                Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "Licensen saknas", DeviceId, "", AppVersion);
            }
        }
        catch (Exception ex)
        {
            eventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
            Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "Ansluter", DeviceId, ex.Message, AppVersion);
        }
    }
    
    // Opens the relay socket to the key-code address and starts the watchdog
    private static void OpenRelay(string info)
    {
        socket = new WebSocket(info);
        // Limits the secure handshake to TLS 1.2.
        socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
        // Handlers are attached before Connect so the open event and first messages reach them.
        socket.OnOpen += Client_OnOpen;
        socket.OnMessage += Client_OnMessage;
        socket.OnClose += Client_OnClose;
        socket.OnError += Client_OnError;
        socket.Log.Level = LogLevel.Debug;
        socket.Connect();
        
        // AutoReset defaults to true, so Elapsed fires every 10 seconds on a thread-pool thread
        // until the process ends.
        aTimer = new Timer(10000);
        aTimer.Elapsed += OnTimedEvent;
        aTimer.Interval = 10000;
        aTimer.Enabled = true;
    }
    
    /// <summary>
    /// Writes an event log entry and refreshes the bearer token.
    /// </summary>
    public static void NotifyConnected(object sender)
    {
        var eventLog = new EventLog();
        eventLog.Source = "MetrikService";
        eventLog.WriteEntry("Anslutning gjord", EventLogEntryType.Information);
        
        FetchAccessToken();
    }
    
    // Websocket disconnected
    public static void HandleConnectionChanged(bool connected)
    {
        // Only a disconnect is acted on; a true value changes nothing.
        if (!connected)
        {
            IsConnected = false;
            socket.Close();
        }
    }
    
    private static void OnTimedEvent(object source, ElapsedEventArgs e)
    {
        Console.WriteLine("Watsonclient connected: " + socket.IsAlive.ToString());
        // Reconnects the same WebSocket object rather than creating a new one, writing an event
        // log entry on every tick that finds it dead.
        if (!socket.IsAlive)
        {
            var eventLog = new EventLog();
            eventLog.Source = "MetrikService";
            eventLog.WriteEntry("Client is dead, rebuilding at " + e.SignalTime, EventLogEntryType.Error);
            
            Console.WriteLine("{0:HH:mm:ss.fff} Watsonclient starting a new instance", e.SignalTime);
            socket.Connect();
        }
    }
    
    protected override void OnStop()
    {
        try
        {
            // If OpenRelay never ran, socket is null here, and the resulting exception is logged
            // by the catch.
            if (socket.IsAlive)
            {
                socket.Close();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "Ansluter", DeviceId, ex.Message, AppVersion);
        }
    }
    
    /// <summary>
    /// Deserializes the envelope and dispatches on message.Type with exact, case-sensitive
    /// comparisons. Each reply swaps the incoming from and to, so it goes back to the sender.
    /// Unrecognised types get an empty data reply.
    /// </summary>
    private static void Client_OnMessage(object sender, MessageEventArgs e)
    {
        var message = JsonConvert.DeserializeObject<ChatEnvelope>(e.Data);
        
        var fromcode = message.From;
        var tocode = message.To;
        var messagetype = message.message.Type;
        string json = null;
        OutgoingEnvelope replyparsed;
        
        var time = DateTime.Now;
        Console.ForegroundColor = ConsoleColor.Red;
        var tim = time.ToString("yyyy-MM-dd HH:mm:ss");
        Console.WriteLine("Message received time: " + tim + " & type: " + messagetype);
        
        //message type: getproducts
        if (messagetype == "getproducts")
        {
            var stopwatch = Stopwatch.StartNew();
            replyparsed = new OutgoingEnvelope();
            replyparsed.From = tocode;
            replyparsed.To = fromcode;
            MessagePayload payload = new MessagePayload();
            payload.Type = messagetype;
            // PostProducts returns null after a web failure, so the reply then carries a null data
            // field.
            json = PostProducts();
            payload.Data = json;
            replyparsed.message = payload;
            
            // The stopwatch covers only the HTTP call and envelope building; it stops before Send.
            stopwatch.Stop();
            var elapsed = stopwatch.ElapsedMilliseconds;
            
            time = DateTime.Now;
            tim = time.ToString("yyyy-MM-dd HH:mm:ss");
            
            socket.Send(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(replyparsed)));
            Console.ForegroundColor = ConsoleColor.Green;
            // The printed size is the UTF-16 byte count of the JSON, which is about twice the
            // UTF-8 bytes actually sent for ASCII text.
            Console.WriteLine("\t" + "Time: " + tim + " Time elapsed [webClient(); ]: " + elapsed + "ms will send reply with Size "+ Encoding.Unicode.GetByteCount(JsonConvert.SerializeObject(replyparsed)));
            return;
        }
        
        if (messagetype == "GetProductionData")
        {
            var stopwatch = Stopwatch.StartNew();
            OutgoingEnvelope productionReply = new OutgoingEnvelope();
            productionReply.From = tocode;
            productionReply.To = fromcode;
            MessagePayload payload = new MessagePayload();
            payload.Type = messagetype;
            json = PostProductionData();
            payload.Data = json;
            productionReply.message = payload;
            
            stopwatch.Stop();
            var elapsed = stopwatch.ElapsedMilliseconds;
            
            time = DateTime.Now;
            tim = time.ToString("yyyy-MM-dd HH:mm:ss");
            
            socket.Send(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(productionReply)));
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("\t" + "Time: " + tim + " Time elapsed [GetProductionData]: " + elapsed + "ms will send reply with Size " + Encoding.Unicode.GetByteCount(JsonConvert.SerializeObject(productionReply)));
            
            // Logs the full API response text along with the request type.
            Log.Information("Datainsamling {Myprefix} {Host} {@Managerid} {Data} {Licens} ", "[MetrikService]", "GetProductionData", DeviceId, json, AppVersion);
            return;
        }
        
        if (messagetype == "GetProductsForTimespanList")
        {
            // The report fields come from the incoming message body and are null when absent from
            // the JSON.
            var reportname = message.message.reportname;
            var reportdate = message.message.reportdate;
            var startdate = message.message.startdate;
            var enddate = message.message.enddate;
            
            var stopwatch = Stopwatch.StartNew();
            
            replyparsed = new OutgoingEnvelope();
            replyparsed.From = tocode;
            replyparsed.To = fromcode;
            MessagePayload payload = new MessagePayload();
            payload.Type = messagetype;
            json = PostReport(reportname, reportdate, startdate, enddate);
            payload.Data = json;
            replyparsed.message = payload;
            stopwatch.Stop();
            var elapsed = stopwatch.ElapsedMilliseconds;
            time = DateTime.Now;
            tim = time.ToString("yyyy-MM-dd HH:mm:ss");
            socket.Send(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(replyparsed)));
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("\t" + "Time: " + tim + " Time elapsed [GetProductsForTimespanList]: " + elapsed + "ms will send reply with Size " + Encoding.Unicode.GetByteCount(JsonConvert.SerializeObject(replyparsed)));
            return;
        }
        
        // Fallback for any other message type: echoes the type back with an empty data string.
        replyparsed = new OutgoingEnvelope();
        replyparsed.From = tocode;
        replyparsed.To = fromcode;
        MessagePayload emptyPayload = new MessagePayload();
        emptyPayload.Type = messagetype;
        json = "";
        emptyPayload.Data = json;
        replyparsed.message = emptyPayload;
        socket.Send(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(replyparsed)));
    }
    
    private static void Client_OnOpen(object sender, EventArgs e)
    {
        var eventLog = new EventLog();
        eventLog.Source = "MetrikService";
        eventLog.WriteEntry("isopen");
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("connection opened");
        // Marks the connection up; the watchdog itself checks socket.IsAlive.
        IsConnected = true;
    }
    
    private static void Client_OnClose(object sender, CloseEventArgs e)
    {
        // Only logs the close; reconnecting is left to the watchdog timer.
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("connection closed");
    }
    
    private static void Client_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
    {
        
        var eventLog = new EventLog();
        eventLog.Source = "MetrikService";
        
        Console.WriteLine("websocket error " + e.Message);
        // The error is logged to console and Seq, but no event log entry is written.
        Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "WebSocket error!", DeviceId, e.Message, AppVersion);
    }
    
    /// <summary>
    /// POSTs {"reportname":"getprodmachines"} as JSON to getapi.php with the current bearer token.
    /// On a WebException it refreshes the token and returns null, so this request is not retried;
    /// only later requests use the new token.
    /// </summary>
    public static string PostProducts()
    {
        var client = new WebClient();
        client.Encoding = Encoding.UTF8;
        var data = new Dictionary<string, string> { { "reportname", "getprodmachines" } };
        client.Headers.Add("Authorization", "Bearer " + AccessToken);
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        
        try
        {
            return client.UploadString(ApiBaseUrl + "/getapi.php", JsonConvert.SerializeObject(data));
        }
        catch (WebException e)
        {
            Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "WebClient Error!", DeviceId, e.Message, AppVersion);
            FetchAccessToken();
            return null;
        }
    }
    
    /// <summary>
    /// Same flow as PostProducts, with reportname set to getProductionData.
    /// </summary>
    public static string PostProductionData()
    {
        var client = new WebClient();
        client.Encoding = Encoding.UTF8;
        var data = new Dictionary<string, string> { { "reportname", "getProductionData" } };
        client.Headers.Add("Authorization", "Bearer " + AccessToken);
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        
        try
        {
            return client.UploadString(ApiBaseUrl + "/getapi.php", JsonConvert.SerializeObject(data));
        }
        catch (WebException e)
        {
            Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "WebClient Error 2!", DeviceId, e.Message, AppVersion);
            FetchAccessToken();
            return null;
        }
    }
    
    public static string PostReport(string reportname, string reportdate, string startdate, string enddate)
    {
        try
        {
            var client = new WebClient();
            client.Encoding = Encoding.UTF8;
            
            var data = new Dictionary<string, string>
            {
            };
            // An empty reportdate puts all three dates in the range: R, "", S, E gives
            // "R(Daterange(;S;E))". Otherwise only reportdate is used: D gives "R(Daterange(D))".
            // A null reportdate takes the second branch, giving "R(Daterange())".
            if (reportdate == string.Empty)
            {
                data = new Dictionary<string, string> { { "reportname", reportname + "(Daterange(" + reportdate + ";" + startdate + ";" + enddate + "))" } };
            }
            else
            {
                data = new Dictionary<string, string> { { "reportname", reportname + "(Daterange(" + reportdate + "))" } };
            }
            
            client.Headers.Add("Authorization", "Bearer " + AccessToken);
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            
            try
            {
                return client.UploadString(ApiBaseUrl + "/getapi.php", JsonConvert.SerializeObject(data));
            }
            catch (WebException e)
            {
                Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "WebClient Error 3!", DeviceId, e.Message, AppVersion);
                FetchAccessToken();
                return null;
            }
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Form-posts the five fields to 0.0_querystatus.php and stores the jsontoken property as
    /// AccessToken. Only WebException is caught, so a response that is not JSON or lacks jsontoken
    /// throws to the caller.
    /// </summary>
    public static void FetchAccessToken()
    {
        try
        {
            Console.WriteLine("THIS IS a TEST LOG ENTRY: ");
            var url = ApiBaseUrl + "/0.0_querystatus.php";
            var data = new NameValueCollection();
            data.Add("licens", "hostname");
            data.Add("ip-address", ClientId);
            data.Add("hostname", ApiKey);
            data.Add("username", ClientName);
            data.Add("valuePairs", string.Empty);
            
            Console.WriteLine("licens: " + ClientId);
            Console.WriteLine("managerid: " + ClientName);
            
            var client = new WebClient();
            var responsebytes = client.UploadValues(url, data);
            // The response bytes are decoded as ASCII before parsing.
            AccessToken = JObject.Parse(Encoding.ASCII.GetString(responsebytes)).GetValue("jsontoken").ToString();
        }
        catch (WebException e)
        {
            Log.Error("Fel IT-service {Myprefix} {Host} {@Managerid} {Error} {Licens} ", "[MetrikService]", "Anslutning gjord", DeviceId, e.Message, AppVersion);
            Console.WriteLine("Kommunikationerror till hemsidetjänsten: " + e.Message);
        }
    }
    
    protected override void Dispose(bool disposing)
    {
        // Disposes the designer container only when it exists, then lets ServiceBase release its
        // own resources.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        
        base.Dispose(disposing);
    }
    
    /// <summary>
    /// ServiceBase.Run needs this name set before the service starts.
    /// </summary>
    private void InitializeComponent()
    {
        ServiceName = "MetrikService";
    }
    
    public sealed class ServiceConfig
    {
        private string connectionString;
        private string apiServer;
        private string product;
        private string license;
    }
    
    /// <summary>
    /// Body of an incoming message. type and data map to lowercase JSON keys, and the four report
    /// fields bind by property name, which Json.NET matches case-insensitively when reading.
    /// </summary>
    public sealed class ReportRequest
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        public string reportname { get; set; }
        public string reportdate { get; set; }
        public string startdate { get; set; }
        public string enddate { get; set; }
        [JsonProperty("data")]
        public string Data { get; set; }
    }
    
    /// <summary>
    /// Incoming envelope; the message key holds a ReportRequest.
    /// </summary>
    public sealed class ChatEnvelope
    {
        [JsonProperty("from")]
        public string From { get; set; }
        [JsonProperty("to")]
        public string To { get; set; }
        public ReportRequest message { get; set; }
    }
    
    /// <summary>
    /// Reply body serialized as {"type":...,"data":...}, where data is the raw API response string.
    /// </summary>
    public sealed class MessagePayload
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("data")]
        public string Data { get; set; }
    }
    
    /// <summary>
    /// Outgoing envelope, serialized as from, to and a message object in that order.
    /// </summary>
    public sealed class OutgoingEnvelope
    {
        [JsonProperty("from")]
        public string From { get; set; }
        [JsonProperty("to")]
        public string To { get; set; }
        
        public MessagePayload message { get; set; }
    }
}
