using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace BelnoRel.Tests
{
    /// <summary>
    /// A serial cable for the tests: socat links a pty pair in a temporary folder, Lib for the
    /// library's port and Meter for the other end. The pair lives as long as the test class.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        public readonly string Lib;
        public readonly string Meter;
        private readonly string m_dir;
        private readonly Process m_socat;

        public PtyPair()
        {
            m_dir = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_dir);
            Lib = Path.Combine(m_dir, "ttyS-lib");
            Meter = Path.Combine(m_dir, "ttyS-meter");
            m_socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + Lib + " pty,raw,echo=0,link=" + Meter) { UseShellExecute = false });
            for (int i = 0; i < 250 && !(File.Exists(Lib) && File.Exists(Meter)); i++)
                Thread.Sleep(20);
        }

        /// <summary>
        /// Opens the far end as a plain port, for tests that play the meter themselves.
        /// </summary>
        public SerialPort OpenMeterEnd()
        {
            SerialPort port = new SerialPort(Meter, 9600);
            port.ReadTimeout = 2000;
            port.Open();
            return port;
        }

        /// <summary>
        /// Mono never raises DataReceived itself; this plays the host's part, as a driver would
        /// once bytes are waiting.
        /// </summary>
        public static void RaiseDataReceived(SerialPort port)
        {
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new Type[] { typeof(SerialDataReceivedEventArgs) }, null)
                .Invoke(port, new object[] { args });
        }

        public void Dispose()
        {
            if (!m_socat.HasExited)
                m_socat.Kill();
            m_socat.WaitForExit();
            Directory.Delete(m_dir, true);
        }
    }
}
