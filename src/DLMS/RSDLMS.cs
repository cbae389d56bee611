/*
 * Implements a DLMS/COSEM client that talks to a meter over a serial port or a TCP socket.
 * CosemOpen opens the physical link, performs HDLC association where it applies, and sends an
 * association request. CosemGet, CosemGetWithList, CosemSet and CosemAction each build a request
 * in m_apduTX. They pass it to link_comm, which wraps it either in an HDLC frame or in an 8-byte
 * wrapper header, and they decode the reply from m_apduRX into the RSCosemObject. CosemRelese
 * tears the link down. m_working marks a request in progress, so overlapping calls are rejected;
 * Stop clears it to make the polling loops give up.
 */
namespace BelnoRel.DLMS {
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using System.Text;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Linq;

    /// <summary>
    /// COSEM通讯组件，实现了DLMS/COSEM协议的通讯接口。
    /// </summary>
    public partial class RSDLMS : System.ComponentModel.Component
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        public RSDLMS()
        {
            // All four buffers are MAXSIZE_BUFFER (2048) bytes. The single RSHDLC instance keeps
            // the HDLC send and receive sequence counters between calls for as long as the
            // component lives.
            this.m_working = false;
            this.m_apduRX = new byte[MAXSIZE_BUFFER];
            this.m_apduTX = new byte[MAXSIZE_BUFFER];
            this.m_linkRX = new byte[MAXSIZE_BUFFER];
            this.m_linkTX = new byte[MAXSIZE_BUFFER];
            this.m_hdlc = new RSHDLC();

            this.WaitTimeout = 5000;
            this.Attempts = 1;
            this.PhysicalAddr = 1;
            this.LogicalAddr = 1;
            // With the default client address 0x10, HDLC frames carry the client byte (0x10 << 1)
            // + 1 = 0x21, and wrapper headers carry the two bytes 0x00 0x10.
            this.ClientAddr = 0x10;
            this.UseGateway = true;
            this.GatewayID = 0;
            // The default gateway address has 12 characters, so the wrapper's gateway prefix is 3
            // + 12 = 15 bytes long.
            this.GatewayAddr = "123456789012";
            // The default host is the first entry that RSTools.GetLocalIp returns.
            this.Host = RSTools.GetLocalIp()[0];
            this.Port = 2020;
            // The port is created with SerialPort defaults and is not opened. Port name and line
            // settings must be set through Serial before CosemOpen, because mac_connect only
            // closes and reopens it.
            this.Serial = new SerialPort();
        }

        /// <summary>
        /// 属性，登录COSEM服务器的身份验证级别。
        /// </summary>
        [Browsable(true)]
        [Description("登录COSEM服务器的身份验证级别")]
        public RSAuthenLevel Authentioation { get; set; }

        /// <summary>
        /// 属性，登录COSEM服务器的口令。
        /// </summary>
        [Browsable(true)]
        [Description("登录COSEM服务器的口令")]
        public string Password { get; set; }

        /// <summary>
        /// 属性，通讯等待的超时时间。
        /// </summary>
        [Browsable(true)]
        [Description("通讯等待的超时时间(ms)")]
        public int WaitTimeout { get; set; }

        /// <summary>
        /// 属性，链路HDLC协议的物理地址。
        /// </summary>
        [Browsable(true)]
        [Description("链路HDLC协议的物理地址")]
        public UInt16 PhysicalAddr { get; set; }

        /// <summary>
        /// 属性，链路HDLC协议的逻辑地址。
        /// </summary>
        [Browsable(true)]
        [Description("链路HDLC协议的逻辑地址")]
        public UInt16 LogicalAddr { get; set; }

        /// <summary>
        /// 属性，链路HDLC协议的客户地址。
        /// </summary>
        [Browsable(true)]
        [Description("链路HDLC协议的客户地址")]
        public byte ClientAddr { get; set; }

        /// <summary>
        /// 属性，远程服务器Tcp连接的主机名称或IP地址。
        /// </summary>
        [Browsable(true)]
        [Description("远程服务器Tcp连接的主机名称或IP地址")]
        public string Host { get; set; }

        /// <summary>
        /// 属性，远程服务器Tcp连接的端口号。
        /// </summary>
        [Browsable(true)]
        [Description("远程服务器Tcp连接的端口号")]
        public int Port { get; set; }

        /// <summary>
        /// 属性，IEC62056-47通讯中是否使用网关。
        /// </summary>
        [Browsable(true)]
        [Description("IEC62056-47通讯中是否使用网关")]
        public bool UseGateway { get; set; }

        /// <summary>
        /// 属性，IEC62056-47通讯中网关ID。
        /// </summary>
        [Browsable(true)]
        [Description("IEC62056-47通讯中网关ID")]
        public int GatewayID { get; set; }

        /// <summary>
        /// 属性，IEC62056-47通讯中网关地址，一般是远程设备的厂家编号。
        /// </summary>
        [Browsable(true)]
        [Description("IEC62056-47通讯中网关地址,一般是远程设备的厂家编号")]
        public string GatewayAddr { get; set; }

        /// <summary>
        /// 属性，通讯所使用的介质。
        /// </summary>
        [Browsable(true)]
        [Description("通讯所使用的介质")]
        public RSMediaType Media { get; set; }

        /// <summary>
        /// 属性，通讯链路使用的接口协议。
        /// </summary>
        [Browsable(true)]
        [Description("通讯链路使用的接口协议")]
        public RSInterfaceType Interface { get; set; }

        /// <summary>
        /// 属性，最近一次通讯的错误信息
        /// </summary>
        [Browsable(false)]
        public string LastErrorMsg { get { return m_lastError; } }

