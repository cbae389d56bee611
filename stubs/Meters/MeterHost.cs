// Part of the meter stand-ins (device stand-ins, not real meters): puts a meter on a line.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Meters
{
    /// <summary>
    /// A meter's protocol side: bytes from the line go to Feed, answers go out through Send.
    /// </summary>
    public abstract class Meter
    {
        protected readonly List<byte> Rx = new List<byte>();
        public Action<byte[]> Send;

        public void Feed(byte[] buf, int len)
        {
            for (int i = 0; i < len; i++)
                Rx.Add(buf[i]);
            Process();
        }

        /// <summary>Forgets what a link held, as a new connection starts.</summary>
        public virtual void Reset()
        {
            Rx.Clear();
        }

        protected abstract void Process();
    }

    /// <summary>
    /// Runs a meter on a serial port, or on a TCP port of 127.0.0.1 (one connection at a time),
    /// in a thread of its own until disposed.
    /// </summary>
    public sealed class MeterHost : IDisposable
    {
        private volatile bool m_running = true;
        private Thread m_thread;
        private SerialPort m_serial;
        private TcpListener m_listener;

        /// <summary>The TCP port listened on; 0 on a serial port.</summary>
        public int Port { get; private set; }

        public static MeterHost Serial(string portName, Meter meter)
        {
            MeterHost host = new MeterHost();
            host.m_serial = new SerialPort(portName, 9600);
            host.m_serial.ReadTimeout = 100;
            host.m_serial.Open();
            meter.Send = b => host.m_serial.Write(b, 0, b.Length);
            host.Start(() =>
            {
                byte[] buf = new byte[1024];
                while (host.m_running)
                {
                    int n;
                    try
                    {
                        n = host.m_serial.Read(buf, 0, buf.Length);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    meter.Feed(buf, n);
                }
            });
            return host;
        }

        /// <summary>Port 0 takes a free port; Port then tells which.</summary>
        public static MeterHost Tcp(int port, Meter meter)
        {
            MeterHost host = new MeterHost();
            host.m_listener = new TcpListener(IPAddress.Loopback, port);
            host.m_listener.Start();
            host.Port = ((IPEndPoint)host.m_listener.LocalEndpoint).Port;
            host.Start(() =>
            {
                byte[] buf = new byte[4096];
                while (host.m_running)
                {
                    if (!host.m_listener.Pending())
                    {
                        Thread.Sleep(20);
                        continue;
                    }
                    using (Socket client = host.m_listener.AcceptSocket())
                    {
                        meter.Reset();
                        meter.Send = b => client.Send(b);
                        try
                        {
                            while (host.m_running)
                            {
                                if (!client.Poll(100000, SelectMode.SelectRead))
                                    continue;
                                int n = client.Receive(buf);
                                if (n <= 0)
                                    break;
                                meter.Feed(buf, n);
                            }
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
            });
            return host;
        }

        private void Start(ThreadStart loop)
        {
            m_thread = new Thread(loop) { IsBackground = true };
            m_thread.Start();
        }

        public void Join()
        {
            m_thread.Join();
        }

        public void Dispose()
        {
            m_running = false;
            m_thread.Join();
            if (m_serial != null)
                m_serial.Close();
            if (m_listener != null)
                m_listener.Stop();
        }
    }
}
