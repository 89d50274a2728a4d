/*
 * Serves the tests' HTTP POSTs on a background task. The constructor picks a free loopback port,
 * starts the listener and runs Serve. Serve stores each request's Content-Type and body in Posts
 * and replies with the next queued status, or 200. Tests queue statuses before the post they
 * should affect, and Dispose closes the listener, which ends Serve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Box.Metrics.Wrappers.CSharp.Tests
{
    /// <summary>
    /// A metrics endpoint on 127.0.0.1 at a free port. It keeps the Content-Type and body of each
    /// POST and answers with the next queued status, else 200.
    /// </summary>
    internal sealed class TestEndpoint : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public List<(string ContentType, string Body)> Posts { get; } = new List<(string, string)>();

        public ConcurrentQueue<int> Statuses { get; } = new ConcurrentQueue<int>();

        public string Url { get; }

        public TestEndpoint()
        {
            // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, and returning here ends
                    // the background loop.
                    return;
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // Serve runs on a pool thread while the tests read Posts, so each add is done
                    // under a lock.
                    lock (Posts)
                    {
                        Posts.Add((context.Request.ContentType, reader.ReadToEnd()));
                    }
                }
                // Each request takes at most one queued status; with one 500 queued, the first
                // post gets 500 and the next gets 200.
                context.Response.StatusCode = Statuses.TryDequeue(out int status) ? status : 200;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
