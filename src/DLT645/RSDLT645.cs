/*
 * Exchanges DL/T 645 frames over a serial port set to 9600 baud, even parity. Outgoing frames are
 * serialized by the frame object and written directly. Incoming bytes accumulate in one receive
 * buffer; has645 scans it, parse645 decodes the frame, and the frame is then cut out of the
 * buffer. Recv and Comm fill that buffer by polling the port, while the DataReceived handler reads
 * only when AutoReceive is set and raises OnReceive; both paths share m_rxBuf and m_rxLen.
 */
namespace BelnoRel.DLT645
{
    using System;
    using System.ComponentModel;
    using System.IO.Ports;

    public delegate void RSDLT645_ReceiveHandler(object sender, RSFrame645 frame);

    public class RSCommDLT645 : Component
    {
        private const int BUFFER_SIZE = 1024;
        private byte[] m_txBuf = new byte[BUFFER_SIZE];
        private byte[] m_rxBuf = new byte[BUFFER_SIZE];
        /// <summary>
        /// Count of valid bytes at the front of m_rxBuf; everything past it is kept zeroed after
        /// each removal.
        /// </summary>
        private int m_rxLen = 0;

        public BelnoRel.Serial.RSSerial Serial;

        [Description("通讯等待超时时间 毫秒级别")]
        public int WaitTimeout { get; set; }
        [Description("是否自动接收通讯帧")]
        public bool AutoReceive { get; set; }

        [Description("通讯尝试的次数")]
        public int AttemptTimes { get; set; }

        [Browsable(true), Description("在自动接收模式下收到DLT645完整帧的时触发")]
        public event RSDLT645_ReceiveHandler OnReceive;

        public RSCommDLT645()
        {
            WaitTimeout  = 5000; // 5s
            AutoReceive  = false;
            AttemptTimes = 1;

            Serial = new BelnoRel.Serial.RSSerial();
            Serial.BaudRate = 9600;
            Serial.Parity   = Parity.Even;
            Serial.DataReceived += OnSerialComm;
        }