        /// <summary>
        /// 属性，链路通讯尝试的次数。
        /// </summary>
        [Browsable(true)]
        [Description("链路通讯尝试的次数")]
        public int Attempts { get; set; }

        /// <summary>
        /// 属性
        /// </summary>
        [Browsable(false)]
        public SerialPort Serial { get; private set; }

        /// <summary>
        /// TCPIP链路
        /// </summary>
        [Browsable(false)]
        public Socket Socket;

        /// <summary>
        /// 事件，每次通讯时触发。
        /// </summary>
        [Browsable(true)]
        [Description("每次通讯时触发")]
        public event RSDLMS_CommHandler OnComm;

        /// <summary>
        /// 函数，停止通讯
        /// </summary>
        public void Stop()
        {
            // Stop only clears the flag. The polling loops in link_hdlc_comm and in wrapper then
            // stop waiting and end with MAC_ERROR_WAITTIMEOUT, and CosemGet's block loop exits
            // with the blocks received so far.
            m_working = false;
        }

        /// <summary>
        /// 函数，链路层连接。
        /// </summary>
        private void mac_connect()
        {
            // The port is closed before it is opened, so a port left open by an earlier session is
            // reopened with the current settings.
            if (Media == RSMediaType.Local)
            {
                this.Serial.Close();
                this.Serial.Open();
            }
            else
            {
                // Any earlier socket is replaced. Connect waits until the TCP connection succeeds
                // or throws. The socket is made non-blocking only afterwards, which is why
                // mac_recv calls Receive only when Available reports waiting bytes.
                if (this.Socket != null) { this.Socket.Close(); }
                this.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.Socket.Connect(this.Host, this.Port);
                this.Socket.Blocking = false;
            }
        }

        /// <summary>
        /// 函数，链路层通讯断开。
        /// </summary>
        private void mac_disconnect()
        {
            if (Media == RSMediaType.Local)
            {
                this.Serial.Close();
            }
            else
            {
                // The socket is disposed and set to null, so the next mac_connect builds a new one
                // and a repeated disconnect does nothing.
                if (this.Socket != null)
                {
                    this.Socket.Close();
                    this.Socket.Dispose();
                    this.Socket = null;
                }
            }
        }

        /// <summary>
        /// 函数，链路层发送数据
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="len"></param>
        private void mac_send(byte[] buf, int len)
        {
            // The medium is chosen by the same Media test as in mac_connect, so Media must not
            // change between connecting and sending.
            if (Media == RSMediaType.Local)
            {
                this.Serial.Write(buf, 0, len);
            }
            else
            {
                this.Socket.Send(buf, len, SocketFlags.None);
            }
        }

        /// <summary>
        /// 函数，链路层接收数据
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="offest">接收数据的起始地址</param>
        /// <returns></returns>
        private int mac_recv(byte[] buf, int offest)
        {
            // Returns the number of bytes appended at offest and never waits. It reads at most
            // what the port or socket already holds, capped by the room left in buf, so callers
            // poll it in a loop. When buf is full it returns 0.
            int room = buf.Length - offest;
            if (room <= 0)
            {
                return 0;
            }
            if (Media == RSMediaType.Local)
            {
                return this.Serial.Read(buf, offest, Math.Min(this.Serial.BytesToRead, room));
            }
            else
            {
                if (this.Socket.Available > 0)
                {
                    // Receive is asked for no more than Available, so the non-blocking socket
                    // always has the requested bytes on hand.
                    return this.Socket.Receive(buf, offest, Math.Min(this.Socket.Available, room), SocketFlags.None);
                }
                else { return 0; }
            }
        }

        private int link_pick_wrapper(byte[] src, int len)
        {
            return 0;
        }
        /// <summary>
        /// 函数，链路层HDLC协议收发。
        /// </summary>
        private void link_hdlc_comm(byte[] tx, int txlen, byte[] rx, int timeout)
        {
            // Sends tx, then polls until pick accepts a complete frame; on success pick has
            // already stored the reply's control byte, type and data in m_hdlc. Each attempt
            // clears rx and restarts at offset 0, discarding partial bytes from the attempt
            // before. Exceptions thrown by pick leave at once without further attempts. When all
            // Attempts time out the method throws; with Attempts at 0 or less it throws without
            // sending anything.
            int len = 0, wcnt = 0;

            for (int i = 0; i < this.Attempts; i++)
            {
                Array.Clear(rx, 0, rx.Length);
                len = 0;
                wcnt = 0;

                int rlen = 0;

                this.mac_send(tx, txlen);
                if(OnComm!=null)
                {
                    // The handler receives the internal buffer itself together with the frame
                    // length, and true marks an outgoing frame.
                    OnComm(this, true, tx, txlen);
                }
                // wcnt counts only sleep time, in 20 ms steps. With a 5000 ms timeout there are at
                // most 251 polls, and time spent in reads and DoEvents comes on top of that.
                while(wcnt <= timeout)
                {
                    // Once Stop has cleared m_working, every remaining attempt sends its frame and
                    // stops polling at once, so the method ends in the timeout exception.
                    if(!m_working) { break; }
                    //mac_recv
                    rlen = this.mac_recv(rx, len);

                    len += rlen;
                    // pick returns false while the length field and the closing flag do not yet
                    // match the bytes received, so polling continues.
                    if (m_hdlc.pick(rx, len))
                    {
                        if (OnComm != null)
                        {
                            OnComm(this, false, rx, len);
                        }
                        return;
                    }
                    else
                    {
                        // DoEvents lets UI handlers run while the loop waits, for example one that
                        // calls Stop. Another request started from such a handler is rejected by
                        // the m_working check.
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                        wcnt += 20;
                    }
                }
            }
            throw new Exception("MAC_ERROR_WAITTIMEOUT");
        }

