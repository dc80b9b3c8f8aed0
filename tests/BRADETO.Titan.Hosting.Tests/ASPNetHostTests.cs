/*
 * Runs ASPNetHost end to end: each test starts an application on a temporary site, writes a raw
 * HTTP request on a loopback connection, hands the accepted socket to Execute and checks the bytes
 * that come back. The site is built once, with the host's assemblies in bin and a page that echoes
 * the q query value, the method and the posted f field as [q|method|f]. Hosted reaches the object
 * inside the application's domain through ApplicationManager. Several tests reuse an app id, so
 * they rely on Start accepting an id that is already running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Hosting;
using BRADETO.Titan.Interop;
using Xunit;

namespace BRADETO.Titan.Hosting.Tests
{
    /// <summary>
    /// Drives ASPNetHost as the native server does, over loopback connections. The tests share
    /// ApplicationManager and the host's static fields, so they stay in this one class.
    /// </summary>
    public class ASPNetHostTests
    {
        #region Site and connections

        /// <summary>
        /// Built on first use of the class and shared by every test; the folder name is unique per
        /// run.
        /// </summary>
        private static readonly string Site = MakeSite();

        private static string MakeSite()
        {
            string site = Path.Combine(Path.GetTempPath(), "titan-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (Type type in new Type[] { typeof(ASPNetHost), typeof(ConnectionContext) })
            {
                // Copied without overwrite, which the new folder allows.
                File.Copy(type.Assembly.Location, Path.Combine(site, "bin", Path.GetFileName(type.Assembly.Location)));
            }

            // Renders e.g. [v|GET|] for ?q=v, or [|POST|text] for a posted f.
            File.WriteAllText(Path.Combine(site, "page.aspx"), "<%@ Page Language=\"C#\" %>[<%= Request.QueryString[\"q\"] %>|<%= Request.HttpMethod %>|<%= Request.Form[\"f\"] %>]");
            File.WriteAllText(Path.Combine(site, "default.htm"), "home page");
            return site;
        }

        private static ASPNetHost Started(string appId, string virtualPath = "/app/")
        {
            ASPNetHost host = new ASPNetHost();
            // The physical path has a trailing backslash, which StartCreatesTheHostedObjectOnce
            // checks is kept as given.
            Assert.True(host.Start(appId, virtualPath, Site + "\\", null));
            return host;
        }

        /// <summary>
        /// Sends the request on a new connection and hands that connection to Execute.
        /// </summary>
        private static TcpClient Connect(ASPNetHost host, string request, IServer server)
        {
            // Port 0 picks a free port; the listener stops after one accept, leaving the two
            // connected sockets.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            Socket accepted = listener.AcceptSocket();
            listener.Stop();
            byte[] data = Encoding.ASCII.GetBytes(request);
            // Written before Execute, so the request bytes are already waiting when the worker
            // reads.
            client.GetStream().Write(data, 0, data.Length);
            host.Execute(new ConnectionContext(accepted, server));
            // A response that never ends fails the read after 60 seconds instead of hanging the
            // test.
            client.ReceiveTimeout = 60000;
            return client;
        }

        private static string Send(ASPNetHost host, string request)
        {
            using (TcpClient client = Connect(host, request, null))
            {
                // ReadToEnd returns because the worker closes the connection after answering.
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        private static ASPNetHost Hosted(string appId)
        {
            // Returns the ASPNetHost of the application with this id from ApplicationManager, the
            // instance living in that application's domain.
            return (ASPNetHost)ApplicationManager.GetApplicationManager().GetObject(appId, typeof(ASPNetHost));
        }

        /// <summary>
        /// Mono unloads a shut-down application's domain in the background.
        /// </summary>
        private static void WaitUntilUnloaded(ASPNetHost hosted)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // Initialized is read across the domain boundary; once the domain is gone the call
                // throws AppDomainUnloadedException, which is caught below and counts as unloaded.
                while (hosted.Initialized)
                {
                    // Checked every 100 ms, and the test fails after 60 seconds.
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "the application's domain was not unloaded");
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (AppDomainUnloadedException)
            {
            }
        }

        private class RecordingServer : IServer
        {
            /// <summary>
            /// Messages are concatenated so a test can search for an exception name.
            /// </summary>
            public string Logged = String.Empty;

            public void LogException(string message) { Logged += message; }
        }

        #endregion

        #region Start, Stop, Cleanup, Execute

        [Fact]
        public void StartCreatesTheHostedObjectOnce()
        {
            ASPNetHost host = Started("start");
            ASPNetHost hosted = Hosted("start");
            // VirtualPath drops the trailing slash, while NormalizedVirtualPath keeps one.
            Assert.Equal("/app", hosted.VirtualPath);
            Assert.Equal("/app/", hosted.NormalizedVirtualPath);
            Assert.Equal(Site + "\\", hosted.PhysicalPath);

            // A second Start with a running id returns true and creates no second hosted object.
            Assert.True(host.Start("start", "/app/", Site + "\\", null));
            Assert.Same(hosted, Hosted("start"));
        }

        [Fact]
        public void ServesAfterCleanupAndRestartsAfterStop()
        {
            ASPNetHost host = Started("stop");
            ASPNetHost hosted = Hosted("stop");
            host.Cleanup(null);
            Assert.Contains("[v|GET|]", Send(host, "GET /app/page.aspx?q=v HTTP/1.1\r\n\r\n"));

            // After Stop the domain unloads, so the next Execute must start the application again.
            host.Stop("stop", null);
            WaitUntilUnloaded(hosted);
            Assert.Contains("[w|GET|]", Send(host, "GET /app/page.aspx?q=w HTTP/1.1\r\n\r\n"));
        }

        [Fact]
        public void ExecuteReportsAFailureToTheConnectionsServerAndRestarts()
        {
            ASPNetHost host = Started("recycled");
            ASPNetHost hosted = Hosted("recycled");
            // The application is shut down without the host's knowledge, so the host still holds
            // the unloaded object.
            ApplicationManager.GetApplicationManager().ShutdownApplication("recycled");
            WaitUntilUnloaded(hosted);

            RecordingServer server = new RecordingServer();
            // This first request fails with AppDomainUnloadedException, reported through the
            // connection's server; the client closes without reading.
            Connect(host, "GET /app/page.aspx HTTP/1.1\r\n\r\n", server).Close();
            Assert.Contains("AppDomainUnloadedException", server.Logged);
            // The next request is served, so the failure made the host start the application
            // again.
            Assert.Contains("[z|GET|]", Send(host, "GET /app/page.aspx?q=z HTTP/1.1\r\n\r\n"));
        }

        #endregion

        #region Requests and path rules

        /// <summary>
        /// The cases are: the query value is echoed, /more after page.aspx becomes path info while
        /// the page still runs, /app/ is served from default.htm, the bare /app is redirected, a
        /// path outside /app/ gives 404, and a one-word request line gives 400.
        /// </summary>
        [Theory]
        [InlineData("GET /app/page.aspx?q=one HTTP/1.1\r\nHost: localhost\r\n\r\n", "HTTP/1.1 200 ", "[one|GET|]")]
        [InlineData("GET /app/page.aspx/more HTTP/1.1\r\n\r\n", "HTTP/1.1 200 ", "[|GET|]")]
        [InlineData("GET /app/ HTTP/1.1\r\n\r\n", "HTTP/1.1 200 ", "home page")]
        [InlineData("GET /app HTTP/1.1\r\n\r\n", "HTTP/1.1 302 ", "Location: /app/\r\n")]
        [InlineData("GET /other/page.aspx HTTP/1.1\r\n\r\n", "HTTP/1.1 404 ", "")]
        [InlineData("GET\r\n\r\n", "HTTP/1.1 400 ", "")]
        public void ExecuteAnswersEachKindOfRequest(string request, string statusLine, string content)
        {
            string response = Send(Started("requests"), request);
            Assert.StartsWith(statusLine, response);
            Assert.Contains(content, response);
        }

        [Fact]
        public void ExecuteReadsAPostedFormPastTheFirstRead()
        {
            string field = new string('x', 40000);
            // The body is f=, then 40000 x, then +y, which is 40004 bytes and more than
            // MaxHeadLength, so it needs more than one read; the + decodes to a space.
            string request = "POST /app/page.aspx HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + (field.Length + 4) + "\r\n\r\nf=" + field + "+y";
            Assert.Contains("[|POST|" + field + " y]", Send(Started("requests"), request));
        }

        [Fact]
        public void ExecuteServesClientScriptFilesItself()
        {
            // A root application, so the client-script path falls inside it.
            ASPNetHost host = Started("root", "/");
            ASPNetHost hosted = Hosted("root");
            File.WriteAllText(hosted.PhysicalClientScriptPath + "titan.js", "client script");

            string response = Send(host, "GET " + hosted.NormalizedClientScriptPath + "titan.js HTTP/1.1\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 ", response);
            Assert.EndsWith("\r\n\r\nclient script", response);
            // The host answers this itself, and the ASP.NET version header appears only on
            // responses that pass through HttpRuntime.
            Assert.DoesNotContain("X-AspNet-Version", response);
            Assert.StartsWith("HTTP/1.1 404 ", Send(host, "GET " + hosted.NormalizedClientScriptPath + "none.js HTTP/1.1\r\n\r\n"));
        }

        [Fact]
        public void PathRulesOfTheHostedObject()
        {
            Started("rules");
            ASPNetHost app = Hosted("rules");
            // Matching ignores case and compares whole segments, so /apple is outside /app/, and
            // null is not in the app.
            Assert.True(app.IsVirtualPathInApp("/APP/Page.aspx"));
            Assert.False(app.IsVirtualPathInApp("/apple"));
            Assert.False(app.IsVirtualPathInApp(null));
            // Both /APP/ and /app name the app path, but a path below it does not.
            Assert.True(app.IsVirtualPathAppPath("/APP/"));
            Assert.True(app.IsVirtualPathAppPath("/app"));
            Assert.False(app.IsVirtualPathAppPath("/app/x"));

            Started("root", "/");
            // For the root application every path is inside.
            Assert.True(Hosted("root").IsVirtualPathInApp("/any/where"));
        }

        #endregion
    }
}
