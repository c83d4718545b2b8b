// Starts the stand-ins for the servers that the service needs and that can't be had here:
// the maker's web API (WebApi.cs) and SQL Server (SqlServer.cs), and, in this file, the licence
// server, which answers every code and product with an empty schedule and so never gives a key,
// and Seq, which prints the message and properties of each event that Serilog posts to it.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main()
        {
            Start();
            Console.WriteLine("Stand-ins running: web API and licence server on http://localhost:5080, Seq on http://localhost:5341, SQL Server on localhost:1433");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:5080/");
            listener.Prefixes.Add("http://localhost:5341/");
            listener.Start();
            new Thread(() => { while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(context)); } }) { IsBackground = true }.Start();
            SqlServer.Start(1433);
        }

        private static void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var status = 200;
            string reply = "{}";
            try
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                if (path.EndsWith("/0.0_querystatus.php")) reply = WebApi.Token();
                else if (path.EndsWith("/getapi.php")) status = WebApi.Report(context.Request.Headers["Authorization"], body, out reply);
                else if (path.EndsWith("/licens.php")) reply = "{\"schedule\":[]}";
                else if (path.EndsWith("/api/events/raw"))
                {
                    foreach (var line in body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var e = JObject.Parse(line);
                        Console.WriteLine("Seq: " + e["@mt"] + " " + new JObject(e.Properties().Where(p => !p.Name.StartsWith("@"))).ToString(Formatting.None));
                    }
                    status = 201;
                }
                else status = 404;
            }
            catch (Exception e)
            {
                status = 400;
                reply = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