        /// <summary>
        /// 函数，链路HDLC关联。
        /// </summary>
        private void link_hdlc_connect()
        {
            // The component's addresses are copied into m_hdlc only here, so address changes take
            // effect at the next connect. The control byte 0x80 | 0x10 | 3 = 0x93 is the value
            // pick classifies as SNRM. DataLen 0 makes build emit a header-only frame.
            int txLen = 0;
            this.m_hdlc.PhysicalAddr = this.PhysicalAddr;
            this.m_hdlc.LogicalAddr = this.LogicalAddr;
            this.m_hdlc.ClientAddr = this.ClientAddr;
            this.m_hdlc.CW = 0x80 | 0x10 | 3;
            this.m_hdlc.DataLen = 0;
            Array.Clear(this.m_linkTX, 0, this.m_linkTX.Length);
            txLen = this.m_hdlc.build(this.m_linkTX);
            this.link_hdlc_comm(this.m_linkTX, txLen, this.m_linkRX, this.WaitTimeout);
            // Only UA is accepted. The counters are reset afterwards, so the first I-frame carries
            // sequence numbers 0 and 0.
            if (this.m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_UA)
            {
                throw new Exception("HDLC_ERROR_RESPONSED");
            }
            this.m_hdlc.SeqR = 0;
            this.m_hdlc.SeqS = 0;
        }

        /// <summary>
        /// 函数，链路HDLC取消关联。
        /// </summary>
        private void link_hdlc_disconnect()
        {
            int txLen = 0;
            // 0x40 | 0x10 | 3 = 0x53, which pick classifies as DISC. Either a UA or a DISC reply
            // is accepted.
            this.m_hdlc.CW = 0x40 | 0x10 | 3;
            this.m_hdlc.DataLen = 0;
            Array.Clear(this.m_linkTX, 0, this.m_linkTX.Length);
            txLen = this.m_hdlc.build(this.m_linkTX);
            this.link_hdlc_comm(this.m_linkTX, txLen, this.m_linkRX, this.WaitTimeout);
            if (this.m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_UA && this.m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_DISC)
            {
                throw new Exception("HDLC_ERROR_RESPONSED");
            }
            this.m_hdlc.SeqR = 0;
            this.m_hdlc.SeqS = 0;
        }

        /// <summary>
        /// 函数，链路层连接。
        /// </summary>
        private void link_connect()
        {
            // The physical link comes first. Serial links always get HDLC association, and TCP
            // links get it only when Interface is HDLC; the wrapper interface has no link-level
            // setup.
            this.mac_connect();
            if (Media == RSMediaType.Local)//串口协议
            {
                this.link_hdlc_connect();
            }
            else//比较复杂
            {
                if (Interface == RSInterfaceType.HDLC)
                {
                    this.link_hdlc_connect();
                }
                //否则只有mac
            }
        }

