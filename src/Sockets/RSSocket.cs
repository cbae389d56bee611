/*
 * Extends Socket with two ways to take in data: a background polling thread that raises
 * OnDataEvent while bytes wait, and SocketAsyncEventArgs operations whose completions all route
 * through onIOCompletedEvent. Three argument objects made in the constructor are reused for
 * connect, send and receive, and m_outSend lets only one send be in flight. A successful
 * PostConnect starts a self-reposting TCP receive loop on the receive argument; for UDP the first
 * successful PostSendTo starts a ReceiveFrom loop on it instead. Close and Dispose stop the
 * polling thread before closing, then dispose the three arguments.
 */
using System;
using System.Net.Sockets;
using System.ComponentModel;
using System.Threading;
using System.Net;
using System.Text;
using System.Windows.Forms;


namespace BelnoRel.Sockets
{
    public class RSSocket : Socket
    {
        /// <summary>
        /// Signalled by the polling thread when it exits, so turning EnabledDataReceived off can
        /// wait for it.
        /// </summary>
        private ManualResetEvent m_event = new ManualResetEvent(false);
        private Thread m_th;
        private bool m_work = false;
        ///<summary>
        ///轮询每次发生网络消息处理时触发
        ///</summary>
        public event EventHandler OnDataEvent;
        ///<summary>
        ///异步接收数据，每次异步连接有消息需要处理时触发
        ///</summary>
        [Description("每次异步连接有消息需要处理时触发")]
        public event RSSocketClient_EventHandler OnReceive;
        [Description("每次异步连接有消息需要处理时触发 UDP")]
        public event RSSocketClient_EventHandler OnReceiveFrom;
        [Description("每次异步连接断开时触发")]
        public event RSSocketClient_EventHandler OnDisconnect;
        ///<summary>
        ///发出异步连接请求有结果时触发
        ///</summary>
        [Description("每次异步连接请求有结果时触发")]
        public event RSSocketClient_EventHandler OnConnect;
        /// <summary>
        /// Runs on its own thread. OnDataEvent gets null event args and is raised again on each
        /// pass while Available stays above zero, with no sleep between, so its handler is expected
        /// to read the waiting bytes.
        /// </summary>
        private void workThread(object obj)
        {
            while (m_work)
            {
                if (this.Available > 0)
                {
                    if (OnDataEvent != null)
                        OnDataEvent(this, null);
                }
                else
                    Thread.Sleep(50);
            }
            m_event.Set();
        }

