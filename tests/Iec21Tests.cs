/*
 * Tests RSIEC62056_21 over the fixture's pty against an Iec21Meter. Covered are readout mode
 * parsed into RSDataMsg, a programming session with read, write, block write and execute, the
 * OnComm trace, the failure paths, and ShowConfig. The constructor subscribes OnComm on each new
 * instance, and m_comm records every traced message with its direction. Dispose closes the port,
 * while several tests assert that the library has already closed it after a readout, a failed
 * ProgBegin or ProgEnd.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using BelnoRel.IEC62056_21;
using Meters;
using Xunit;

namespace BelnoRel.Tests
{
    public class Iec21Tests : IClassFixture<PtyPair>, IDisposable
    {
        /// <summary>
        /// Control characters used to build the expected programming replies.
        /// </summary>
        private const string STX = "\u0002", ETX = "\u0003", EOT = "\u0004";
        private readonly PtyPair m_pty;
        private readonly RSIEC62056_21 m_iec = new RSIEC62056_21();
        /// <summary>
        /// Each entry is the message text as OnComm formats it, and true for a sent message.
        /// </summary>
        private readonly List<Tuple<string, bool>> m_comm = new List<Tuple<string, bool>>();

        public Iec21Tests(PtyPair pty)
        {
            m_pty = pty;
            m_iec.Serial.PortName = pty.Lib;
            m_iec.OnComm += (s, msg, tx) => m_comm.Add(Tuple.Create(msg, tx));
        }

        public void Dispose()
        {
            m_iec.Serial.Close();
        }

        [Fact]
        public void DataReadoutGivesTheDataMessageLineByLine()
        {
            List<string> groups = new List<string>();
            // With this set, each data line of the readout is raised through OnDataGroup and
            // collected in groups.
            m_iec.MsgDisplayGroup = true;
            m_iec.OnDataGroup += (s, g) => groups.Add(g);
            string msg = "";
            using (MeterHost.Serial(m_pty.Meter, new Iec21Meter()))
                Assert.True(m_iec.DataReadout(ref msg));

            RSDataMsg dm = m_iec.PickDataMsg(msg);
            // Indices start at 0. The 0.0.0 line, which the group list shows first, is index 0, so
            // the energy line is index 1.
            Assert.Equal(4, dm.GetCount());
            Assert.Equal("1.8.0(012345.6*kWh)", dm.GetGroup(1));
            Assert.Equal("1.8.0", dm.GetDI(1));
            Assert.Equal("012345.6", dm.GetValue(1));
            Assert.Equal("kWh", dm.GetUnit(1));
            // The unit is the text after '*' inside the parentheses; index 2 is the 32.7.0 line.
            Assert.Equal("V", dm.GetUnit(2));

            dm.AddBlock("C.90.1(ABC)");
            dm.Add("0.9.1(120000)");
            // AddBlock and Add each add one group, taking the count from 4 to 6. Add's group lands
            // at index 5.
            Assert.Equal(6, dm.GetCount());
            Assert.Equal("0.9.1", dm.GetDI(5));
            Assert.Equal("120000", dm.GetValue(5));
            Assert.Equal(new[] { "0.0.0(12345678)", "1.8.0(012345.6*kWh)", "32.7.0(229.8*V)" }, groups.Take(3));
            // DataReadout closes the port itself when it finishes.
            Assert.False(m_iec.Serial.IsOpen);
        }

        [Fact]
        public void ProgrammingSessionReadsWritesAndEnds()
        {
            string value = "";
            using (MeterHost.Serial(m_pty.Meter, new Iec21Meter()))
            {
                m_iec.Password = "00000000";
                Assert.True(m_iec.ProgBegin());
                // The reply comes back framed by STX and ETX, and the identifier's leading space
                // is accepted.
                Assert.True(m_iec.ProgRead(" 1.8.0()", ref value));
                Assert.Equal(STX + "1.8.0(012345.6*kWh)" + ETX, value);

                Assert.True(m_iec.ProgWrite(" 32.7.0(231.0*V)"));
                Assert.True(m_iec.ProgRead("32.7.0()", ref value));
                Assert.Equal(STX + "32.7.0(231.0*V)" + ETX, value);

                Assert.True(m_iec.ProgRead("C.90.1()", ref value));
                // The long value arrives in two blocks, the first ending in EOT and the last in
                // ETX. ProgRead returns them joined.
                Assert.Equal(STX + "C.90.1(ABCDEFGHIJKLMNOPQRSTUVWXYZ012345)" + EOT + STX + "(6789abcdefghij)" + ETX, value);

                Assert.True(m_iec.ProgWriteBlock("C.90.1(XYZ)"));
                Assert.True(m_iec.ProgExec("C.2.1()"));
                m_iec.ProgEnd();
            }
            // The last traced frame is the session-ending B0 message, with control characters
            // shown by their names in brackets.
            Assert.StartsWith("[SOH]B0[ETX][BCC=", m_comm.Last().Item1);
            Assert.False(m_iec.Serial.IsOpen);
        }

        [Fact]
        public void OnCommShowsFramesInAsciiFormat()
        {
            string value = "";
            using (MeterHost.Serial(m_pty.Meter, new Iec21Meter()))
            {
                Assert.True(m_iec.ProgBegin());
                m_comm.Clear();
                Assert.True(m_iec.ProgRead("0.0.0()", ref value));
                m_iec.ProgEnd();
            }
            // The BCC is shown in hex after the frame. Entry 0 is the sent request and entry 1 the
            // meter's reply.
            Assert.Equal(Tuple.Create("[SOH]R2[STX]0.0.0()[ETX][BCC=50]", true), m_comm[0]);
            Assert.Equal(Tuple.Create("[STX]0.0.0(12345678)[ETX][BCC=3A]", false), m_comm[1]);
        }

        [Fact]
        public void WrongPasswordAndUnknownIdentifierFail()
        {
            string value = "";
            using (MeterHost.Serial(m_pty.Meter, new Iec21Meter()))
            {
                m_iec.Password = "99999999";
                Assert.False(m_iec.ProgBegin());
                // A refused password also leaves the port closed.
                Assert.False(m_iec.Serial.IsOpen);

                m_iec.Password = "00000000";
                Assert.True(m_iec.ProgBegin());
                Assert.False(m_iec.ProgRead("9.9.9()", ref value));
                // An identifier the meter does not know makes the read fail with
                // RS_ERROR_PROTOCOL.
                Assert.Equal("RS_ERROR_PROTOCOL", m_iec.LastErrorMsg);
            }
        }

        [Fact]
        public void DataReadoutFailsOnAMessageWithoutDataAndOnTimeout()
        {
            string msg = "x";
            Iec21Meter meter = new Iec21Meter();
            // With an empty table the meter sends a message with no data lines. The readout fails
            // and still resets msg to "".
            meter.Table.Clear();
            using (MeterHost.Serial(m_pty.Meter, meter))
                Assert.False(m_iec.DataReadout(ref msg));
            Assert.Equal("RS_ERROR_PROTOCOL", m_iec.LastErrorMsg);
            Assert.Equal("", msg);

            msg = "x";
            m_iec.MsgTimeout = 200;
            // No meter is attached now, so the readout times out after 200 ms and msg is cleared
            // again.
            Assert.False(m_iec.DataReadout(ref msg));
            Assert.Equal("RS_ERROR_TIMEOUT", m_iec.LastErrorMsg);
            Assert.Equal("", msg);
            using (SerialPort far = m_pty.OpenMeterEnd())
                far.ReadExisting();   // the unanswered request, not for the next test's meter
        }

        [Fact]
        public void ShowConfigShowsTheComponentInTheGrid()
        {
            object shown = null;
            // A Windows Forms timer ticks through the message loop that ShowConfig's form pumps.
            // It closes every open FormConfig and records the object its property grid shows.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (FormConfig f in Application.OpenForms.OfType<FormConfig>().ToArray())
                {
                    shown = f.pg.SelectedObject;
                    f.Close();
                }
            };
            timer.Start();
            m_iec.ShowConfig();
            timer.Stop();
            // The grid must show this very instance, not a copy.
            Assert.Same(m_iec, shown);
        }
    }
}
