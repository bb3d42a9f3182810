// Stand-in for the product's telemetry backend (not available here): a small HTTP server on
// 127.0.0.1 that takes every POSTed event, answers 200 (or the Status a test sets, to make posts
// fail) and keeps what it received, one file per event (received-<n>.xml) plus one line per event
// in received.log.
// Start: TelemetryBackendStub.exe [port=8790] [folder=received]
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TelemetryBackendStub
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private int count;

        public Server(int port, string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(this.folder);
            Url = string.Format("http://127.0.0.1:{0}/events/", port);
            listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        public int Count => count;

        public int Status { get; set; } = 200;

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                if (ctx.Request.HttpMethod != "POST")
                {
                    ctx.Response.StatusCode = 405;
                    ctx.Response.Close();
                    continue;
                }
                string body;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                    body = reader.ReadToEnd();
                int n = Interlocked.Increment(ref count);
                File.WriteAllText(Path.Combine(folder, string.Format("received-{0}.xml", n)), body);
                File.AppendAllText(Path.Combine(folder, "received.log"), DateTime.Now.ToString("s") + " " + body.Replace(Environment.NewLine, " ") + Environment.NewLine);
                Console.WriteLine("received " + body);
                ctx.Response.StatusCode = Status;
                ctx.Response.Close();
            }
        }

        static void Main(string[] args)
        {
            Server server = new Server(args.Length > 0 ? int.Parse(args[0]) : 8790, args.Length > 1 ? args[1] : "received");
            server.Start();
            Console.WriteLine("Telemetry backend stand-in listening on " + server.Url + ", keeping events in " + server.folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