        private bool m_stop = false;
        /// <summary>
        /// Only WaitForData watches this flag; the async operations and the polling thread ignore
        /// it.
        /// </summary>
        public void Stop()
        {
            m_stop = true;
        }
        /// <summary>
        /// Runs on the thread that completed the operation; kinds not listed, such as Accept, are
        /// rejected with an exception.
        /// </summary>
        private void onIOCompletedEvent(object sender, SocketAsyncEventArgs e)
        {
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                    this.processReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    this.processSend(e);
                    break;
                case SocketAsyncOperation.ReceiveFrom:
                    this.processReceiveFrom(e);
                    break;
                case SocketAsyncOperation.SendTo:
                    this.processSendTo(e);
                    break;
                case SocketAsyncOperation.Connect:
                    this.processConnect(e);
                    break;
                default:
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }
        /// <summary>
        /// OnConnect is raised for success and failure alike with the same args, so handlers read
        /// e.SocketError to tell them apart.
        /// </summary>
        private void processConnect(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                if (this.OnConnect != null)
                    this.OnConnect(this, e);
                // ReceiveAsync returns false when it completed at once and no Completed event will
                // fire, so the result is handled here directly; every post in this class follows
                // the same pattern.
                if (!this.ReceiveAsync(m_recvEventArg))
                    this.processReceive(m_recvEventArg);
            }
            else
            {
                if (this.OnConnect != null)
                    this.OnConnect(this, e);
            }
        }
        private bool m_outSend = false;
        /// <summary>
        /// m_outSend is cleared before the result is checked, so another PostSend is accepted even
        /// after a failure, which also raises OnDisconnect and closes the socket.
        /// </summary>
        private bool processSend(SocketAsyncEventArgs e)
        {
            m_outSend = false;
            if (e.SocketError == SocketError.Success)
                return true;
            if (this.OnDisconnect != null)
                this.OnDisconnect(this, e);
            this.Close();
            return false;
        }
        private void processReceive(SocketAsyncEventArgs e)
        {
            // Zero bytes with Success means the peer closed the connection, so it falls to the
            // disconnect branch. OperationAborted, which pending receives get when this socket is
            // closed, ends the loop without raising OnDisconnect.
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                if (this.OnReceive != null)
                    this.OnReceive(this, e);
                if (!this.ReceiveAsync(e))
                    this.processReceive(e);
            }
            else if (e.SocketError != SocketError.OperationAborted)
            {
                if (this.OnDisconnect != null)
                    this.OnDisconnect(this, e);
                this.Close();
            }
        }

        private SocketAsyncEventArgs m_connectEventArg;
        private SocketAsyncEventArgs m_sendEventArg;
        /// <summary>
        /// Shared by the TCP receive loop and the UDP ReceiveFrom loop; its buffer is sized to
        /// ReceiveBufferSize as read at construction.
        /// </summary>
        private SocketAsyncEventArgs m_recvEventArg;
        private bool m_sendToRetried = false;

        private bool processSendTo(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                m_outSend = false;
                // Posts the ReceiveFrom loop unless the receive argument's last operation was
                // already ReceiveFrom; a fresh argument reports None, so the first successful send
                // starts the loop.
                if (m_recvEventArg.LastOperation != SocketAsyncOperation.ReceiveFrom)
                {
                    if (!this.ReceiveFromAsync(m_recvEventArg))
                        processReceiveFrom(m_recvEventArg);
                }
                return true;
            }
            else
            {
                // On failure the send is retried once with a fresh event arg over the same bytes;
                // a second failure ends the send.
                if (m_sendToRetried)
                {
                    m_outSend = false;
                    return false;
                }
                m_sendToRetried = true;
                // The retry argument replaces m_sendEventArg, so later sends and disposeEventArgs
                // use it, while the failed one is disposed below.
                m_sendEventArg = new SocketAsyncEventArgs();
                m_sendEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
                m_sendEventArg.UserToken = this;
                m_sendEventArg.SetBuffer(e.Buffer, e.Offset, e.Count);
                m_sendEventArg.RemoteEndPoint = e.RemoteEndPoint;
                e.Dispose();

                return this.SendToAsync(m_sendEventArg) || processSendTo(m_sendEventArg);
            }
        }
        private void processReceiveFrom(SocketAsyncEventArgs e)
        {
            // A datagram goes to OnReceiveFrom with its sender in e.RemoteEndPoint. Any failure
            // other than OperationAborted, not only an empty datagram, reposts the receive rather
            // than ending the loop.
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                if (this.OnReceiveFrom != null)
                    this.OnReceiveFrom(this, e);
                if (!this.ReceiveFromAsync(e))
                    this.processReceiveFrom(e);
            }
            else
            {
                // An empty datagram (zero bytes with Success) is skipped and the receive reposted.
                if (e.SocketError != SocketError.OperationAborted && !this.ReceiveFromAsync(e))
                    this.processReceiveFrom(e);
            }
        }
        /// <summary>
        /// True while the polling thread should run. Turning it on starts a new thread only when
        /// none is flagged running; turning it off clears the flag and waits at most 200 ms for the
        /// thread's exit signal, returning even if a handler is still running on it.
        /// </summary>
        public bool EnabledDataReceived
        {
            get
            {
                return m_work;
            }
            set
            {
                if (value)
                {
                    if (m_work) return;
                    m_work = true;
                    m_event.Reset();
                    m_th = new Thread(workThread);
                    m_th.Start();
                }
                else
                {
                    if (!m_work)
                        return;
                    m_work = false;
                    m_event.WaitOne(200);
                }
            }
        }
        private void disposeEventArgs()
        {
            m_sendEventArg.Dispose();
            m_recvEventArg.Dispose();
            m_connectEventArg.Dispose();
        }
        public RSSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : base(addressFamily, socketType, protocolType)
        {

            // The flag is already false, so the setter below returns at once and starts no thread.
            m_work = false;
            this.EnabledDataReceived = false;
            m_connectEventArg = new SocketAsyncEventArgs();
            m_connectEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
            m_connectEventArg.UserToken = this;
            m_sendEventArg = new SocketAsyncEventArgs();
            m_sendEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
            m_sendEventArg.UserToken = this;
            m_outSend = false;
            m_recvEventArg = new SocketAsyncEventArgs();
            m_recvEventArg.SetBuffer(new byte[this.ReceiveBufferSize], 0, this.ReceiveBufferSize);
            m_recvEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);
            m_recvEventArg.UserToken = this;
            // ReceiveFromAsync needs a RemoteEndPoint on the argument; Any with port 0 admits any
            // sender and is overwritten with each sender's address.
            m_recvEventArg.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
        }
        /// <summary>
        /// Stops the polling thread before closing; pending async operations then finish with
        /// OperationAborted, which the receive handlers ignore.
        /// </summary>
        new public void Close()
        {
            this.EnabledDataReceived = false;
            base.Close();
            this.disposeEventArgs();
        }
        new public void Close(int timeout)
        {
            this.EnabledDataReceived = false;
            base.Close(timeout);
            this.disposeEventArgs();
        }
        protected override void Dispose(bool disposing)
        {
            this.EnabledDataReceived = false;
            base.Dispose(disposing);
            this.disposeEventArgs();
        }
        /// <summary>
        /// Polls Available every 20 ms, always pumping window messages, and returns the count as
        /// soon as any byte waits, or 0 on timeout or Stop. The polling thread is paused for the
        /// wait and restarted on return if it was running.
        /// </summary>
        public int WaitForData(int timeout)
        {
            int total = 0;
            bool ed = this.EnabledDataReceived;

            this.EnabledDataReceived = false;
            m_stop = false;
            while (total <= timeout)
            {

                if (m_stop)
                    break;
                if (this.Available > 0)
                {
                    this.EnabledDataReceived = ed;
                    return this.Available;
                }
                Application.DoEvents();
                Thread.Sleep(20);
                total += 20;

                if (this.Available > 0)
                {
                    this.EnabledDataReceived = ed;
                    return this.Available;
                }
            }
            this.EnabledDataReceived = ed;
            return 0;

        }

        /// <summary>
        /// IPAddress.Parse accepts only a literal address; a host name is not resolved and throws
        /// FormatException.
        /// </summary>
        public void PostConnect(string hostname, int port)
        {
            this.PostConnect(new IPEndPoint(IPAddress.Parse(hostname), port));

        }
        /// <summary>
        /// Throws if already connected; the outcome arrives through OnConnect, before this returns
        /// if the connect completes at once.
        /// </summary>
        public void PostConnect(IPEndPoint remoteEndPoint)
        {
            if (this.Connected)
                throw new ArgumentException("socket connected!");
            m_connectEventArg.RemoteEndPoint = remoteEndPoint;
            if (!this.ConnectAsync(m_connectEventArg))
                this.processConnect(m_connectEventArg);
        }
        public bool PostSend(string msg)
        {
            byte[] byt = System.Text.Encoding.ASCII.GetBytes(msg);


            return this.PostSend(byt, 0, byt.Length);
        }
        /// <summary>
        /// Returns false without queuing while a send is in flight, so the caller must retry later.
        /// True means the send is pending or finished successfully at once; the buffer is used in
        /// place, not copied.
        /// </summary>
        public bool PostSend(byte[] buf, int bufOffest, int len)
        {



            if (m_outSend)
                return false;

            m_outSend = true;
            m_sendEventArg.SetBuffer(buf, bufOffest, len);
            if (this.SendAsync(m_sendEventArg) || this.processSend(m_sendEventArg))
                return true;

            return false;
        }
        public object UserToken { get; set; }
        public bool PostSendTo(string msg, IPEndPoint remoteEndPoint)
        {
            byte[] byt = System.Text.Encoding.ASCII.GetBytes(msg);
            return (this.PostSendTo(byt,0,byt.Length,remoteEndPoint));
        }
        public bool PostSendTo(byte[] buf, int bufOffest, int len, IPEndPoint remoteEndPoint)
        {
            if (m_outSend)
                return false;
            
            m_outSend = true;
            // Reset per call so each new datagram gets one retry of its own.
            m_sendToRetried = false;
            m_sendEventArg.SetBuffer(buf, bufOffest, len);
            m_sendEventArg.RemoteEndPoint = remoteEndPoint;

            if (this.SendToAsync(m_sendEventArg) || this.processSendTo(m_sendEventArg))
                return true;

            return false;
        }
    }
}
