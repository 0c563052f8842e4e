/*
 * A loopback HTTP server for tests that records every request and answers each one through a
 * caller-supplied function. The constructor reserves a free port, starts the listener and runs a
 * background loop: it reads each request body, queues it, asks the answer function for a status
 * and body, then writes the reply. UseLocalAnalytics creates one shared instance and points
 * PostClient's WMAPI field at it. GunzipPart decodes a recorded multipart upload. Dispose closes
 * the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DLLErrorSetup.Models;
using Xunit;

// 测试共用 SetupInfo、SemDic 与 AppData 下的文件，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DLLErrorSetup.Tests
{
    /// <summary>
    /// 测试用本机 HTTP 服务：在 127.0.0.1 的空闲端口上按 answer 应答，并记下收到的请求
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        internal sealed class Received
        {
            public string RawUrl;
            public string ContentType;
            public byte[] Body;
        }

        private static LocalServer analyticsSink;
        private readonly HttpListener listener = new HttpListener();

        public ConcurrentQueue<Received> Requests { get; } = new ConcurrentQueue<Received>();
        public string Url { get; }

        /// <param name="answer">按收到的请求及其序号（从 0 起）给出状态码与内容；状态码 -1：声明全长，只发一半后断开</param>
        public LocalServer(Func<Received, int, Tuple<int, byte[]>> answer)
        {
            // Binding port 0 lets the OS choose a free port. The probe is stopped straight away so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch
                    {
                        // Once Dispose closes the listener, GetContextAsync throws, and returning
                        // here ends the loop.
                        return;
                    }
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    var received = new Received { RawUrl = context.Request.RawUrl, ContentType = context.Request.ContentType, Body = body.ToArray() };
                    Requests.Enqueue(received);
                    // Requests are handled one at a time, so the index is the count minus one. The
                    // first request gets 0.
                    Tuple<int, byte[]> reply = answer(received, Requests.Count - 1);
                    // A negative status is sent as 200. For example, -1 becomes 200, while 404
                    // stays 404.
                    context.Response.StatusCode = Math.Max(reply.Item1, 200);
                    context.Response.ContentLength64 = reply.Item2.Length;
                    if (reply.Item1 < 0)
                    {
                        // The full length was already declared, so a 10-byte reply sends only 5
                        // bytes. Abort then drops the connection, and the client sees a truncated
                        // body.
                        context.Response.OutputStream.Write(reply.Item2, 0, reply.Item2.Length / 2);
                        context.Response.OutputStream.Flush();
                        context.Response.Abort();
                        continue;
                    }
                    context.Response.OutputStream.Write(reply.Item2, 0, reply.Item2.Length);
                    context.Response.Close();
                }
            });
        }

        public static Tuple<int, byte[]> Reply(int status, string text)
        {
            return Tuple.Create(status, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// 统计事件改发到本机，测试不连外网；返回接收事件的服务
        /// </summary>
        public static LocalServer UseLocalAnalytics()
        {
            if (analyticsSink == null)
            {
                analyticsSink = new LocalServer((request, index) => Reply(200, "ok"));
                // The field is overwritten only when the shared sink is first created. The sink is
                // never disposed, so it serves the whole test run.
                typeof(PostClient).GetField("WMAPI", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, analyticsSink.Url);
            }
            return analyticsSink;
        }

        /// <summary>
        /// 取出 multipart/form-data 中名为 name 的部分并解压 GZip
        /// </summary>
        public static string GunzipPart(Received request, string name)
        {
            string boundary = request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            // Latin-1 maps each byte 0–255 to one char and back, so the binary gzip bytes survive
            // the string split.
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            foreach (string part in latin1.GetString(request.Body).Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // The first part whose headers contain "name=" followed by the name is the one
                // decoded.
                if (headerEnd < 0 || !part.Substring(0, headerEnd).Contains("name=" + name))
                {
                    continue;
                }
                // Skip the 4-char blank line and drop the trailing CRLF before the next boundary.
                // For example, with a part length of 50 and headerEnd of 20, the data runs from
                // index 24 for 24 chars.
                byte[] zipped = latin1.GetBytes(part.Substring(headerEnd + 4, part.Length - headerEnd - 6));
                using (var reader = new StreamReader(new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            // Returns null when no part matches.
            return null;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