        /// <summary>
        /// Returns the offset of the first complete, checksum-valid frame in the buffer, or -1. A
        /// frame has 0x68 at offsets 0 and 7, a length byte L at offset 9, the checksum at 10+L and
        /// 0x16 at 11+L, so it spans L+12 bytes.
        /// </summary>
        private int has645()
        {
            for (int i = 0; i < m_rxLen; i++)
            {
                // Stops once the length byte at i+9 would lie past the received data; with 9 bytes
                // buffered, i=0 already exits.
                if (i + 9 >= m_rxLen) break;

                // Index of the expected end byte; L=4 at i=0 gives 15, and iEnd < m_rxLen requires
                // the whole frame to have arrived.
                int iEnd = i + m_rxBuf[i + 9] + 11;
                if (m_rxBuf[i] == 0x68 && m_rxBuf[i + 7] == 0x68 && iEnd < m_rxLen && m_rxBuf[iEnd] == 0x16)
                {
                    // The checksum covers the L+10 bytes from the first 0x68 through the data and
                    // is compared with the byte just before the end byte.
                    if (RSTools.CalcCS(m_rxBuf, i, m_rxBuf[i + 9] + 10) != m_rxBuf[i + m_rxBuf[i + 9] + 10])
                    { // check sum error
                        // On a bad checksum, everything up to and including that frame is dropped,
                        // leading noise too, and the scan starts again on what is left.
                        int iPkgLen = m_rxBuf[i + 9] + 12;
                        Buffer.BlockCopy(m_rxBuf, i + iPkgLen, m_rxBuf, 0, m_rxLen - (i + iPkgLen));
                        m_rxLen -= (i + iPkgLen);
                        Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
                        return has645();
                    }

                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns a frame offset as soon as one is buffered, otherwise reads more bytes until
        /// WaitTimeout milliseconds pass. The result of WaitForData is taken as the count of bytes
        /// to read, and a non-positive result ends the wait with -1.
        /// </summary>
        private int wait645()
        {            
            int iLen  = 0;
            int ipkgs = -1;

            if ((ipkgs = has645()) >= 0) return ipkgs;

            int beginTime = Environment.TickCount;
            while (Environment.TickCount - beginTime < WaitTimeout)
            {
                if ((iLen = Serial.WaitForData(WaitTimeout)) <= 0) return -1;

                // Data that would overflow the 1024-byte buffer discards everything received and
                // fails the wait rather than writing past the end.
                if (iLen + m_rxLen > BUFFER_SIZE)
                {
                    ClearBuffer();
                    return -1;
                }

                Serial.Read(m_rxBuf, m_rxLen, iLen);
                m_rxLen += iLen;

                if ((ipkgs = has645()) >= 0) return ipkgs;
            }

            return -1;
        }

        /// <summary>
        /// Fills the frame from the bytes at iStart; Data receives no more than DLen bytes and no
        /// more than its own capacity.
        /// </summary>
        private void parse645(RSFrame645 frame, byte[] srcBuf, int iStart)
        {
            // Address bytes arrive low byte first, so they are emitted from offset 6 down to 1;
            // bytes 01 02 03 04 05 06 give "060504030201".
            frame.Address = srcBuf[iStart + 6].ToString("X2") + srcBuf[iStart + 5].ToString("X2") + srcBuf[iStart + 4].ToString("X2") +
                            srcBuf[iStart + 3].ToString("X2") + srcBuf[iStart + 2].ToString("X2") + srcBuf[iStart + 1].ToString("X2");

            frame.CtrlWord = srcBuf[iStart + 8];
            frame.DLen     = srcBuf[iStart + 9];
            for (int i = 0; i < frame.DLen && i < frame.Data.Length; i++)
            {
                if (frame.Handle33)
                {
                    // With Handle33 each data byte has 0x33 subtracted, wrapping in byte
                    // arithmetic: 0x35 becomes 0x02, 0x10 becomes 0xDD.
                    frame.Data[i] = (byte)(srcBuf[10 + i + iStart] - 0x33);
                }
                else
                {
                    frame.Data[i] = srcBuf[10 + i + iStart];
                }
            }
        }

        public void ClearBuffer()
        {
            Array.Clear(m_rxBuf, 0, BUFFER_SIZE);
            m_rxLen = 0;
        }

        public void Send(RSFrame645 txFrame)
        {
            int iLen = txFrame.ToBuffer(m_txBuf, 0);
            this.Serial.Write(m_txBuf, 0, iLen);
        }

        public RSFrame645 Recv()
        {
            RSFrame645 rxFrame = null;

            // Starts from an empty buffer, so bytes left from earlier traffic can't be taken as
            // the reply.
            ClearBuffer();

            int ipkgs = wait645();
            if (ipkgs >= 0)
            {
                rxFrame = new RSFrame645();
                parse645(rxFrame, m_rxBuf, ipkgs);

                // Drops the frame and any noise before it; with the frame at offset 3 and DLen 4,
                // 19 bytes are removed and the rest shifted to the front.
                int iPkgLen = rxFrame.DLen + 12;
                Buffer.BlockCopy(m_rxBuf, ipkgs + iPkgLen, m_rxBuf, 0, m_rxLen - (ipkgs + iPkgLen));
                m_rxLen -= ipkgs + iPkgLen;
                Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
            }

            return rxFrame;
        }

        /// <summary>
        /// Sends the request and waits for a reply, resending up to AttemptTimes times, each try
        /// waiting up to WaitTimeout. Returns null if no attempt yields a frame or if AttemptTimes
        /// is zero or less.
        /// </summary>
        public RSFrame645 Comm(RSFrame645 txFrame)
        {
            RSFrame645 rxFrame = null;

            ClearBuffer();

            for (int i = 0; i < AttemptTimes; i++)
            {
                Send(txFrame);
                rxFrame = Recv();

                if (rxFrame != null) break;
            }

            return rxFrame;
        }

        /// <summary>
        /// Handler for the port's DataReceived event; drains available bytes and raises OnReceive
        /// for each complete frame, looping until no full frame remains in the buffer.
        /// </summary>
        private void OnSerialComm(object sender, SerialDataReceivedEventArgs e)
        {
            // When off, incoming bytes stay in the port for Recv to read.
            if (AutoReceive == false)
                return;

            int iLen = 0;
            int ipkgs = -1;

            while (true)
            {
                iLen = Serial.BytesToRead;
                // Unlike wait645, reaching exactly 1024 bytes here also clears the buffer and
                // drops the pending data.
                if (iLen + m_rxLen >= BUFFER_SIZE)
                {
                    ClearBuffer();
                    return;
                }

                Serial.Read(m_rxBuf, m_rxLen, iLen);
                m_rxLen += iLen;

                if ((ipkgs = has645()) < 0)
                {
                    return;
                }

                RSFrame645 frm = new RSFrame645();
                parse645(frm, m_rxBuf, ipkgs);

                int iPkgLen = frm.DLen + 12;
                Buffer.BlockCopy(m_rxBuf, ipkgs + iPkgLen, m_rxBuf, 0, m_rxLen - (ipkgs + iPkgLen));
                m_rxLen -= ipkgs + iPkgLen;
                Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);

                // The frame is already removed from the buffer before subscribers run, so they
                // receive a separate object.
                if (this.OnReceive != null)
                    this.OnReceive(this, frm);

            }
        }
    }
}
