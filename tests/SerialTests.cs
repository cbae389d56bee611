/*
 * Tests RSSerial against the pty's far end, which is opened as a plain SerialPort. Covered are
 * ReadWait and its early end by Stop, WaitForData, DataReceived gated by EnabledDataReceived, the
 * Info text, and the port list ShowConfig hands to the grid. The constructor opens both ends for
 * each test and discards stale input; Dispose closes both.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelnoRel.Serial;
using Xunit;

namespace BelnoRel.Tests
{
    public class SerialTests : IClassFixture<PtyPair>, IDisposable
    {
        private readonly RSSerial m_serial;
        private readonly SerialPort m_far;

        public SerialTests(PtyPair pty)
        {
            m_serial = new RSSerial();
            m_serial.PortName = pty.Lib;
            m_serial.Open();
            m_serial.DiscardInBuffer();
            m_far = pty.OpenMeterEnd();
        }

        public void Dispose()
        {
            m_serial.Close();
            m_far.Close();
        }

        [Fact]
        public void ReadWaitReturnsTheBytesInOrderAndZeroOnTimeout()
        {
            m_far.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            byte[] buf = new byte[8];
            // ReadWait stores from offset 1 and returns the count read. Bytes outside positions 1
            // to 4 stay 0.
            Assert.Equal(4, m_serial.ReadWait(buf, 1, 4, 2000));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0, 0, 0 }, buf);

            // With nothing sent, ReadWait returns 0 once its 100 ms timeout passes.
            Assert.Equal(0, m_serial.ReadWait(buf, 0, 1, 100));
        }

        [Fact]
        public void StopEndsALongReadWait()
        {
            bool done = false;
            // Stop is called every 50 ms until ReadWait has returned, so even a Stop that lands
            // before the wait begins is followed by another one.
            Thread stopper = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(50);
                    m_serial.Stop();
                }
            });
            stopper.Start();
            DateTime start = DateTime.Now;
            int n = m_serial.ReadWait(new byte[4], 0, 4, 60000);
            Volatile.Write(ref done, true);
            stopper.Join();

            Assert.Equal(0, n);
            // Returning well under the 60 s timeout shows that Stop, not the timeout, ended the
            // wait.
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void WaitForDataReturnsTheBufferedCount()
        {
            m_far.Write(new byte[] { 9, 8, 7 }, 0, 3);
            Thread.Sleep(100);
            // WaitForData returns the buffered count without reading it, so BytesToRead still
            // shows all 3 bytes.
            Assert.Equal(3, m_serial.WaitForData(2000));
            Assert.Equal(3, m_serial.BytesToRead);
        }

        [Fact]
        public void DataReceivedRunsOnlyWhileEnabled()
        {
            int calls = 0;
            m_serial.DataReceived += (s, e) => calls++;

            // The handler runs before EnabledDataReceived has been touched.
            PtyPair.RaiseDataReceived(m_serial);
            Assert.Equal(1, calls);

            m_serial.EnabledDataReceived = false;
            PtyPair.RaiseDataReceived(m_serial);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void InfoDescribesTheOpenPort()
        {
            m_serial.BaudRate = 2400;
            m_serial.Parity = Parity.Even;
            // Info joins the port name, baud rate, parity, data bits and stop bits with commas.
            Assert.Equal(m_serial.PortName + ",2400,Even,8,One", m_serial.Info());
        }

        [Fact]
        public void ShowConfigHandsThePortNamesToTheGrid()
        {
            // A stale value shows that ShowConfig replaces the list instead of leaving it as it
            // was.
            RSStringConverter.PropertyStringList = new string[] { "stale" };
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Closes every open form, so the modal ShowConfig call returns.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    f.Close();
            };
            timer.Start();
            m_serial.ShowConfig();
            timer.Stop();

            string[] names = SerialPort.GetPortNames();
            Assert.Equal(names, RSStringConverter.PropertyStringList);
            TypeConverter converter = TypeDescriptor.GetProperties(m_serial)["PortName"].Converter;
            Assert.IsType<RSStringConverter>(converter);
            // The PortName property's converter offers the same names as standard values.
            Assert.Equal(names, converter.GetStandardValues().Cast<string>());
        }
    }
}
