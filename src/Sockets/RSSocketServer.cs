/*
 * Runs a TCP or UDP server on SocketAsyncEventArgs. Each accepted TCP connection gets an
 * RSUserToken holding its socket, its own receive and send arguments, a Closed flag and a
 * one-send-at-a-time flag, and the token doubles as the lock for that connection. For TCP, Start
 * posts four accepts, each reusing its argument; an accepted socket is registered in m_tokenList,
 * announced through OnAccept and put in a self-reposting receive loop. For UDP, fifty receives
 * stay posted on the listen socket and fifty send arguments form a pool that PostSendTo draws from
 * and processSendTo refills. Stop tears everything down.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using System.Collections.Generic;


namespace BelnoRel.Sockets
{
    /// <summary>
    /// The server checks Closed under a lock on the token before posting receives and sends.
    /// Dispose marks the token closed and frees its arguments but leaves the socket to the caller;
    /// CallBackObject is never read by the server.
    /// </summary>
    public class RSUserToken : IDisposable
    {
        public Socket Socket { get; set; }
        public object CallBackObject { get; set; }
        public SocketAsyncEventArgs RecvEventArg { get; set; }
        public SocketAsyncEventArgs SendEventArg { get; set; }
        public SocketAsyncEventArgs ConnectEventArg;
        public bool Closed { get; set; }
        public bool OutSend { get; set; }

        public RSUserToken()
        {
            this.OutSend = false;
            this.Closed = false;
        }
        public void Dispose()
        {
            this.Closed = true;

            if (RecvEventArg != null)
                RecvEventArg.Dispose();

            if (SendEventArg != null)
                SendEventArg.Dispose();

            if (ConnectEventArg != null)
                ConnectEventArg.Dispose();
        }
    }
    public class RSSocketServer : System.ComponentModel.Component
    {
        /// <summary>
        /// Used as a set, each token being its own key; locked whenever tokens are added, removed
        /// or swept by Stop.
        /// </summary>
        private Dictionary<RSUserToken, RSUserToken> m_tokenList;

        private RSUserToken m_listenToken;
        ///<summary>
        ///服务使用的主机名称或者IP地址信息
        ///</summary>
        [Browsable(true)]
        [Description("服务使用的主机名称或者IP地址信息")]
        public IPEndPoint LocalEndPoint { get; private set; }
        ///<summary>
        ///为每一个活动的连接分配的缓存大小
        ///</summary>
        [Browsable(true)]
        [Description("为每一个活动的连接分配的缓存大小")]
        public int BufferSize { get; set; }
        ///<summary>
        ///每次有新的连接请求时触发
        ///</summary>
        [Description("每次有新的连接请求时触发")]
        public event RSSocketServer_EventHandler OnAccept;
        ///<summary>
        ///每次活动连接有消息需要处理时触发
        ///</summary>
        [Description("每次活动连接有消息需要处理时触发")]
        public event RSSocketServer_EventHandler OnReceive;
        ///<summary>
        ///每次UDP协议有消息需要处理时触发
        ///</summary>
        [Description("每次UDP协议有消息需要处理时触发")]
        public event RSSocketServer_EventHandler OnReceiveFrom;
        ///<summary>
        ///每次活动连接关闭时触发
        ///</summary>
        [Description("每次活动连接关闭时触发")]
        public event RSSocketServer_EventHandler OnClose;
        ///<summary>
        ///每次服务内部出现异常时触发
        ///</summary>
        [Description("每次服务内部出现异常时触发")]
        public event RSSocketServer_ExceptionHandler OnException;
        ///<summary>
        ///当前活动的Token数量
        ///</summary>
        [Browsable(false)]
        [Description("当前活动的Token数量")]
        public int TokenCount
        {
            get
            {
                return m_tokenList.Count;
            }
        }

        /// <summary>
        /// Kept so Stop can dispose every accept and UDP argument; m_sendtoList holds only the send
        /// arguments not in flight.
        /// </summary>
        private List<SocketAsyncEventArgs> m_acceptList;
        private List<SocketAsyncEventArgs> m_recvfromList;
        private List<SocketAsyncEventArgs> m_sendtoList;

        ///<summary>
        ///服务是否正在运行，已经被激活
        ///</summary>
        [Browsable(true)]
        [Description("服务是否正在运行，已经被激活")]
        public bool Active { get; private set; }
        public RSSocketServer()
        {
            // Default endpoint is the first address DNS lists for this machine on port 2020; Start
            // replaces it.
            this.LocalEndPoint = new IPEndPoint(Dns.GetHostEntry(System.Environment.MachineName).AddressList[0], 2020);
            m_tokenList = new Dictionary<RSUserToken, RSUserToken>(100);
            m_acceptList = new List<SocketAsyncEventArgs>();
            m_recvfromList = new List<SocketAsyncEventArgs>();
            m_sendtoList = new List<SocketAsyncEventArgs>();

            this.BufferSize = 2048;
            this.Active = false;
        }
        /// <summary>
        /// Runs on the thread that completed the operation; Connect and other unlisted kinds throw.
        /// </summary>
        private void onIOCompletedEvent(object sender, SocketAsyncEventArgs e)
        {
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Accept:
                    processAccept(e);
                    break;
                case SocketAsyncOperation.Receive:
                    processReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    processSend(e);
                    break;
                case SocketAsyncOperation.ReceiveFrom:
                    processReceiveFrom(e);
                    break;
                case SocketAsyncOperation.SendTo:
                    processSendTo(e);
                    break;
                default:
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }


        /// <summary>
        /// OutSend is cleared before the result is checked, so the token takes a new send even
        /// after a failure; a failed send closes the connection and raises OnClose.
        /// </summary>
        private bool processSend(SocketAsyncEventArgs e)
        {
            ((RSUserToken)e.UserToken).OutSend = false;
            try
            {
                if (e.SocketError == SocketError.Success)
                {
                    return true;
                }
                closeClientSocket((RSUserToken)e.UserToken);
            }
            catch (Exception ex)
            {
                if (this.OnException != null)
                {
                    this.OnException(this, "processSend: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
            return false;
        }
        private void processReceive(SocketAsyncEventArgs e)
        {
            RSUserToken token = (RSUserToken)e.UserToken;
            try
            {
                // Zero bytes with Success means the client closed its end, so it goes to
                // closeClientSocket; OperationAborted, which pending receives get when their
                // socket is closed here, is left alone.
                if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                {
                    if (this.OnReceive != null)
                        this.OnReceive(this, token, e);

                    // The repost happens under the token lock after checking Closed, because
                    // closeClientSocket closes the socket under the same lock; a closed token
                    // therefore ends the loop instead of posting on a disposed socket. OnReceive
                    // itself runs outside the lock.
                    lock (token)
                    {
                        if (token.Closed == false)
                        {
                            if (!token.Socket.ReceiveAsync(e))
                                this.processReceive(e);
                        }
                    }
                }
                else if (e.SocketError != SocketError.OperationAborted)
                {
                    closeClientSocket((RSUserToken)e.UserToken);
                }
            }
            catch (Exception ex)
            {
                if (this.OnException != null)
                {
                    this.OnException(this, "processReceive: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        private bool processSendTo(SocketAsyncEventArgs e)
        {
            RSUserToken token = (RSUserToken)e.UserToken;

            // The arg belongs to the listen token it was posted on; once Stop has closed that
            // token, its pool is gone and the arg is not returned.
            lock (token)
            {
                if (!token.Closed)
                    m_sendtoList.Add(e);
            }
            try
            {
                // Returns only whether the datagram went out; a failed send is not retried, and
                // the argument is already back in the pool.
                if (e.SocketError == SocketError.Success)
                    return true;
            }
            catch (Exception ex)
            {
                if (this.OnException != null)
                {
                    this.OnException(this, "processSendTo: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
            return false;
        }
        private void processReceiveFrom(SocketAsyncEventArgs e)
        {
            RSUserToken token = (RSUserToken)e.UserToken;
            try
            {
                // OnReceiveFrom gets a null token, with the sender in e.RemoteEndPoint. Any
                // failure other than OperationAborted reposts the same argument.
                if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                {
                    if (this.OnReceiveFrom != null)
                        this.OnReceiveFrom(this, null, e);
                    if (!token.Socket.ReceiveFromAsync(e))
                        this.processReceiveFrom(e);
                }
                else if (e.SocketError != SocketError.OperationAborted)
                {
                    if (!token.Socket.ReceiveFromAsync(e))
                        this.processReceiveFrom(e);
                }
            }
            catch (Exception ex)
            {
                if (this.OnException != null)
                {
                    this.OnException(this, "processReceiveFrom: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        private void processAccept(SocketAsyncEventArgs e)
        {
            try
            {
                // Only ConnectionReset reposts the argument; any other error, including
                // OperationAborted once Stop closes the listen socket, drops it and leaves one
                // fewer pending accept.
                if (e.SocketError != SocketError.Success)
                {
                    if (e.SocketError == SocketError.ConnectionReset)
                    {
                        startAccept(e);
                    }
                    return;
                }
                RSUserToken token = new RSUserToken();
                token.Socket = e.AcceptSocket;

                token.RecvEventArg = new SocketAsyncEventArgs();
                // The receive buffer takes BufferSize as it is at accept time, so changing
                // BufferSize affects only later connections.
                token.RecvEventArg.SetBuffer(new byte[BufferSize], 0, BufferSize);
                token.RecvEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                token.RecvEventArg.UserToken = token;

                token.SendEventArg = new SocketAsyncEventArgs();
                token.SendEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                token.SendEventArg.UserToken = token;
                // The token is registered before OnAccept runs, so the handler can send on it or
                // close it; if it closes it, the Closed check below skips the first receive.
                lock (m_tokenList)
                {
                    m_tokenList.Add(token, token);
                }

                try
                {
                    if (this.OnAccept != null)
                        this.OnAccept(this, token, e);
                    lock (token)
                    {
                        if (token.Closed == false)
                        {
                            if (!token.Socket.ReceiveAsync(token.RecvEventArg))
                                processReceive(token.RecvEventArg);
                        }
                    }
                }
                finally
                {
                    // The same event arg is reused for the next accept, even when the handler or
                    // the first receive threw, keeping the number of pending accepts constant.
                    startAccept(e);
                }
            }
            catch (Exception ex)
            {
                if (this.OnException != null)
                {
                    this.OnException(this, "processAccept: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// With null, creates an argument and records it in m_acceptList so Stop disposes it;
        /// otherwise reuses the given one. Does nothing once Stop has cleared the listen token.
        /// </summary>
        private void startAccept(SocketAsyncEventArgs acceptEventArg)
        {
            if (m_listenToken == null)
                return;
            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                acceptEventArg.UserToken = m_listenToken;
                m_acceptList.Add(acceptEventArg);
            }
            else
            {
                // The previous connection's socket now belongs to its token, so it is cleared and
                // AcceptAsync creates a new one.
                acceptEventArg.AcceptSocket = null;
            }
            if (!m_listenToken.Socket.AcceptAsync(acceptEventArg))
                processAccept(acceptEventArg);
        }
        private void closeClientSocket(RSUserToken token,bool notify=true)
        {
            lock (m_tokenList)
            {
                // Removal picks the one caller that closes the token; a second call for the same
                // token returns here without closing or notifying.
                if (m_tokenList.Remove(token) == false) return;
            }

            lock (token)
            {
                // Errors while shutting down an already broken socket are swallowed; the socket and
                // the token are closed all the same.
                try
                {
                    token.Socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                token.Socket.Close();
                token.Socket.Dispose();
                token.Dispose();
            }
            // OnClose runs after the socket and token are disposed, so the handler sees a closed
            // token and should not use its socket.
            if (notify)
            {
                if (OnClose != null)
                    OnClose(this, token, null);
            }
        }

        ///<summary>
        ///启动服务，并开始监听端口
        ///</summary>
        public void Start(string hostname, int port, ProtocolType pt = ProtocolType.Tcp)
        {
            // The host string must be a literal IP address; IPAddress.Parse does not resolve
            // names.
            this.Start(new IPEndPoint(IPAddress.Parse(hostname), port), pt);
        }
        ///<summary>
        ///启动服务，并开始监听端口
        ///</summary>
        public void Start(IPEndPoint ep, ProtocolType pt = ProtocolType.Tcp)
        {
            // Throws when already running; Stop must come first to restart.
            if (this.Active)
                throw new Exception("Service has been activated!");
            this.LocalEndPoint = new IPEndPoint(ep.Address, ep.Port);

            m_listenToken = new RSUserToken();
            if (pt == ProtocolType.Tcp)
            {
                m_listenToken.Socket =
                    new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_listenToken.Socket.Bind(ep);
                // Backlog of 200 pending connections; four accepts are then posted so several can
                // complete concurrently.
                m_listenToken.Socket.Listen(200);
                this.startAccept(null);
                this.startAccept(null);
                this.startAccept(null);
                this.startAccept(null);
            }
            else
            {
                m_listenToken.Socket =
                    new Socket(ep.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                m_listenToken.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Broadcast is allowed, and Ttl 5 limits outgoing datagrams to five router hops.
                m_listenToken.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                m_listenToken.Socket.DontFragment = true;
                m_listenToken.Socket.EnableBroadcast = true;
                m_listenToken.Socket.Ttl = 5;

                m_listenToken.Socket.Bind(ep);
                // Fifty receives are posted at once, each with its own BufferSize buffer, and
                // fifty send arguments are pooled, which caps PostSendTo at fifty sends in flight.
                for (int i = 0; i < 50; i++)
                {
                    SocketAsyncEventArgs e = new SocketAsyncEventArgs();
                    e.SetBuffer(new byte[BufferSize], 0, BufferSize);
                    e.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                    e.UserToken = m_listenToken;
                    m_recvfromList.Add(e);

                    SocketAsyncEventArgs e1 = new SocketAsyncEventArgs();
                    e1.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                    e1.UserToken = m_listenToken;
                    m_sendtoList.Add(e1);

                    // ReceiveFromAsync requires a RemoteEndPoint; Any with port 0 admits any
                    // sender and is replaced with each sender's address.
                    e.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    if (!m_listenToken.Socket.ReceiveFromAsync(e))
                        processReceiveFrom(e);
                }
            }
            this.Active = true;
        }
        public bool PostSend(RSUserToken token, string msg)
        {
            byte[] byt = System.Text.Encoding.ASCII.GetBytes(msg);
            return this.PostSend(token, byt, 0, byt.Length);
        }
        /// <summary>
        /// Returns false when the token is closed or already has a send in flight; nothing is
        /// queued. Posting under the token lock keeps the send from racing closeClientSocket, and a
        /// send that completes at once is processed before the lock is released.
        /// </summary>
        public bool PostSend(RSUserToken token, byte[] buf, int bufOffest, int len)
        {
            lock (token)
            {
                if (token.Closed)
                {
                    return false;
                }

                if (token.OutSend)
                    return false;
                token.OutSend = true;
                token.SendEventArg.SetBuffer(buf, bufOffest, len);
                if (!token.Socket.SendAsync(token.SendEventArg))
                {
                    return processSend(token.SendEventArg);
                }
            }
            return true;
        }
        public bool PostSendTo(string msg, IPEndPoint remoteEndPoint)
        {
            byte[] byt = System.Text.Encoding.ASCII.GetBytes(msg);
            return (this.PostSendTo(byt, 0, byt.Length, remoteEndPoint));
        }
        /// <summary>
        /// Returns false before Start, after Stop, or when the pool is empty, as when all fifty
        /// arguments are in flight. The argument taken goes back in processSendTo, right away if
        /// the send completes at once, otherwise from the completion thread.
        /// </summary>
        public bool PostSendTo(byte[] buf, int bufOffest, int len, IPEndPoint remoteEndPoint)
        {

            if (m_listenToken == null)
                return false;
            lock (m_listenToken)
            {
                if (m_listenToken.Closed)
                {
                    return false;
                }

                if (m_sendtoList.Count <= 0)
                    return false;

                SocketAsyncEventArgs si = m_sendtoList[0];
                m_sendtoList.RemoveAt(0);
                si.SetBuffer(buf, bufOffest, len);
                si.RemoteEndPoint = remoteEndPoint;
                if (!m_listenToken.Socket.SendToAsync(si))
                {
                    return processSendTo(si);
                }
            }
            return true;
        }
        ///<summary>
        ///关闭指定RSUserToken的连接
        ///</summary>
        public void CloseSocket(RSUserToken token)
        {
            closeClientSocket(token, false);
        }
        ///<summary>
        ///关闭服务，并关闭所有连接
        ///</summary>
        public void Stop()
        {
            if (m_listenToken != null)
            {
                m_listenToken.Socket.Close();
                m_listenToken.Socket.Dispose();
                m_listenToken.Dispose();
                m_listenToken = null;
                foreach (SocketAsyncEventArgs e in m_acceptList)
                    e.Dispose();
                foreach (SocketAsyncEventArgs e in m_recvfromList)
                    e.Dispose();
                foreach (SocketAsyncEventArgs e in m_sendtoList)
                    e.Dispose();

                m_acceptList.Clear();
                m_recvfromList.Clear();
                m_sendtoList.Clear();
            }
            lock (m_tokenList)
            {
                foreach (var item in m_tokenList)
                {
                    // Closed is set before the socket closes so receive handlers stop reposting;
                    // OnClose is not raised for these connections.
                    item.Value.Closed = true;
                    try
                    {
                        item.Value.Socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                    item.Value.Socket.Close();
                    item.Value.Dispose();
                }
                m_tokenList.Clear();
            }
            this.Active = false;
        }
    }
}
