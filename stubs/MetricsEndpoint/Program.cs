// Stand-in for the metrics collection server, which can't be had here. It listens on 127.0.0.1 at
// the port given as its argument, prints the Content-Type and body of each POST and answers 200.
using System;
using System.IO;
using System.Net;

namespace MetricsEndpoint
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Console.WriteLine($"{context.Request.HttpMethod} Content-Type: {context.Request.ContentType}");
                    Console.WriteLine(reader.ReadToEnd());
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
