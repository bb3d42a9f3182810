using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LogWrapper;

namespace TelemetryWrapper
{
    /// <summary>
    /// Posts the product's telemetry events to the backend. Events wait in the queue file
    /// (&lt;telemetry root&gt;\events.xml) until the backend accepts them; every post counts as a send.
    /// The configuration comes from SOSDataContract.ConfigurationData.
    /// </summary>
    public sealed class TelemetryService
    {
        public const string KeyApp = "App";
        public const string KeyEventFile = "EventFile";
        public const string KeyLastPostedFile = "LastPostedFile";
        public const string KeyBackendUrl = "BackendUrl";

        private const int RetryIntervalMs = 2000;

        public static TelemetryService Instance { get; } = new TelemetryService();

        private readonly object sync = new object();
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private TelemetryBackend.AgentEnum agent;
        private IDictionary<string, string> config;
        private int sendTime;

        public void Init(TelemetryBackend.AgentEnum agent, IDictionary<string, string> config)
        {
            lock (sync)
            {
                this.agent = agent;
                this.config = config;
                stopped.Reset();
                Logger.Info(string.Format("TelemetryService init: agent {0}, events {1}", agent, config[KeyEventFile]));
            }
        }

        /// <summary>
        /// Queues an event and tries to send the queue before returning. What could not be sent
        /// stays queued.
        /// </summary>
        public void PostEvent(XElement ev)
        {
            lock (sync)
            {
                Enqueue(ev);
                SendQueued();
            }
        }

        /// <summary>
        /// Sends the queue in the background, retrying until it is empty or Stop() is called.
        /// </summary>
        public void StartSending()
        {
            Thread sender = new Thread(() =>
            {
                while (!SendQueued() && !stopped.WaitOne(RetryIntervalMs)) { }
            });
            sender.IsBackground = true;
            sender.Start();
        }

        /// <summary>
        /// Blocks until Stop() is called or, when untilQueueEmpty is set, nothing is queued.
        /// </summary>
        public void WaitToStop(bool untilQueueEmpty)
        {
            while (!(untilQueueEmpty && QueuedCount() == 0) && !stopped.WaitOne(500)) { }
        }

        public int GetSendTime()
        {
            return sendTime;
        }

        public void Stop()
        {
            stopped.Set();
            Logger.Info(string.Format("TelemetryService stopped after {0} sends", sendTime));
        }

        public int QueuedCount()
        {
            lock (sync)
            {
                return config == null ? 0 : LoadQueue().Elements().Count();
            }
        }

        private void Enqueue(XElement ev)
        {
            ev.SetAttributeValue("App", config[KeyApp]);
            ev.SetAttributeValue("Agent", agent);
            XElement queue = LoadQueue();
            queue.Add(ev);
            Directory.CreateDirectory(Path.GetDirectoryName(config[KeyEventFile]));
            queue.Save(config[KeyEventFile]);
        }

        /// <summary>
        /// One pass over the queue in order. Each accepted event leaves the queue and becomes the
        /// last posted one; the first failure ends the pass. Returns true when the queue is empty.
        /// </summary>
        private bool SendQueued()
        {
            lock (sync)
            {
                XElement queue = LoadQueue();
                foreach (XElement ev in queue.Elements().ToList())
                {
                    if (stopped.WaitOne(0) || !Send(ev))
                    {
                        return false;
                    }
                    ev.Remove();
                    queue.Save(config[KeyEventFile]);
                    Directory.CreateDirectory(Path.GetDirectoryName(config[KeyLastPostedFile]));
                    new XElement(ev).Save(config[KeyLastPostedFile]);
                }
                return true;
            }
        }

        private bool Send(XElement ev)
        {
            Interlocked.Increment(ref sendTime);
            string url;
            if (!config.TryGetValue(KeyBackendUrl, out url) || string.IsNullOrEmpty(url))
            {
                Logger.Error("TelemetryService: the telemetry backend URL is not set");
                return false;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/xml";
                    client.UploadData(url, "POST", Encoding.UTF8.GetBytes(ev.ToString()));
                }
                Logger.Info(string.Format("TelemetryService posted {0} to {1}", ev.Attribute("Type")?.Value, url));
                return true;
            }
            catch (WebException ex)
            {
                Logger.Error(string.Format("TelemetryService failed to post to {0}: {1}", url, ex.Message));
                return false;
            }
        }

        private XElement LoadQueue()
        {
            string file = config[KeyEventFile];
            return File.Exists(file) ? XElement.Load(file) : new XElement("Events");
        }
    }
}
