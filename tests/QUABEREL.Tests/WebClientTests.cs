using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace QUABEREL.Tests
{
    public class WebClientTests
    {
        /// <summary>A one-page HTTP server: sets a cookie, answers gzip with the cookie it got, or waits.</summary>
        private static string Serve(Action<Uri> client)
        {
            var listener = new HttpListener();
            // The port is picked at random between 20000 and 39999.
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string received = "";
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Records each request's Cookie header followed by ";", which is empty
                        // when no cookie was sent.
                        received += context.Request.Headers["Cookie"] + ";";
                        if (context.Request.Url.AbsolutePath == "/slow")
                            Thread.Sleep(1500);
                        context.Response.AppendHeader("Set-Cookie", "session=S1; path=/");
                        context.Response.AppendHeader("Content-Encoding", "gzip");
                        using (var gzip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress))
                            gzip.Write(Encoding.UTF8.GetBytes("hello"), 0, 5);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            });
            server.Start();
            try
            {
                client(new Uri("http://127.0.0.1:" + port + "/"));
            }
            finally
            {
                // Closed in finally so the server thread stops even when an assertion fails.
                listener.Close();
            }
            return received;
        }

        [Fact]
        public void CookieAwareWebClientKeepsCookiesDecompressesAndTimesOut()
        {
            string received = Serve(uri =>
            {
                using (var client = new CookieAwareWebClient())
                {
                    Assert.Equal("hello", client.DownloadString(uri));
                    // The second request sends back the cookie that the first one set.
                    Assert.Equal("hello", client.DownloadString(uri));
                    client.Timeout = 300;
                    Assert.Throws<WebException>(() => client.DownloadString(new Uri(uri, "slow")));
                }
                // A new container holds no cookie, so this request sends none.
                using (var client = new CookieAwareWebClient(new CookieContainer()))
                    Assert.Equal("hello", client.DownloadString(uri));
            });
            // The first request carries no cookie and the second carries session=S1.
            Assert.StartsWith(";session=S1;", received);
        }

        [Fact]
        public void WebDownloadTimesOut()
        {
            Serve(uri =>
            {
                // A 300 ms timeout against the server's 1500 ms wait.
                using (var client = new WebDownload(300))
                    Assert.Throws<WebException>(() => client.DownloadData(new Uri(uri, "slow")));
            });
        }
    }
}
