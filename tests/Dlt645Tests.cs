/*
 * Drives RSCommDLT645 over the pty pair that the class fixture shares between tests. The meter is
 * either a Dlt645Meter behind MeterHost or the far end written to by the test itself. The
 * constructor opens the library's port and discards stale input, and Dispose closes it, so each
 * test starts with an empty buffer although the pty lives across tests. Frame builds a request
 * from an address, a control word and data bytes. WaitBuffered polls until bytes have arrived.
 */
using System;
using System.IO.Ports;
using System.Threading;
using BelnoRel.DLT645;
using Meters;
using Xunit;

namespace BelnoRel.Tests
{
    public class Dlt645Tests : IClassFixture<PtyPair>, IDisposable
    {
        /// <summary>
        /// The meter answers this address. A frame for another address gets no reply, but the all-A
        /// address is answered with this one.
        /// </summary>
        private const string Address = "000000001234";
        private readonly PtyPair m_pty;
        private readonly RSCommDLT645 m_comm = new RSCommDLT645();

        public Dlt645Tests(PtyPair pty)
        {
            m_pty = pty;
            m_comm.Serial.PortName = pty.Lib;
            m_comm.Serial.Open();
            m_comm.Serial.DiscardInBuffer();
            // Some tests lower this to keep their failing calls short.
            m_comm.WaitTimeout = 2000;
        }

        public void Dispose()
        {
            m_comm.Serial.Close();
        }

        private static RSFrame645 Frame(string address, byte ctrl, params byte[] data)
        {
            RSFrame645 frame = new RSFrame645();
            frame.Address = address;
            frame.CtrlWord = ctrl;
            // DLen comes from the data's length, and the bytes are copied into Data from index 0.
            frame.DLen = data.Length;
            data.CopyTo(frame.Data, 0);
            return frame;
        }

        private void WaitBuffered(int count)
        {
            // Waits at most 250 × 20 ms = 5 s and returns early once count bytes are buffered. It
            // does not fail on timeout; the caller's asserts do.
            for (int i = 0; i < 250 && m_comm.Serial.BytesToRead < count; i++)
                Thread.Sleep(20);
        }

        [Fact]
        public void CommReadsTheMetersValue()
        {
            using (MeterHost.Serial(m_pty.Meter, new Dlt645Meter(Address)))
            {
                RSFrame645 reply = m_comm.Comm(Frame(Address, 0x11, 0x00, 0x00, 0x01, 0x00));
                // The reply's control word is the request's 0x11 with 0x80 set.
                Assert.Equal(0x91, reply.CtrlWord);
                Assert.Equal(Address, reply.Address);
                // The reply data repeats the four identifier bytes, followed by the value.
                Assert.Equal("00 00 01 00 56 34 12 00", reply.GetDataString());

                reply = m_comm.Comm(Frame("AAAAAAAAAAAA", 0x11, 0x09, 0x09, 0x09, 0x09));
                // An unknown identifier gets 0xD1 instead of 0x91, and the reply carries the
                // meter's own address although the request used the all-A address.
                Assert.Equal(0xD1, reply.CtrlWord);
                Assert.Equal(Address, reply.Address);
            }
        }

        [Fact]
        public void WriteThenReadReturnsTheWrittenValue()
        {
            using (MeterHost.Serial(m_pty.Meter, new Dlt645Meter(Address)))
            {
                // The write uses control word 0x14, carrying the identifier, 8 zero bytes, then
                // the value bytes 10 23. The reply 0x94 has no data.
                RSFrame645 reply = m_comm.Comm(Frame(Address, 0x14, 0x00, 0x01, 0x01, 0x02, 0, 0, 0, 0, 0, 0, 0, 0, 0x10, 0x23));
                Assert.Equal(0x94, reply.CtrlWord);
                Assert.Equal(0, reply.DLen);

                reply = m_comm.Comm(Frame(Address, 0x11, 0x00, 0x01, 0x01, 0x02));
                // Reading the identifier back returns it followed by exactly the written value.
                Assert.Equal("00 01 01 02 10 23", reply.GetDataString());
            }
        }

        [Fact]
        public void AFrameForAnotherAddressGetsNull()
        {
            using (MeterHost.Serial(m_pty.Meter, new Dlt645Meter(Address)))
            {
                // With a 300 ms wait and two attempts, the unanswered request fails quickly
                // instead of taking the default 2 s per try.
                m_comm.WaitTimeout = 300;
                m_comm.AttemptTimes = 2;
                Assert.Null(m_comm.Comm(Frame("000000009999", 0x11, 0x00, 0x00, 0x01, 0x00)));
            }
        }

        [Fact]
        public void RecvFindsAFrameBehindNoiseAndDropsABadChecksum()
        {
            byte[] buf = new byte[64];
            int len = Frame(Address, 0x91, 0x01, 0x02).ToBuffer(buf, 0);
            using (SerialPort meter = m_pty.OpenMeterEnd())
            {
                // The noise holds 0x68 and 0x16 bytes, so Recv must get past a false frame start
                // before it finds the real frame.
                meter.Write(new byte[] { 0x68, 0x00, 0x16, 0xFE }, 0, 4);
                meter.Write(buf, 0, len);
                RSFrame645 reply = m_comm.Recv();
                Assert.Equal(0x91, reply.CtrlWord);
                Assert.Equal("01 02", reply.GetDataString());

                // The byte before the final end byte is the checksum, so changing it makes the
                // frame fail its check and Recv return null.
                buf[len - 2]++;
                meter.Write(buf, 0, len);
                m_comm.WaitTimeout = 300;
                Assert.Null(m_comm.Recv());

                byte[] again = new byte[2 * len];
                Buffer.BlockCopy(buf, 0, again, 0, len);
                Frame(Address, 0x91, 0x03).ToBuffer(again, len);
                // The second frame has one data byte fewer, so 2 × len - 1 bytes are exactly the
                // bad frame plus the whole good one. Recv must drop the first and return the
                // second.
                meter.Write(again, 0, 2 * len - 1);
                Assert.Equal("03", m_comm.Recv().GetDataString());
            }
        }

        [Fact]
        public void AutoReceiveReadsFramesOnlyWhenOn()
        {
            byte[] buf = new byte[64];
            int len = Frame(Address, 0x91, 0x05).ToBuffer(buf, 0);
            RSFrame645 got = null;
            ManualResetEvent received = new ManualResetEvent(false);
            m_comm.OnReceive += (s, f) => { got = f; received.Set(); };
            using (SerialPort meter = m_pty.OpenMeterEnd())
            {
                meter.Write(buf, 0, len);
                WaitBuffered(len);
                // With AutoReceive still off, raising DataReceived reads nothing, and every byte
                // stays buffered.
                PtyPair.RaiseDataReceived(m_comm.Serial);
                Assert.Null(got);
                Assert.Equal(len, m_comm.Serial.BytesToRead);

                // The host raises the event on a thread of its own. After the frame the handler
                // reads the 0 bytes left, and Mono's Read waits for a byte before it returns that.
                m_comm.AutoReceive = true;
                Thread host = new Thread(() => PtyPair.RaiseDataReceived(m_comm.Serial));
                host.Start();
                Assert.True(received.WaitOne(5000));
                // This byte lets the handler's blocked Read return, so the host thread can end and
                // be joined.
                meter.Write(new byte[] { 0xFE }, 0, 1);
                host.Join();
                Assert.Equal("05", got.GetDataString());
                Assert.Equal(Address, got.Address);
            }
        }
    }
}