        /// <summary>
        /// 函数，通过链路层发送并接收APDU。如果通讯是复合APDU【长报文】则启动cosem层连续通讯。
        /// </summary>
        /// <param name="tx"></param>
        /// <param name="len"></param>
        /// <param name="rx"></param>
        /// <returns></returns>
        private int link_comm(byte[] tx, int len, byte[] rx)
        {
            // Returns the length of the APDU copied into rx. The framing is chosen by Interface
            // alone, whatever Media is. Both link buffers are cleared so that no earlier bytes
            // reach wrapper's length test, which reads m_linkRX before the header has arrived.
            Array.Clear(this.m_linkTX, 0, this.m_linkTX.Length);
            Array.Clear(this.m_linkRX, 0, this.m_linkRX.Length);

            if (Interface == RSInterfaceType.HDLC)
            {
                return hdlc();
            }
            else
            {
                return wrapper();
            }

            int wrapper()
            {
                // When a gateway is used, its prefix is 3 bytes plus the address text. The same
                // length is added to the header's length field and is skipped again in the reply.
                int rxLen = 0, txLen = 0, wcnt = 0;
                int gatewayLen=0;

                if (this.UseGateway == true)
                {
                    gatewayLen = 3 + this.GatewayAddr.Length;
                }
                // The header is two fixed bytes, then the client address, the logical address and
                // the payload length, each big-endian. For example, a 13-byte APDU with the
                // default 15-byte gateway prefix gives a length field of 28 (0x00 0x1C) and txLen
                // 36.
                this.m_linkTX[0] = 0x00;
                this.m_linkTX[1] = 0x01;
                // ClientAddr is a byte, so the high byte is always 0.
                this.m_linkTX[2] = (byte)(ClientAddr / 256);
                this.m_linkTX[3] = (byte)(ClientAddr % 256);
                this.m_linkTX[4] = (byte)(LogicalAddr / 256);
                this.m_linkTX[5] = (byte)(LogicalAddr % 256);
                this.m_linkTX[6] = (byte)((len + gatewayLen) / 256);
                this.m_linkTX[7] = (byte)((len + gatewayLen) % 256);
                if (this.UseGateway == true)
                {
                    this.m_linkTX[8] = 0xE6;
                    this.m_linkTX[9] = (byte)this.GatewayID;
                    this.m_linkTX[10] = (byte)this.GatewayAddr.Length;
                    // Encoding.ASCII yields one byte per character, so the string length is also
                    // the byte count copied.
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(this.GatewayAddr), 0, this.m_linkTX, 11, this.GatewayAddr.Length);
                    Buffer.BlockCopy(tx, 0, this.m_linkTX, 8 + gatewayLen, len);
                    txLen += len + 8 + gatewayLen;
                }
                else
                {
                    Buffer.BlockCopy(tx, 0, this.m_linkTX, 8, len);
                    txLen += len + 8;
                }
                mac_send(this.m_linkTX, txLen);
                if (this.OnComm != null)
                {
                    this.OnComm(this, true, this.m_linkTX, txLen);
                }
                while (wcnt <= this.WaitTimeout)
                {
                    if (!this.m_working)
                    {
                        break;
                    }
                    //mac_recv
                    int nLen = this.mac_recv(this.m_linkRX, rxLen);

                    rxLen += nLen;

                    //判断是否成功得到一个完整的报文
                    int dataLen = this.m_linkRX[6] * 256 + this.m_linkRX[7];
                    // A reply whose byte count matches its length field must still hold at least
                    // the gateway prefix, and its payload must fit in rx, or the method throws.
                    // For example, 8 header bytes declaring length 0 while a 15-byte prefix is
                    // expected throws here.
                    if (rxLen - 8 == dataLen && (dataLen < gatewayLen || dataLen - gatewayLen > rx.Length))
                    {
                        throw new Exception("MAC_ERROR_RESPONSED");
                    }
                    // The reply is complete only when the bytes after the 8-byte header equal the
                    // declared length exactly.
                    if (rxLen-8 != dataLen)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                        wcnt += 20;
                    }
                    else
                    {
                        // The reply is taken to start with a gateway prefix of the same length as
                        // the request's, which is skipped. A length field of 28 with a 15-byte
                        // prefix copies and returns 13 bytes.
                        Buffer.BlockCopy(this.m_linkRX, 8 + gatewayLen, rx, 0, dataLen - gatewayLen);
                        if (this.OnComm != null)
                        {
                            this.OnComm(this, false, this.m_linkRX, rxLen);
                        }
                        return dataLen - gatewayLen;
                    }
                }
                throw new Exception("MAC_ERROR_WAITTIMEOUT");
            }
            int hdlc()
            {
                int txLen = 0;
                int rxLen = 0;
                int nCnt = 0;

                // Three bytes, 0xE6 0xE6 0x00, go before the APDU in the frame data. Data holds
                // 512 bytes, so an APDU longer than 509 bytes makes BlockCopy throw.
                Buffer.BlockCopy(new byte[] { 0xE6, 0xE6, 0 }, 0, this.m_hdlc.Data, 0, 3);
                Buffer.BlockCopy(tx, 0, this.m_hdlc.Data, 3, len);
                m_hdlc.DataLen = len + 3;
                // The I-frame control byte packs SeqR into bits 5 to 7 and SeqS into bits 1 to 3:
                // SeqR 2 and SeqS 1 give 0x40 + 0x10 + 0x02 = 0x52. Both counters advance modulo 8
                // right after build, before any reply arrives.
                m_hdlc.CW = (byte)((this.m_hdlc.SeqR << 5) + 0x10 + (this.m_hdlc.SeqS << 1));
                txLen = this.m_hdlc.build(this.m_linkTX);
                this.m_hdlc.SeqR++;
                this.m_hdlc.SeqR = (byte)(this.m_hdlc.SeqR % 8);
                this.m_hdlc.SeqS++;
                this.m_hdlc.SeqS = (byte)(this.m_hdlc.SeqS % 8);

                while (true)
                {
                    // The first pass sends the I-frame; later passes send the RR frame built at
                    // the end of the loop.
                    this.link_hdlc_comm(this.m_linkTX, txLen, this.m_linkRX, this.WaitTimeout);
                    nCnt++;
                    // Every reply must be an I-frame, and FRMR gets its own message. The reply has
                    // replaced m_hdlc's DataLen and Data, which are read right after this check.
                    if (this.m_hdlc.FType != (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_I)
                    {
                        if (this.m_hdlc.FType == (byte)RSHDLC_TYPE.FDLMS_HDLC_TYPE_FRMR)
                        {
                            throw new Exception("HDLC_ERROR_FRMR");
                        }
                        else
                        {
                            throw new Exception("HDLC_ERROR_RESPONSED");
                        }
                    }
                    // The total gathered over all segments must stay below MAXSIZE_BUFFER.
                    if ((rxLen + this.m_hdlc.DataLen) >= MAXSIZE_BUFFER)
                    {
                        throw new Exception("COSEM_ERROR_APDUOVER");
                    }
                    else
                    {
                        if (nCnt == 1)
                        {
                            // The first segment drops its first three data bytes; later segments
                            // are appended whole.
                            Buffer.BlockCopy(this.m_hdlc.Data, 3, rx, 0, this.m_hdlc.DataLen - 3);
                            rxLen = this.m_hdlc.DataLen - 3;
                        }
                        else
                        {
                            Buffer.BlockCopy(this.m_hdlc.Data, 0, rx, rxLen, this.m_hdlc.DataLen);
                            rxLen += this.m_hdlc.DataLen;
                        }
                    }
                    //判断recv cw
                    if (((this.m_linkRX[1] >> 3) & 0x01) != 1)//如果站接收未响应，因该使用RR回应
                    {
                        break;
                    }
                    else
                    {
                        //let's do a rr
                        m_hdlc.DataLen = 0;
                        // The RR control byte is (SeqR << 5) + 0x10 + 1, and its low nibble of 1
                        // is what pick classifies as RR. Only SeqR advances, because RR carries no
                        // data.
                        m_hdlc.CW = (byte)((this.m_hdlc.SeqR << 5) + 0x10 + 1);
                        txLen = this.m_hdlc.build(this.m_linkTX);
                        this.m_hdlc.SeqR++;
                        this.m_hdlc.SeqR = (byte)(this.m_hdlc.SeqR % 8);
                    }
                }

                return rxLen;
            }
        }

        /// <summary>
        /// 函数，链路断开连接。
        /// </summary>
        private void link_disconnect()
        {
            try
            {
                // An early return still runs the finally block, so the port or socket is closed
                // even when no association exists.
                if (m_connected == false)
                {
                    return;
                }
                if (Media == RSMediaType.Local)//串口协议
                {
                    link_hdlc_disconnect();
                }
                else//比较复杂
                {
                    if (Interface == RSInterfaceType.HDLC)
                    {
                        link_hdlc_disconnect();
                    }
                    //否则只有mac
                }
            }
            finally
            {
                // The physical link is closed even when the HDLC disconnect throws; the exception
                // still reaches the caller after this runs.
                this.mac_disconnect();
            }
        }

        /// <summary>
        /// 函数，COSEM级关联。
        /// </summary>
        public bool CosemOpen()
        {
            //cosem open procedure
            bool cosem_open()
            {
                // len tracks the request length built so far, and plen is the password length.
                int len = 0;
                int plen = 0;

                Array.Clear(this.m_apduTX, 0, this.m_apduTX.Length);
                Array.Clear(this.m_apduRX, 0, this.m_apduRX.Length);
                // The 26-byte Low and High templates differ only in their last byte. Both are
                // followed by a 4-byte header with the password and then an 18-byte trailer.
                if (Authentioation == RSAuthenLevel.Low)
                {
                    Buffer.BlockCopy(new byte[] { //初始化request apdu
                        0x60,0x36,0xA1,0x09,0x06
                        ,0x07,0x60,0x85,0x74,0x05
                        ,0x08,0x01,0x01,0x8A,0x02
                        ,0x07,0x80,0x8B,0x07,0x60
                        ,0x85,0x74,0x05,0x08,0x02
                        ,0x01}, 0, this.m_apduTX, 0, 26);
                    len = 26;
                    plen = Password.Length;
                    // Request length is 26 + 18 + 4 + plen, and byte 1 holds that length minus 2.
                    // An 8-character password gives len 56 and byte 1 set to 54.
                    len = len + 18 + 4 + plen;
                    this.m_apduTX[1] = (byte)(len - 2);
                    this.m_apduTX[26] = 0xAC;
                    this.m_apduTX[27] = (byte)(plen + 2);
                    this.m_apduTX[28] = 0x80;
                    this.m_apduTX[29] = (byte)(plen);
                    // ASCII encoding writes one byte per character, so plen bytes land at offsets
                    // 30 onward. A null Password throws here; the catch below records the error
                    // and CosemOpen returns false.
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(Password), 0, this.m_apduTX, 30, plen);
                    Buffer.BlockCopy(new byte[] {
                        0xBE,0x10,0x04,0x0E,0x01
                        ,0x00,0x00,0x00,0x06,0x5F
                        ,0x1F,0x04,0x00,0x00,0x7E
                        ,0x1F,0xff,0xff}, 0, this.m_apduTX, 30 + plen, 18);
                }
                else if (Authentioation == RSAuthenLevel.High)
                {
                    Buffer.BlockCopy(new byte[] { //初始化request apdu
                        0x60,0x36,0xA1,0x09,0x06
                        ,0x07,0x60,0x85,0x74,0x05
                        ,0x08,0x01,0x01,0x8A,0x02
                        ,0x07,0x80,0x8B,0x07,0x60
                        ,0x85,0x74,0x05,0x08,0x02
                        ,0x02}, 0, this.m_apduTX, 0, 26);
                    len = 26;
                    plen = Password.Length;
                    len = len + 18 + 4 + plen;
                    this.m_apduTX[1] = (byte)(len - 2);
                    this.m_apduTX[26] = 0xAC;
                    this.m_apduTX[27] = (byte)(plen + 2);
                    this.m_apduTX[28] = 0x80;
                    this.m_apduTX[29] = (byte)(plen);
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(Password), 0, this.m_apduTX, 30, plen);
                    Buffer.BlockCopy(new byte[] {
                        0xBE,0x10,0x04,0x0E,0x01
                        ,0x00,0x00,0x00,0x06,0x5F
                        ,0x1F,0x04,0x00,0x00,0x7E
                        ,0x1F,0xff,0xff}, 0, this.m_apduTX, 30 + plen, 18);
                }
                else//None
                {
                    // Without authentication, a fixed 31-byte request is sent and no password is
                    // used.
                    Buffer.BlockCopy(new byte[] {
                        0x60,0x1D,0xA1,0x09,0x06
                        ,0x07,0x60,0x85,0x74,0x05
                        ,0x08,0x01,0x01,0xBE,0x10
                        ,0x04,0x0E,0x01,0x00,0x00
                        ,0x00,0x06,0x5F,0x1F,0x04
                        ,0x00,0x00,0x7E,0x1F,0xff,0xff}, 0, this.m_apduTX, 0, 31);
                    len = 31;
                }

                // The link is opened inside the try block, so a connect failure is caught and the
                // physical link is closed.
                link_connect();
                len = this.link_comm(this.m_apduTX, len, this.m_apduRX);
                // A zero-length reply is treated as a failed exchange.
                if (len == 0)
                {
                    throw new Exception("lin communication failed!");
                }

                // The reply must start with 0x61; a first byte of 0x0E gets a message of its own.
                if (this.m_apduRX[0] != 0x61)
                {
                    if (this.m_apduRX[0] == 0x0E)
                    {
                        throw new Exception("COSEM_ERROR_ConfirmedService!");
                    }
                    else
                    {
                        throw new Exception("COSEM_ERROR_RESPONSED!");
                    }
                }
                // Every authentication level applies the same test: the byte at offset 17 must be
                // zero. The message reports the byte at offset 24.
                if (Authentioation == RSAuthenLevel.Low)
                {
                    if (this.m_apduRX[17] != 0x00)
                    {
                        throw new Exception("COSEM_ERROR_AARQ! Access Result = " + this.m_apduRX[24].ToString());
                    }
                }
                else
                {
                    if (this.m_apduRX[17] != 0x00)
                    {
                        throw new Exception("COSEM_ERROR_AARQ! Access Result = " + this.m_apduRX[24].ToString());
                    }
                }
                return true;
            }

            // These two checks throw instead of returning false, so callers must catch them or
            // check the state first.
            if (m_working == true)
            {
                throw new Exception("Device is communicating......");
            }
            if (m_connected == true)
            {
                throw new Exception("Device already connected!");
            }
            this.m_connected = false;
            m_working = true;
            // Only a fully successful open sets m_connected. On any exception the message is
            // stored and the physical link is closed without an HDLC disconnect.
            try
            {
                cosem_open();
                m_connected = true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                this.mac_disconnect();
            }
            // m_working is cleared on both the success and the failure path.
            this.m_working = false;
            return this.m_connected;
        }

        /// <summary>
        /// 函数，关闭cosem连接。
        /// </summary>
        public void CosemRelese()
        {
            // There is no busy check here. m_working is set so that the HDLC disconnect's polling
            // loop runs, and m_connected is cleared even if the disconnect failed.
            this.m_working = true;
            try
            {
                link_disconnect();
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
            }
            this.m_connected = false;
            this.m_working = false;
        }

        /// <summary>
        /// 函数，发送Get请求。
        /// </summary>
        /// <param name="cosem"></param>
        /// <returns></returns>
        public bool CosemGet(RSCosemObject cosem)
        {
            // The busy check throws. Every other failure inside the try block becomes a false
            // return with the text in LastErrorMsg.
            if (this.m_working == true)
            {
                throw new Exception("Device is communicating......");
            }
            this.m_working = true;
            bool ret = false;

            Array.Clear(m_apduTX, 0, this.m_apduTX.Length);
            Array.Clear(m_apduRX, 0, this.m_apduRX.Length);
            try
            {
                // The request is 3 fixed bytes, the big-endian ClassID, 6 OBIS bytes, the
                // attribute index truncated to a byte, and a trailing 0, 13 bytes in all.
                int len = 0;
                Buffer.BlockCopy(new byte[] { 0xC0, 0x01, 0x81 }, 0, this.m_apduTX, 0, 3);
                this.m_apduTX[3] = (byte)(cosem.ClassID / 256);
                this.m_apduTX[4] = (byte)(cosem.ClassID % 256);
                Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, this.m_apduTX, 5, 6);
                this.m_apduTX[11] = (byte)cosem.Index;
                this.m_apduTX[12] = 0x00;
                len = 13;

                len = link_comm(this.m_apduTX, len, this.m_apduRX);
                if (len == 0)
                {
                    throw new Exception("lin communication failed!");
                }
                // The reply must start with 0xC4, and 0x0E is reported separately.
                if (this.m_apduRX[0] != 0xC4)
                {
                    if (this.m_apduRX[0] == 0x0E)
                    {
                        throw new Exception("COSEM_ERROR_ConfirmedService!");
                    }
                    else
                    {
                        throw new Exception("COSEM_ERROR_RESPONSED!");
                    }
                }

                // When byte 1 is 1, the reply is a single result. A nonzero byte 3 is an error
                // whose code at byte 4 is stored as both AccessResult and the only data byte.
                if (this.m_apduRX[1] == 1)
                {
                    if (this.m_apduRX[3] != 0x00)
                    {
                        cosem.AccessResult = this.m_apduRX[4];
                        cosem.DataRegionLen = 1;
                        cosem.DataRegion[0] = this.m_apduRX[4];
                        throw new Exception("COSEM GET responsed failed! Access Result = " + this.m_apduRX[4].ToString());//reject
                    }
                    cosem.AccessResult = 0x00;
                    // The data runs from offset 4 to the end: a 9-byte reply yields 5 bytes. When
                    // it does not fit, DataRegion is reallocated with 4 spare bytes.
                    cosem.DataRegionLen = len - 4;
                    if (cosem.DataRegionLen > cosem.DataRegion.Length)
                    {
                        cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                    }
                    Buffer.BlockCopy(this.m_apduRX, 4, cosem.DataRegion, 0, len - 4);
                    ret = true;
                }
                else if (this.m_apduRX[1] == 2)
                {
                    cosem.DataRegionLen = 0;
                    do
                    {
                        if (!m_working)
                        {
                            break;
                        }
                        byte lastBlock = this.m_apduRX[3];
                        byte[] invokeID = new byte[4];
                        Buffer.BlockCopy(m_apduRX, 4, invokeID, 0, 4);
                        // Each block adds len - 10 bytes: three 110-byte replies accumulate 300
                        // bytes.
                        int tLen = len - 10;
                        cosem.DataRegionLen += tLen;
                        if (cosem.DataRegionLen > cosem.DataRegion.Length)
                        {
                            // The old contents are saved before reallocating, so earlier blocks
                            // survive the growth.
                            byte[] tRegion = new byte[cosem.DataRegion.Length];
                            Buffer.BlockCopy(cosem.DataRegion, 0, tRegion, 0, cosem.DataRegion.Length);

                            cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                            Buffer.BlockCopy(tRegion, 0, cosem.DataRegion, 0, tRegion.Length);

                        }
                        Buffer.BlockCopy(this.m_apduRX, 10, cosem.DataRegion, cosem.DataRegionLen - tLen, tLen);
                        if (lastBlock == 1)
                        {
                            break;
                        }
                        Array.Clear(this.m_apduTX, 0, this.m_apduTX.Length);
                        Array.Clear(this.m_apduRX, 0, this.m_apduRX.Length);
                        //continous
                        Buffer.BlockCopy(new byte[] { 0xC0, 0x02, 0x81 }, 0, this.m_apduTX, 0, 3);
                        Buffer.BlockCopy(invokeID, 0, this.m_apduTX, 3, 4);
                        len = 7;
                        len = link_comm(this.m_apduTX, len, this.m_apduRX);

                    } while (len != 0);
                    // The loop also ends when Stop clears m_working. len is then nonzero, so the
                    // blocks gathered so far are returned with true.
                    if (len == 0)
                    {
                        throw new Exception("lin communication failed!");
                    }
                    //进入下一步处理
                    ret = true;
                }
                else
                {
                    // Any other value of byte 1 is reported as a failure, with byte 3 in the
                    // message.
                    throw new Exception("COSEM GET responsed failed! Access Result = " + this.m_apduRX[3].ToString());//reject
                }
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message;
            }
            this.m_working = false;
            return ret;
        }

        /// <summary>
        /// 函数，发送get with list请求。
        /// </summary>
        /// <param name="cosemList"></param>
        /// <returns></returns>
        public bool CosemGetWithList(List<RSCosemObject> cosemList)
        {
            if (this.m_working == true)
            {
                throw new Exception("Device is communicating......");
            }
            this.m_working = true;
            bool ret = false;

            Array.Clear(this.m_apduTX, 0, this.m_apduTX.Length);
            Array.Clear(this.m_apduRX, 0, this.m_apduRX.Length);
            try
            {
                int len = 0;
                int retLen;
                RSCosemData rValue = new RSCosemData();

                // The request is a 3-byte header, a count byte, and 10 bytes per object, laid out
                // as in CosemGet: 3 objects give 34 bytes. The count is truncated to a byte.
                Buffer.BlockCopy(new byte[] { 0xC0, 0x03, 0x81 }, 0, this.m_apduTX, 0, 3);
                this.m_apduTX[3] = (byte)cosemList.Count;
                len = 4;

                foreach (RSCosemObject cosem in cosemList)
                {
                    this.m_apduTX[len + 0] = (byte)(cosem.ClassID / 256);
                    this.m_apduTX[len + 1] = (byte)(cosem.ClassID % 256);
                    Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, this.m_apduTX, len + 2, 6);
                    this.m_apduTX[len + 8] = (byte)cosem.Index;
                    this.m_apduTX[len + 9] = 0x00;
                    len += 10;
                }

                len = link_comm(this.m_apduTX, len, this.m_apduRX);
                if (len == 0)
                {
                    throw new Exception("lin communication failed!");
                }
                if (this.m_apduRX[0] != 0xC4)
                {
                    if (this.m_apduRX[0] == 0x0E)
                    {
                        throw new Exception("COSEM_ERROR_ConfirmedService!");
                    }
                    else
                    {
                        throw new Exception("COSEM_ERROR_RESPONSED!");
                    }
                }
                // The reply must have byte 1 equal to 3, and byte 3 must match the number of
                // objects requested.
                if (this.m_apduRX[1] == 0x03)
                {
                    if (this.m_apduRX[3] != cosemList.Count)
                    {
                        throw new Exception("COSEM GET with list responsed failed! count error!");
                    }
                    else
                    {
                        // len is reused as the read offset and starts at the first result. Results
                        // are assigned to the objects in list order.
                        len = 4;
                        foreach (RSCosemObject cosem in cosemList)
                        {
                            // An error result takes two bytes: the tag and its result code.
                            if (this.m_apduRX[len] == 1)//rsponsed writh error
                            {
                                cosem.AccessResult = this.m_apduRX[len + 1];
                                cosem.DataRegionLen = 1;
                                cosem.DataRegion[0] = this.m_apduRX[len + 1];
                                len = len + 2;
                            }
                            else if (this.m_apduRX[len] == 0)
                            {
                                // BufferToData is given a copy of the bytes after the tag, and its
                                // return value is used as the length of that item's encoded data.
                                // A length of 1 or less is rejected, and the raw encoded bytes are
                                // copied.
                                retLen = rValue.BufferToData(this.m_apduRX.Skip(len + 1).ToArray());
                                if (retLen <= 1)
                                {
                                    throw new Exception("COSEM GET with list responsed failed! data format error!");
                                }
                                cosem.AccessResult = 0x00;
                                cosem.DataRegionLen = retLen;
                                if (cosem.DataRegionLen > cosem.DataRegion.Length)
                                {
                                    cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                                }
                                Buffer.BlockCopy(this.m_apduRX, len + 1, cosem.DataRegion, 0, retLen);
                                // Skips the tag and the encoded data to reach the next result.
                                len = len + retLen + 1;

                            }
                            else
                            {
                                throw new Exception("COSEM GET with list responsed failed! respons format error!");
                            }
                        }
                    }

                    ret = true;
                }
                else
                {
                    throw new Exception("COSEM GET responsed failed! Access Result = " + this.m_apduRX[3].ToString());//reject
                }
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message;
            }
            this.m_working = false;
            return ret;
        }

        /// <summary>
        /// 函数，发送set请求。
        /// </summary>
        /// <param name="cosem"></param>
        /// <returns></returns>
        public bool CosemSet(RSCosemObject cosem)
        {
            if (this.m_working == true)
            {
                throw new Exception("Device is communicating......");
            }
            this.m_working = true;
            bool ret = false;

            Array.Clear(this.m_apduTX, 0, this.m_apduTX.Length);
            Array.Clear(this.m_apduRX, 0, this.m_apduRX.Length);
            try
            {
                int len = 0;

                // The request is the same 13-byte header as a get, followed by DataRegionLen raw
                // bytes. DataRegion must therefore hold the value already encoded.
                Buffer.BlockCopy(new byte[] { 0xC1, 0x01, 0x81 }, 0, this.m_apduTX, 0, 3);
                this.m_apduTX[3] = (byte)(cosem.ClassID / 256);
                this.m_apduTX[4] = (byte)(cosem.ClassID % 256);
                Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, this.m_apduTX, 5, 6);
                this.m_apduTX[11] = (byte)cosem.Index;
                this.m_apduTX[12] = 0x00;
                Buffer.BlockCopy(cosem.DataRegion, 0, this.m_apduTX, 13, cosem.DataRegionLen);
                len = 13 + cosem.DataRegionLen;

                len = link_comm(this.m_apduTX, len, this.m_apduRX);
                if (len == 0)
                {
                    throw new Exception("lin communication failed!");
                }

                if (this.m_apduRX[0] != 0xC5)
                {
                    if (this.m_apduRX[0] == 0x0E)
                    {
                        throw new Exception("COSEM_ERROR_ConfirmedService!");
                    }
                    else
                    {
                        throw new Exception("COSEM_ERROR_RESPONSED!");
                    }
                }
                // Byte 1 must be 1, and byte 3 carries the result; a nonzero result is stored as
                // both AccessResult and the only data byte.
                if (this.m_apduRX[1] != 1)
                {
                    throw new Exception("COSEM SET responsed failed! Access Result = " + this.m_apduRX[3].ToString());//reject
                }
                if (this.m_apduRX[3] != 0x00)
                {
                    cosem.AccessResult = this.m_apduRX[3];
                    cosem.DataRegionLen = 1;
                    cosem.DataRegion[0] = this.m_apduRX[3];
                    throw new Exception("COSEM SET responsed failed! Access Result = " + this.m_apduRX[3].ToString());//reject
                }
                else
                {
                    cosem.AccessResult = 0x00;
                    ret = true;
                }
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message;
            }
            this.m_working = false;
            return ret;
        }

        /// <summary>
        /// 函数，发送action请求。
        /// </summary>
        /// <param name="cosem"></param>
        /// <returns></returns>
        public bool CosemAction(RSCosemObject cosem)
        {
            if (this.m_working == true)
            {
                throw new Exception("Device is communicating......");
            }
            this.m_working = true;
            bool ret = false;

            Array.Clear(this.m_apduTX, 0, this.m_apduTX.Length);
            Array.Clear(this.m_apduRX, 0, this.m_apduRX.Length);
            try
            {
                int len = 0;

                Buffer.BlockCopy(new byte[] { 0xC3, 0x01, 0x81 }, 0, this.m_apduTX, 0, 3);
                this.m_apduTX[3] = (byte)(cosem.ClassID / 256);
                this.m_apduTX[4] = (byte)(cosem.ClassID % 256);
                Buffer.BlockCopy(RSCosemObject.GetOBISBytes(cosem.OBIS), 0, this.m_apduTX, 5, 6);
                this.m_apduTX[11] = (byte)cosem.Index;
                // Byte 12 is 1 when parameter bytes follow the header and 0 when none do.
                if (cosem.DataRegionLen > 0)
                {
                    this.m_apduTX[12] = 0x01;
                    Buffer.BlockCopy(cosem.DataRegion, 0, this.m_apduTX, 13, cosem.DataRegionLen);
                    len = 13 + cosem.DataRegionLen;
                }
                else
                {
                    this.m_apduTX[12] = 0x00;
                    len = 13;
                }
                len = link_comm(this.m_apduTX, len, this.m_apduRX);
                if (len == 0)
                {
                    throw new Exception("lin communication failed!");
                }


                // The reply must start with 0xC7, and 0x0E is reported separately.
                if (this.m_apduRX[0] != 0xC7)
                {
                    if (this.m_apduRX[0] == 0x0E)
                    {
                        throw new Exception("COSEM_ERROR_ConfirmedService!");
                    }
                    else
                    {
                        throw new Exception("COSEM_ERROR_RESPONSED!");
                    }
                }
                if (this.m_apduRX[1] != 1)
                {
                    throw new Exception("COSEM ACTION responsed failed! Access Result = " + this.m_apduRX[3].ToString());//reject
                }
                if (this.m_apduRX[3] != 0x00)
                {
                    cosem.AccessResult = this.m_apduRX[3];
                    cosem.DataRegionLen = 1;
                    cosem.DataRegion[0] = this.m_apduRX[3];
                    throw new Exception("COSEM ACTION responsed failed! Access Result = " + this.m_apduRX[3].ToString());//reject
                }
                //如果有返回值
                if (this.m_apduRX[4] == 0x00)
                {
                    cosem.AccessResult = 0x00;
                    cosem.DataRegionLen = 0;
                    ret = true;
                }
                else if (this.m_apduRX[5] != 0x00)
                {
                    cosem.AccessResult = this.m_apduRX[6];
                    cosem.DataRegionLen = 1;
                    cosem.DataRegion[0] = this.m_apduRX[6];
                    ret = true;
                }
                else
                {
                    //管他三七二十一，直接返回
                    cosem.AccessResult = 0x00;
                    // Otherwise the return data runs from offset 6 to the end: a 10-byte reply
                    // yields 4 bytes.
                    cosem.DataRegionLen = len - 6;
                    if (cosem.DataRegionLen > cosem.DataRegion.Length)
                    {
                        cosem.DataRegion = new byte[cosem.DataRegionLen + 4];
                    }
                    Buffer.BlockCopy(this.m_apduRX, 6, cosem.DataRegion, 0, len - 6);
                    ret = true;
                }
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message;
            }
            this.m_working = false;
            return ret;
        }
    }
}
