// Stand-in for the native server that loads ASPNetHost, which can't be had here: it starts one
// application and hands each connection on 127.0.0.1 to Execute.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BRADETO.Titan.Hosting;
using BRADETO.Titan.Interop;

namespace TitanServer
{
    /// <summary>
    /// TitanServer.exe PORT VIRTUAL-PATH SITE-FOLDER; reads "stop" and "cleanup" from standard input.
    /// </summary>
    public class Program : IServer
    {
        #region Private & Protected Fields

        private const string AppId = "titan";

        #endregion

        #region Public Methods and Properties

        public void LogException(string message)
        {
            Console.Error.WriteLine(message);
        }

        public static int Main(string[] args)
        {
            string site = Path.GetFullPath(args[2]);
            // ASP.NET loads ASPNetHost, and the connection's type, from the site's bin folder.
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (Type type in new Type[] { typeof(ASPNetHost), typeof(ConnectionContext) })
            {
                File.Copy(type.Assembly.Location, Path.Combine(site, "bin", Path.GetFileName(type.Assembly.Location)), true);
            }

            IASPNetHost host = new ASPNetHost();
            bool started = host.Start(AppId, args[1], site, null);
            Console.WriteLine(started ? "Started " + args[1] + " from " + site : "Not started");
            if (!started)
            {
                return 1;
            }

            new Thread(() => ReadCommands(host)) { IsBackground = true }.Start();
            Program server = new Program();
            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            while (true)
            {
                host.Execute(new ConnectionContext(listener.AcceptSocket(), server));
            }
        }

        #endregion

        #region Private Methods

        private static void ReadCommands(IASPNetHost host)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "stop")
                {
                    host.Stop(AppId, null);
                }
                else if (line == "cleanup")
                {
                    host.Cleanup(null);
                }
            }
        }

        #endregion
    }
}
