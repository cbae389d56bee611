/*
 * Tests the RSDLMS client against an in-process DlmsMeter. The meter is served by MeterHost over
 * TCP, with wrapper or HDLC framing, or over a pty serial pair, and one test uses a raw listener
 * that plays a misbehaving meter. Most tests get their link through Net, which starts a host on a
 * free port and points the shared m_dlms at it; Dispose then releases the association and disposes
 * the host. Get reads attribute 2, and Decode checks that the decoder consumes exactly
 * DataRegionLen bytes. Put encodes a value into an object's data region for set and action calls.
 * The last test checks RSCosemData encoding and decoding with no link at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelnoRel.DLMS;
using Meters;
using Xunit;

namespace BelnoRel.Tests
{
    public class DlmsTests : IDisposable
    {
        /// <summary>
        /// Set only by Net, so it stays null in tests that never call Net; Dispose checks for that.
        /// </summary>
        private MeterHost m_host;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh client.
        /// </summary>
        private readonly RSDLMS m_dlms = new RSDLMS();

        public void Dispose()
        {
            // Runs after every test, including those that never opened an association or whose
            // open failed.
            m_dlms.CosemRelese();
            if (m_host != null)
                m_host.Dispose();
        }

        /// <summary>
        /// Port 0 lets the host pick a free port, which is read back into m_dlms.Port. The same
        /// flag chooses both the meter's framing and the client's interface, so the two always
        /// match.
        /// </summary>
        private RSDLMS Net(bool wrapper, bool gateway = false)
        {
            m_host = MeterHost.Tcp(0, new DlmsMeter(wrapper));
            m_dlms.Media = RSMediaType.Net;
            m_dlms.Interface = wrapper ? RSInterfaceType.WRAPPER : RSInterfaceType.HDLC;
            m_dlms.UseGateway = gateway;
            m_dlms.Host = "127.0.0.1";
            m_dlms.Port = m_host.Port;
            return m_dlms;
        }

        /// <summary>
        /// The tests pass an attribute number as index for get, set and list calls, and a method
        /// number for CosemAction.
        /// </summary>
        private static RSCosemObject Obj(ushort classId, string obis, int index)
        {
            return new RSCosemObject { ClassID = classId, OBIS = obis, Index = index };
        }

        private static RSCosemData Decode(RSCosemObject obj)
        {
            RSCosemData data = new RSCosemData();
            // Asserting the consumed count equals DataRegionLen makes a short decode, or bytes
            // left over, fail the test instead of passing silently.
            Assert.Equal(obj.DataRegionLen, data.BufferToData(obj.DataRegion.Take(obj.DataRegionLen).ToArray()));
            return data;
        }

        /// <summary>
        /// Always reads attribute 2. On failure the assert message is the client's LastErrorMsg.
        /// </summary>
        private static RSCosemData Get(RSDLMS dlms, ushort classId, string obis)
        {
            RSCosemObject obj = Obj(classId, obis, 2);
            Assert.True(dlms.CosemGet(obj), dlms.LastErrorMsg);
            return Decode(obj);
        }

        private static void Put(RSCosemObject obj, RSCosemData data)
        {
            // Storing the encoded length makes CosemSet and CosemAction send exactly the bytes
            // DataToBuffer wrote.
            obj.DataRegionLen = data.DataToBuffer(obj.DataRegion);
        }

        [Fact]
        public void WrapperGetsTheEnergyRegisterAndReleases()
        {
            RSDLMS dlms = Net(true);
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            RSCosemData energy = Get(dlms, 3, DlmsMeter.Energy);
            Assert.Equal(RSDLMSDataType.FDLMS_DATA_TYPE_UINT32, energy.DataType);
            // 123456 is the value DlmsMeter serves before any set or reset.
            Assert.Equal(123456, energy.Value);
            dlms.CosemRelese();
            // A null LastErrorMsg after release shows the release exchange raised no error.
            Assert.Null(dlms.LastErrorMsg);
        }

        [Fact]
        public void SetThenGetReturnsTheNewValue()
        {
            RSDLMS dlms = Net(true);
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            RSCosemObject obj = Obj(3, DlmsMeter.Energy, 2);
            // TypeLen 4 is the byte width of the UINT32 value.
            Put(obj, new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_UINT32, TypeLen = 4, Value = 654321 });
            Assert.True(dlms.CosemSet(obj), dlms.LastErrorMsg);
            Assert.Equal(654321, Get(dlms, 3, DlmsMeter.Energy).Value);
        }

        [Fact]
        public void GetWithListGivesValuesAndAccessResults()
        {
            RSDLMS dlms = Net(true);
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            // The middle object is an OBIS the meter does not know, and the third asks for
            // attribute 3 rather than 2.
            List<RSCosemObject> list = new List<RSCosemObject> { Obj(1, DlmsMeter.SerialNumber, 2), Obj(3, "1.0.2.8.0.255", 2), Obj(3, DlmsMeter.Energy, 3) };
            // The call as a whole succeeds even though one item fails; each item carries its own
            // AccessResult.
            Assert.True(dlms.CosemGetWithList(list), dlms.LastErrorMsg);
            Assert.Equal(0, list[0].AccessResult);
            Assert.Equal("SN000001", Encoding.ASCII.GetString((byte[])Decode(list[0]).Value));
            // The unknown object gets access result 4, while its neighbours in the same request
            // get 0.
            Assert.Equal(4, list[1].AccessResult);
            Assert.Equal(0, list[2].AccessResult);
            Assert.Equal(2, Decode(list[2]).StructValue.Count);
        }

        [Fact]
        public void ActionsResetTheRegisterAndAnswerTheChallenge()
        {
            RSDLMS dlms = Net(true);
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            // Method 1 on the register resets its value, which the following get sees as 0.
            Assert.True(dlms.CosemAction(Obj(3, DlmsMeter.Energy, 1)), dlms.LastErrorMsg);
            Assert.Equal(0, Get(dlms, 3, DlmsMeter.Energy).Value);

            RSCosemObject hls = Obj(15, DlmsMeter.Association, 1);
            byte[] password = Encoding.ASCII.GetBytes("12345678");
            // The password goes in as the action's parameter, and the meter's reply replaces the
            // data region, which is decoded just below.
            Put(hls, new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING, TypeLen = 8, Value = password });
            Assert.True(dlms.CosemAction(hls), dlms.LastErrorMsg);
            Assert.Equal(password, (byte[])Decode(hls).Value);

            // A 2-byte parameter is refused: CosemAction returns false, and the object records
            // access result 3.
            Put(hls, new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING, TypeLen = 2, Value = new byte[] { 1, 2 } });
            Assert.False(dlms.CosemAction(hls));
            Assert.Equal(3, hls.AccessResult);
        }

        [Fact]
        public void GetByDatablocksGivesTheWholeProfile()
        {
            RSDLMS dlms = Net(true);
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            // The long profile needs several datablocks, and Get returns them joined into one
            // array of 12 entries.
            RSCosemData profile = Get(dlms, 7, DlmsMeter.LongProfile);
            Assert.Equal(12, profile.ArrayValue.Count);
            Assert.Equal(110, profile.ArrayValue[11].StructValue[1].Value);
        }

        [Theory]
        [InlineData(RSAuthenLevel.Low)]
        [InlineData(RSAuthenLevel.High)]
        public void AuthenticationChecksThePassword(RSAuthenLevel level)
        {
            RSDLMS dlms = Net(true);
            // The property is used under its own spelling. Both Low and High levels must reject
            // the wrong password and accept the right one.
            dlms.Authentioation = level;
            dlms.Password = "00000000";
            Assert.False(dlms.CosemOpen());
            // The failure surfaces during association, so the message carries the AARQ error
            // prefix.
            Assert.StartsWith("COSEM_ERROR_AARQ", dlms.LastErrorMsg);

            dlms.Password = "12345678";
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            Assert.Equal(123456, Get(dlms, 3, DlmsMeter.Energy).Value);
        }

        [Fact]
        public void HdlcOverTcpGetsASegmentedProfileAndReleases()
        {
            RSDLMS dlms = Net(false);
            // Over HDLC the client addresses the meter by physical address. The next test shows
            // that an answer from another address is refused.
            dlms.PhysicalAddr = 1000;
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            // Over HDLC the short profile arrives in segments, which the client joins into 7
            // entries.
            RSCosemData profile = Get(dlms, 7, DlmsMeter.ShortProfile);
            Assert.Equal(7, profile.ArrayValue.Count);
            dlms.CosemRelese();
            Assert.Null(dlms.LastErrorMsg);
        }

        [Fact]
        public void HdlcAnswerFromAnotherAddressFails()
        {
            // The checksum is computed over bytes 1 to 6, between the opening flag and the
            // checksum field. It is stored low byte first at positions 7 and 8, so the frame
            // passes its check and only the address is wrong.
            byte[] ua = { 0x7E, 0xA0, 0x08, 0x21, 0x00, 0x05, 0x73, 0, 0, 0x7E };   // UA from physical address 2
            ushort fcs = RSTools.CalcFcs(ua, 1, 6);
            ua[7] = (byte)fcs;
            ua[8] = (byte)(fcs >> 8);
            TcpListener meter = new TcpListener(IPAddress.Loopback, 0);
            meter.Start();
            // The fake meter reads the request and sends the foreign UA. It then reads once more,
            // taking whatever the client sends next before the socket is closed.
            Thread answer = new Thread(() =>
            {
                using (Socket s = meter.AcceptSocket())
                {
                    s.Receive(new byte[64]);
                    s.Send(ua);
                    s.Receive(new byte[64]);
                }
            });
            answer.Start();
            m_dlms.Media = RSMediaType.Net;
            m_dlms.Interface = RSInterfaceType.HDLC;
            m_dlms.Host = "127.0.0.1";
            m_dlms.Port = ((IPEndPoint)meter.LocalEndpoint).Port;
            m_dlms.LogicalAddr = 0;
            m_dlms.PhysicalAddr = 1000;
            // Opening fails on the address check alone, with the exact message
            // HDLC_ERROR_ADDRESS!.
            Assert.False(m_dlms.CosemOpen());
            Assert.Equal("HDLC_ERROR_ADDRESS!", m_dlms.LastErrorMsg);
            // The 5-second join makes sure the fake meter's thread has ended before the listener
            // stops.
            Assert.True(answer.Join(5000));
            meter.Stop();
        }

        [Fact]
        public void WrapperWithGatewayOpensAndGets()
        {
            RSDLMS dlms = Net(true, true);
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            Assert.Equal(123456, Get(dlms, 3, DlmsMeter.Energy).Value);
        }

        [Fact]
        public void SerialHdlcOpensAndGets()
        {
            // The usings dispose in reverse order, so the meter host stops before the pty pair
            // goes away.
            using (PtyPair pty = new PtyPair())
            using (MeterHost.Serial(pty.Meter, new DlmsMeter(false)))
            {
                // Net is not called here, so m_host stays null and the client uses its Serial
                // settings.
                m_dlms.Media = RSMediaType.Local;
                m_dlms.Serial.PortName = pty.Lib;
                Assert.True(m_dlms.CosemOpen(), m_dlms.LastErrorMsg);
                Assert.Equal(123456, Get(m_dlms, 3, DlmsMeter.Energy).Value);
                m_dlms.CosemRelese();
                Assert.Null(m_dlms.LastErrorMsg);
            }
        }

        [Fact]
        public void OnCommReportsEachFrame()
        {
            RSDLMS dlms = Net(false);
            List<bool> frames = new List<bool>();
            // The handler is called once for each frame. tx is true for sent frames, and every
            // frame begins with the 0x7E HDLC flag.
            dlms.OnComm += (s, tx, buf, len) => { frames.Add(tx); Assert.Equal(0x7E, buf[0]); };
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            // Opening over HDLC takes two request and answer pairs, so the direction flags
            // alternate.
            Assert.Equal(new[] { true, false, true, false }, frames);
        }

        [Fact]
        public void ClosedPortAndUnknownObjectFail()
        {
            RSDLMS dlms = Net(true);
            // FreePort returns a port whose listener was just stopped, so the connection is
            // refused and the open fails with a message.
            dlms.Port = SocketTests.FreePort();
            Assert.False(dlms.CosemOpen());
            Assert.False(string.IsNullOrEmpty(dlms.LastErrorMsg));

            // The same client opens on the host's real port after the failed attempt.
            dlms.Port = m_host.Port;
            Assert.True(dlms.CosemOpen(), dlms.LastErrorMsg);
            RSCosemObject unknown = Obj(3, "1.0.2.8.0.255", 2);
            Assert.False(dlms.CosemGet(unknown));
            Assert.StartsWith("COSEM GET responsed failed", dlms.LastErrorMsg);
            // A single CosemGet on an unknown object reports the same access result 4 that the
            // list call gave.
            Assert.Equal(4, unknown.AccessResult);
        }

        [Fact]
        public void CosemDataEncodesAndDecodesBack()
        {
            // TypeLen holds the element count for structures and arrays (5 and 2), the byte count
            // for the octet string, and the bit count for the bit string (12 bits carried in 2
            // bytes).
            RSCosemData value = new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_STRUCTURE, TypeLen = 5 };
            RSCosemData array = new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_ARRAY, TypeLen = 2 };
            array.ArrayValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_UINT16, TypeLen = 2, Value = 300 });
            array.ArrayValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_UINT16, TypeLen = 2, Value = 1 });
            value.StructValue.Add(array);
            value.StructValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_UINT32, TypeLen = 4, Value = 65536 });
            value.StructValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING, TypeLen = 3, Value = new byte[] { 1, 2, 3 } });
            value.StructValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_ENUM, TypeLen = 1, Value = (byte)7 });
            value.StructValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_BIT_STRING, TypeLen = 12, Value = new byte[] { 0xAB, 0xC0 } });

            byte[] buf = new byte[64];
            int len = value.DataToBuffer(buf);
            // GetDataBufferLen must predict exactly the number of bytes DataToBuffer writes.
            Assert.Equal(len, value.GetDataBufferLen());
            Assert.Equal(new byte[] { 0x02, 0x05, 0x01, 0x02, 0x12, 0x01, 0x2C, 0x12, 0x00, 0x01, 0x06, 0x00, 0x01, 0x00, 0x00,
                0x09, 0x03, 1, 2, 3, 0x16, 0x07, 0x04, 0x0C, 0xAB, 0xC0 }, buf.Take(len).ToArray());

            RSCosemData back = new RSCosemData();
            // BufferToData returns the number of bytes it consumed, which must be the whole
            // encoding.
            Assert.Equal(len, back.BufferToData(buf.Take(len).ToArray()));
            Assert.Equal(300, back.StructValue[0].ArrayValue[0].Value);
            Assert.Equal(65536, back.StructValue[1].Value);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.StructValue[2].Value);
            Assert.Equal((byte)7, back.StructValue[3].Value);
            Assert.Equal(12, back.StructValue[4].TypeLen);
            Assert.Equal(new byte[] { 0xAB, 0xC0 }, back.StructValue[4].Value);

            // Dropping the last byte makes decoding fail, and failure is reported as 0 consumed
            // bytes.
            Assert.Equal(0, new RSCosemData().BufferToData(buf.Take(len - 1).ToArray()));

            byte[] negative = { 0x05, 0xFF, 0xFF, 0xFE, 0xD4 };
            // Read as a 32-bit two's-complement number, FF FF FE D4 is -300. The decode must keep
            // the sign, and re-encoding must give back the same 5 bytes.
            Assert.Equal(5, back.BufferToData(negative));
            Assert.Equal(-300, back.Value);
            Assert.Equal(5, back.DataToBuffer(buf));
            Assert.Equal(negative, buf.Take(5).ToArray());

            RSCosemData longChild = new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_STRUCTURE, TypeLen = 1 };
            longChild.StructValue.Add(new RSCosemData { DataType = RSDLMSDataType.FDLMS_DATA_TYPE_OCTET_STRING, TypeLen = 255, Value = new byte[255] });
            // 259 is 2 structure header bytes, plus 1 tag byte, 1 length byte and 255 content
            // bytes, matching the layout the expected buffer above shows for the short octet
            // string.
            Assert.Equal(259, longChild.DataToBuffer(new byte[300]));
        }
    }
}
