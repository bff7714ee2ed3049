/*
 * Stand-in for the registration web server: a small HTTP server on localhost at the port given on
 * its command line. GET .../getregistration.aspx?dv=ID answers three CRLF-separated lines:
 * registration key, device ID and VPN password. An empty or unknown ID gets a new device ID; a
 * known one keeps its own. Every answer carries the X-Sellelin-Server header, which the transport
 * manager checks on GET /.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace RegistrationServer
{
    static class Program
    {
        static readonly Dictionary<string, string[]> devices = new Dictionary<string, string[]>();
        static readonly Random random = new Random();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("registration server on port {0}", port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = "registration server";
                if (context.Request.Url.AbsolutePath.EndsWith("getregistration.aspx", StringComparison.OrdinalIgnoreCase))
                {
                    string[] registration = Register(context.Request.QueryString["dv"]);
                    body = string.Join("\r\n", registration) + "\r\n";
                    Console.WriteLine("registered device {0}", registration[1]);
                }
                byte[] bytes = Encoding.ASCII.GetBytes(body);
                context.Response.Headers.Add("X-Sellelin-Server", "stand-in");
                context.Response.ContentType = "text/plain";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>Returns registration key, device ID and VPN password for the asking device.</summary>
        static string[] Register(string deviceId)
        {
            lock (devices)
            {
                string[] registration;
                if (string.IsNullOrEmpty(deviceId) || !devices.TryGetValue(deviceId, out registration))
                {
                    string newId = "D" + random.Next(100000, 999999);
                    while (devices.ContainsKey(newId)) newId = "D" + random.Next(100000, 999999);
                    registration = new[] { "R" + random.Next(100000, 999999), newId, "P" + random.Next(100000, 999999) };
                    devices[newId] = registration;
                }
                return registration;
            }
        }
    }
}
