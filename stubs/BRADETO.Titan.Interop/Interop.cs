// Stand-in for the native server's COM type library (BRADETO.Titan.Interop), which can't be had
// here: only the members that the host calls, over a plain socket.
using System;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace BRADETO.Titan.Interop
{
    /// <summary>
    /// The native server, as the host sees it.
    /// </summary>
    public interface IServer
    {
        void LogException(string message);
    }

    /// <summary>
    /// One client connection.
    /// </summary>
    public interface IConnectionContext
    {
        /// <summary>The IServer that accepted the connection.</summary>
        object Server { get; }

        /// <summary>What has arrived, at most maxBytes; empty when nothing more comes.</summary>
        byte[] ReadRequestBytes(int maxBytes);

        void WriteHeaders(int statusCode, string extraHeaders);

        void WriteBody(byte[] data, int offset, int length);

        void Close();
    }

    /// <summary>
    /// A connection over an accepted socket; handed into the application's AppDomain.
    /// </summary>
    public class ConnectionContext : MarshalByRefObject, IConnectionContext
    {
        #region Private & Protected Fields

        private const int WaitMicroseconds = 1000000;
        private readonly Socket _socket;
        private readonly object _server;

        #endregion

        #region Public Methods and Properties

        public ConnectionContext(Socket socket, object server)
        {
            _socket = socket;
            _server = server;
        }

        public object Server
        {
            get { return _server; }
        }

        public byte[] ReadRequestBytes(int maxBytes)
        {
            byte[] buffer = new byte[maxBytes];
            int count = _socket.Poll(WaitMicroseconds, SelectMode.SelectRead) ? _socket.Receive(buffer, 0, maxBytes, SocketFlags.None) : 0;
            Array.Resize(ref buffer, count);
            return buffer;
        }

        public void WriteHeaders(int statusCode, string extraHeaders)
        {
            string head = "HTTP/1.1 " + statusCode + " " + HttpWorkerRequest.GetStatusDescription(statusCode) + "\r\nConnection: close\r\n" + extraHeaders + "\r\n";
            _socket.Send(Encoding.UTF8.GetBytes(head));
        }

        public void WriteBody(byte[] data, int offset, int length)
        {
            _socket.Send(data, offset, length, SocketFlags.None);
        }

        public void Close()
        {
            _socket.Close();
        }

        #endregion
    }
}
