/*
 * Tests RSSocketServer and RSSocket over loopback. Covered are the TCP connect, exchange and close
 * path, a client reset, accepting that goes on after handler exceptions, CloseSocket against
 * OnClose, Stop, a UDP reply, and polling with WaitForData. Callbacks arrive on other threads, so
 * tests set events in them and wait at most Wait ms. Each test instance gets its own server and a
 * port from FreePort, and Dispose stops the server.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelnoRel.Sockets;
using Xunit;

namespace BelnoRel.Tests
{
    public class SocketTests : IDisposable
    {
        private const int Wait = 5000;
        private readonly RSSocketServer m_server = new RSSocketServer();
        private readonly int m_port = FreePort();

        /// <summary>
        /// Binding to port 0 lets the system choose a port, which is read and released at once.
        /// Right after the call nothing listens there, and DlmsTests relies on that for a refused
        /// connection.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Text(SocketAsyncEventArgs e)
        {
            // Only the bytes transferred, starting at the buffer's offset, are turned into text.
            return Encoding.ASCII.GetString(e.Buffer, e.Offset, e.BytesTransferred);
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        [Fact]
        public void TcpClientConnectsExchangesAndCloses()
        {
            RSUserToken token = null;
            string serverGot = null, clientGot = null;
            AutoResetEvent accepted = new AutoResetEvent(false), received = new AutoResetEvent(false), closed = new AutoResetEvent(false);
            m_server.OnAccept += (s, t, e) => { token = t; accepted.Set(); };
            m_server.OnReceive += (s, t, e) => { serverGot = Text(e); received.Set(); };
            m_server.OnClose += (s, t, e) => closed.Set();
            m_server.Start("127.0.0.1", m_port);

            RSSocket client = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            SocketError connect = SocketError.SocketError;
            AutoResetEvent connected = new AutoResetEvent(false), clientReceived = new AutoResetEvent(false);
            client.OnConnect += (s, e) => { connect = e.SocketError; connected.Set(); };
            client.OnReceive += (s, e) => { clientGot = Text(e); clientReceived.Set(); };
            client.PostConnect("127.0.0.1", m_port);

            // Both sides must report the connection: the client's connect callback and the
            // server's accept.
            Assert.True(connected.WaitOne(Wait) && accepted.WaitOne(Wait));
            Assert.Equal(SocketError.Success, connect);
            // The server keeps one token per open connection.
            Assert.Equal(1, m_server.TokenCount);

            Assert.True(client.PostSend("hello"));
            Assert.True(received.WaitOne(Wait));
            Assert.Equal("hello", serverGot);

            Assert.True(m_server.PostSend(token, "world"));
            Assert.True(clientReceived.WaitOne(Wait));
            Assert.Equal("world", clientGot);

            client.Close();
            // A normal client close raises the server's OnClose, and the token count falls back to
            // 0.
            Assert.True(closed.WaitOne(Wait));
            Assert.Equal(0, m_server.TokenCount);

            // A client that resets: the server closes its token all the same.
            Socket reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            reset.Connect(IPAddress.Loopback, m_port);
            Assert.True(accepted.WaitOne(Wait));
            // Linger on with a zero timeout makes Close send a reset instead of a normal shutdown.
            reset.LingerState = new LingerOption(true, 0);
            reset.Close();
            Assert.True(closed.WaitOne(Wait));
            // token now holds the reset client's token, which the second accept stored.
            Assert.True(token.Closed);
        }

        [Fact]
        public void AcceptGoesOnAfterTheHandlerThrows()
        {
            int accepts = 0;
            string error = null;
            AutoResetEvent fifth = new AutoResetEvent(false);
            m_server.OnAccept += (s, t, e) =>
            {
                // The first four accepts throw. Only the fifth sets the event, proving the server
                // kept accepting.
                if (Interlocked.Increment(ref accepts) <= 4)
                    throw new InvalidOperationException("handler");
                fifth.Set();
            };
            m_server.OnException += (s, msg) => error = msg;
            m_server.Start("127.0.0.1", m_port);

            Socket[] clients = new Socket[5];
            for (int i = 0; i < clients.Length; i++)
            {
                clients[i] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                clients[i].Connect(IPAddress.Loopback, m_port);
            }
            Assert.True(fifth.WaitOne(Wait));
            // The handler's exception reaches OnException with the accept routine's name put in
            // front.
            Assert.StartsWith("processAccept: handler", error);
            foreach (Socket c in clients)
                c.Close();
        }

        [Fact]
        public void CloseSocketSkipsOnCloseAndStopEndsTheServer()
        {
            RSUserToken token = null;
            bool onClose = false;
            AutoResetEvent accepted = new AutoResetEvent(false), disconnected = new AutoResetEvent(false);
            m_server.OnAccept += (s, t, e) => { token = t; accepted.Set(); };
            m_server.OnClose += (s, t, e) => onClose = true;
            m_server.Start(new IPEndPoint(IPAddress.Loopback, m_port));
            // Starting a server that is already active throws.
            Assert.Throws<Exception>(() => m_server.Start(new IPEndPoint(IPAddress.Loopback, m_port)));

            RSSocket client = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.OnDisconnect += (s, e) => disconnected.Set();
            client.PostConnect(new IPEndPoint(IPAddress.Loopback, m_port));
            Assert.True(accepted.WaitOne(Wait));

            // Closing from the server side disconnects the client and removes the token, but it
            // does not raise OnClose. A later PostSend on that token returns false.
            m_server.CloseSocket(token);
            Assert.True(disconnected.WaitOne(Wait));
            Assert.Equal(0, m_server.TokenCount);
            Assert.False(onClose);
            Assert.False(m_server.PostSend(token, "late"));

            m_server.Stop();
            Assert.False(m_server.Active);
        }

        [Fact]
        public void UdpServerAnswersTheSender()
        {
            IPEndPoint sender = null;
            string serverGot = null, clientGot = null;
            AutoResetEvent received = new AutoResetEvent(false), clientReceived = new AutoResetEvent(false);
            m_server.OnReceiveFrom += (s, t, e) =>
            {
                // Copies the sender's address and port into an endpoint the test keeps after the
                // handler returns.
                sender = new IPEndPoint(((IPEndPoint)e.RemoteEndPoint).Address, ((IPEndPoint)e.RemoteEndPoint).Port);
                serverGot = Text(e);
                received.Set();
            };
            m_server.Start("127.0.0.1", m_port, ProtocolType.Udp);

            RSSocket client = new RSSocket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            client.OnReceiveFrom += (s, e) => { clientGot = Text(e); clientReceived.Set(); };
            Assert.True(client.PostSendTo("ping", new IPEndPoint(IPAddress.Loopback, m_port)));
            Assert.True(received.WaitOne(Wait));
            Assert.Equal("ping", serverGot);

            Assert.True(m_server.PostSendTo("pong", sender));
            Assert.True(clientReceived.WaitOne(Wait));
            Assert.Equal("pong", clientGot);
            // Mono sets LocalEndPoint in the send's completion, which may run after the server got it.
            Assert.Equal(((IPEndPoint)client.LocalEndPoint).Port, sender.Port);

            // A datagram too long to send fails; the socket can send again afterwards.
            IPEndPoint server = new IPEndPoint(IPAddress.Loopback, m_port);
            // 70000 bytes is more than a UDP datagram can carry. Posting still returns true, and
            // the send fails afterwards.
            Assert.True(client.PostSendTo(new byte[70000], 0, 70000, server));
            bool sent = false;
            // Retries until PostSendTo accepts, at most 250 times 20 ms apart, then checks that
            // the datagram really arrives.
            for (int i = 0; i < 250 && !(sent = client.PostSendTo("again", server)); i++)
                Thread.Sleep(20);
            Assert.True(sent && received.WaitOne(Wait));
            Assert.Equal("again", serverGot);

            // An empty datagram does not end the client's receiving.
            using (Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // The zero-length datagram comes first; the client must still receive the one
                // after it.
                raw.SendTo(new byte[0], client.LocalEndPoint);
                raw.SendTo(Encoding.ASCII.GetBytes("after"), client.LocalEndPoint);
            }
            Assert.True(clientReceived.WaitOne(Wait));
            Assert.Equal("after", clientGot);
            client.Close();
        }

        [Fact]
        public void PollingRaisesOnDataEventAndWaitForDataCounts()
        {
            RSUserToken token = null;
            AutoResetEvent accepted = new AutoResetEvent(false), data = new AutoResetEvent(false);
            m_server.OnAccept += (s, t, e) => { token = t; accepted.Set(); };
            m_server.Start("127.0.0.1", m_port);

            RSSocket client = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(IPAddress.Loopback, m_port);
            Assert.True(accepted.WaitOne(Wait));
            client.OnDataEvent += (s, e) => data.Set();
            // With this on, the client polls and raises OnDataEvent when data arrives.
            client.EnabledDataReceived = true;

            m_server.PostSend(token, "12345");
            Assert.True(data.WaitOne(Wait));
            client.EnabledDataReceived = false;
            // WaitForData counts the buffered bytes without reading them: 5 for "12345".
            Assert.Equal(5, client.WaitForData(Wait));

            client.Receive(new byte[5]);
            // Once the bytes are read, the wait times out after 100 ms and returns 0.
            Assert.Equal(0, client.WaitForData(100));

            // The wait pumps the UI messages, so a Stop posted to the UI thread ends it.
            bool stopped = false;
            using (Control ui = new Control())
            {
                ui.CreateControl();
                // The control is created on the test thread, so the queued call runs only if
                // WaitForData pumps this thread's messages.
                ui.BeginInvoke((Action)(() => { stopped = true; client.Stop(); }));
                Assert.Equal(0, client.WaitForData(Wait));
            }
            Assert.True(stopped);

            client.EnabledDataReceived = true;
            ((IDisposable)client).Dispose();
            // Disposing the client turns polling off.
            Assert.False(client.EnabledDataReceived);
        }
    }
}
