/*
 * Wraps a serial port so its data-arrival notifications pass through a switch, and adds polling
 * waits that either pump or skip the Windows Forms message loop. The constructor hooks the base
 * port's DataReceived to a private forwarder, which raises this class's own DataReceived only
 * while EnabledDataReceived is true. ReadWait and WaitForData turn forwarding off for the length
 * of the wait and restore the earlier setting on return, so a handler does not take bytes a waiter
 * is counting. Stop ends a running wait, and ShowConfig edits the port's settings in a property
 * grid dialog.
 */
using System;
using System.IO.Ports;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;

namespace BelnoRel.Serial
{
    public class RSSerial : SerialPort
    {
        /// <summary>
        /// Offers the names SerialPort.GetPortNames reports when the list is opened as a closed
        /// drop-down, so a property grid accepts only those names.
        /// </summary>
        public class RSPortNameList : StringConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new TypeConverter.StandardValuesCollection(SerialPort.GetPortNames());
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }
        }

        [Browsable(true)]
        [TypeConverter(typeof(BelnoRel.RSStringConverter))]
        [DefaultValue("COM1")]
        [System.Diagnostics.MonitoringDescription("PortName")]
        new public string PortName
        {
            get { return base.PortName; }
            set { base.PortName = value; }
        }


        [Description("在需要等待的操作中是否阻塞消息循环。 默认 false")]
        public bool Blocking { get; set; }
        [Description("是否允许触发DataReceived事件")]
        public bool EnabledDataReceived { get; set; }
        new public event SerialDataReceivedEventHandler DataReceived;
        private bool m_stop=false;

        private void ondata(Object sender, SerialDataReceivedEventArgs e)
        {
            if (EnabledDataReceived)
            {
                if(DataReceived != null)
                    DataReceived(sender, e);
            }
        }
        static private Delegate[] UnloadEvent(RSSerial serial)
        {
            SerialDataReceivedEventHandler comp = (SerialDataReceivedEventHandler)serial.GetType().BaseType.GetField("DataReceived", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(serial);
            if (comp == null) return null;
            Delegate[] dl = comp.GetInvocationList();
            if (dl.Length == 0) return null;
            foreach (Delegate d in dl)
                serial.DataReceived -= (SerialDataReceivedEventHandler)d;
            return dl;
        }
        static private void LoadEvent(RSSerial serial,Delegate[] dl)
        {
            if (dl == null) return;
            foreach (Delegate d in dl)
                serial.DataReceived += (SerialDataReceivedEventHandler)d;
        }

        public RSSerial()
        {
            Blocking = false;
            EnabledDataReceived = true;
            base.DataReceived += new SerialDataReceivedEventHandler(ondata);
        }
        public void Stop()
        {
            m_stop = true;
        }
        /// <summary>
        /// Polls BytesToRead every 20 ms until at least count bytes are buffered, then reads them
        /// into buf at offest and returns Read's result, or returns 0 on timeout or Stop. Only
        /// sleep time is counted and the loop runs while total &lt;= timeout, so timeout 100 allows
        /// six sleeps (120 ms), and a negative timeout returns 0 at once.
        /// </summary>
        public int ReadWait(byte[] buf, int offest, int count, int timeout)
        {
            int total = 0;
            bool ed = this.EnabledDataReceived;

            this.EnabledDataReceived = false;
            // Cleared on entry, so a Stop made before the wait has no effect; it must come during
            // the wait, from another thread or from a handler run by DoEvents.
            m_stop = false;
            while (total <= timeout)
            {

                if (m_stop)
                    break;
                if (this.BytesToRead >= count)
                {
                    this.EnabledDataReceived = ed;
                    return this.Read(buf, offest, count);
                }
                // With Blocking false, queued window messages are handled here, so UI events,
                // including one that calls Stop, can run mid-wait.
                if (!Blocking)
                    Application.DoEvents();
                Thread.Sleep(20);
                total += 20;
                
                if (this.BytesToRead >= count)
                {
                    this.EnabledDataReceived = ed;
                    return this.Read(buf, offest, count);
                }
            }
            this.EnabledDataReceived = ed;
            return 0;

        }
        /// <summary>
        /// Same loop as ReadWait, but returns the BytesToRead count as soon as any byte is
        /// buffered, without reading it.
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
                if (this.BytesToRead>0)
                {
                    this.EnabledDataReceived = ed;
                    return this.BytesToRead;
                }
                if (!Blocking)
                    Application.DoEvents();
                Thread.Sleep(20);
                total += 20;
                
                if (this.BytesToRead >0)
                {
                    this.EnabledDataReceived = ed;
                    return this.BytesToRead;
                }
            }
            this.EnabledDataReceived = ed;
            return 0;

        }
        public void ShowConfig()
        {
            FormConfig fc = new FormConfig();
            // Fills the shared converter list with the current port names before the grid opens,
            // so the PortName drop-down shows present ports.
            RSStringConverter.PropertyStringList = System.IO.Ports.SerialPort.GetPortNames();
            fc.Text = "RSSerial Config";
            fc.pg.SelectedObject = this;
            fc.ShowDialog();
            fc.Dispose();
        }
        public string Info()
        {
            // Example result: "COM1,9600,None,8,One".
            return (this.PortName + "," + this.BaudRate.ToString() + "," + this.Parity.ToString() + "," + this.DataBits.ToString() + "," + this.StopBits.ToString());
        }
    }
}
