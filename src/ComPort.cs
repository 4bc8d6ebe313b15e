/*
 * Wraps one serial port for the server and keeps a shared list of port names that can be opened.
 * The constructor sets the framing, reads serial-port captions through WMI, test-opens each named
 * port and publishes the ports that opened. WMI arrival and removal watchers compare the system's
 * current port names with the All_ports snapshot, update Ports_name, and rerun the init to refresh
 * that snapshot. Received bytes go into a cyclic buffer, and each byte signals an AutoResetEvent.
 * Renaming the port or changing its baud rate while it is open closes it, applies the value and
 * reopens it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using static GlobalVariables;

namespace Server
{
    public class ComPort : CommunicationType
    {
        public SerialPort Serial_port;
        /// <summary>
        /// Static, so every instance shares them. PC_comports holds names taken from WMI captions,
        /// and Locked_comports holds names that failed the probe or were passed to
        /// Add_new_locked_comport. All_ports is the GetPortNames snapshot from the last init, which
        /// the change handler compares against.
        /// </summary>
        private static List<string> Locked_comports, PC_comports, All_ports;

        #region Port_Parameters
        const int ROBOT_GET_CONFIGURATION_WAIT_TIME = 120;
        public static Mutex com_port_mutex;

        /// <summary>
        /// Instance fields, so each ComPort creates and starts its own arrival and removal
        /// watchers.
        /// </summary>
        ManagementEventWatcher arrival;
        ManagementEventWatcher removal;
        static ManagementEventWatcher configuration_changed;
        static ManagementEventWatcher docking;

        private const Parity PARITY = Parity.None;
        private const byte DATA_BITS = 8;
        private const StopBits STOP_BIT = StopBits.One;
        private const Handshake HAND_SHAKE = Handshake.None;
        private const bool DTR_ENABLE = false;
        private const int WRITE_TIMEOUT = 5000;
        /// <summary>
        /// The number of attempts Open makes when Try_open or Update_port_name calls it.
        /// </summary>
        private const int MAX_CONNECTION_RETRY = 5;
        #endregion

        public enum EventType
        {
            Insertion,
            Removal
        }

        /// <summary>
        /// Available_ports_init must run before Get_available_port_names(PC_comports), because it
        /// creates PC_comports and Locked_comports. It also starts the watchers, but their handler
        /// returns early until Ports_name is assigned below.
        /// </summary>
        public ComPort(AutoResetEvent incoming_byte_auto_reset_event)
        {
            Receive_buffer_cyclic_index = 0;
            Serial_port = new SerialPort();
            // set default parameters
            Serial_port.Parity = PARITY;
            Serial_port.DataBits = DATA_BITS;
            Serial_port.StopBits = STOP_BIT;
            Serial_port.Handshake = HAND_SHAKE;
            Serial_port.DtrEnable = DTR_ENABLE;
            Serial_port.WriteTimeout = WRITE_TIMEOUT;
            Serial_port.WriteTimeout = 500;
            Available_ports_init();

            Ports_name = new List<string>();
            Get_available_port_names(PC_comports);

            Serial_port.WriteTimeout = WRITE_TIMEOUT;
            // A threshold of 1 raises DataReceived whenever at least one byte is waiting.
            Serial_port.ReceivedBytesThreshold = 1;
            Serial_port.DataReceived += new SerialDataReceivedEventHandler(Incoming_Handler);
            Incomming_buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];
            Communication_port = Serial_port;
            Incoming_byte_auto_reset_event = incoming_byte_auto_reset_event;
            Robot_get_configuration_wait_time = ROBOT_GET_CONFIGURATION_WAIT_TIME;

            // Builds a log entry such as "COM1, COM3, ", trailing separator included.
            string PC_comports_add = "";
            foreach (string port in PC_comports)
            {
                PC_comports_add += port + ", ";
            }
            Manager.Add_line_to_log_file("PC Comport", PC_comports_add);

            string Ports_name_add = "";
            foreach (string port in Ports_name)
            {
                Ports_name_add += port + ", ";
            }
            Manager.Add_line_to_log_file("Available Comport", Ports_name_add);
        }

        /// <summary>
        /// Creates PC_comports and Locked_comports anew on each call, so a change event that reruns
        /// this clears names locked by earlier probes.
        /// </summary>
        private void Available_ports_init()
        {
            PC_comports = new List<string>();
            Locked_comports = new List<string>();
            All_ports = SerialPort.GetPortNames().ToList();

            // Queries all Plug and Play entities and keeps only those whose caption contains both
            // "Serial Port" and "COM".
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
            foreach (var queryObj in searcher.Get())
            {
                if (queryObj["Caption"] != null && queryObj["Caption"].ToString().Contains("Serial Port") && queryObj["Caption"].ToString().Contains("COM"))
                {
                    // Takes the text from the last "COM" in the caption, then drops the final
                    // character, so a caption ending "(COM3)" gives "COM3". A caption with "Serial
                    // Port" but no "COM" names no port and is skipped.
                    string port_name = queryObj["Caption"].ToString().Substring(queryObj["Caption"].ToString().LastIndexOf("COM"));
                    port_name = port_name.Remove(port_name.Length - 1);
                    PC_comports.Add(port_name);
                }
            }

            try
            {
                // The watchers are created only on the first call for an instance. Later calls
                // from the change handler reuse them.
                if (arrival == null || removal == null)
                {
                    // In Win32_DeviceChangeEvent, type 1 means configuration changed, 2 device
                    // arrival, 3 device removal and 4 docking.
                    var insertQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
                    var removeQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
                    var configQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 1");
                    var dockingQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 4");
                    arrival = new ManagementEventWatcher(insertQuery);
                    removal = new ManagementEventWatcher(removeQuery);
                    configuration_changed = new ManagementEventWatcher(configQuery);
                    docking = new ManagementEventWatcher(dockingQuery);
                    // WMI raises EventArrived on its own thread, not on the thread that built the
                    // port.
                    arrival.EventArrived += (object o, EventArrivedEventArgs args) =>
                    {
                        RaisePortsChangedIfNecessary(EventType.Insertion, args);
                    };

                    removal.EventArrived += new EventArrivedEventHandler((sender, eventArgs) =>
                    {
                        RaisePortsChangedIfNecessary(EventType.Removal, eventArgs);
                    });

                    // Only the arrival and removal watchers are started.
                    arrival.Start();
                    removal.Start();
                }
            }
            catch (ManagementException err)
            {
                Manager.Catch_exception(err);
            }
        }

        /// <summary>
        /// Works from a set difference, not from the event data. For example, if All_ports is
        /// {COM1, COM3} and the system now lists {COM1, COM3, COM5}, an insertion event gives
        /// ports_added = {COM5}. COM5 is appended to Ports_name without being probed.
        /// </summary>
        private void RaisePortsChangedIfNecessary(EventType eventType, EventArrivedEventArgs event_args)
        {
            try
            {
                List<string> ports_removed = All_ports.Except(SerialPort.GetPortNames().ToList()).ToList();
                List<string> ports_added = SerialPort.GetPortNames().ToList().Except(All_ports).ToList();
                bool dirty = false;
                if (Ports_name == null)
                    return;

                // A difference that does not match the event's type leaves dirty false and
                // All_ports unchanged. A later event of the matching type still sees that
                // difference.
                if (eventType == EventType.Insertion && ports_added.Count != 0)
                {
                    dirty = true;
                    // Every added or removed name is applied, since the re-init below refreshes
                    // All_ports and later events see no difference for them.
                    Ports_name.AddRange(ports_added);
                    Ports_name = Ports_name.Distinct().ToList();
                }
                else if (eventType == EventType.Removal && ports_removed.Count != 0)
                {
                    dirty = true;
                    Ports_name.RemoveAll(port => ports_removed.Contains(port));
                }

                if (dirty)
                {
                    // Refreshes All_ports and PC_comports and clears Locked_comports.
                    Available_ports_init();
                }
            }
            catch (Exception err)
            {
                Manager.Catch_exception(err);
            }
        }

        /// <summary>
        /// Checks each candidate by opening and closing a temporary SerialPort. A name that throws,
        /// for example because the port is in use, goes into Locked_comports. The result replaces
        /// Ports_name and is published with every entry mapped to ConnectionType.Serial_port.
        /// </summary>
        public override List<string> Get_available_port_names(List<string> ports = null)
        {
            List<string> ports_name = new List<string>();
            SerialPort tmp_port = new SerialPort();

            // The candidates are copied, so replacing Ports_name further down does not affect this
            // loop.
            List<string> PortNames = (ports != null) ? new List<string>(ports) : new List<string>(Ports_name);

            foreach (string port_name in PortNames)
            {
                try
                {
                    tmp_port.PortName = port_name;
                    if (tmp_port.IsOpen)
                        tmp_port.Close();
                    tmp_port.Open();
                    tmp_port.Close();
                    ports_name.Add(port_name);
                }
                catch (Exception err)
                {
                    if (!Locked_comports.Contains(port_name))
                        Locked_comports.Add(port_name);
                    Manager.Catch_exception(err);
                }
            }
            // This instance's own open port is added here, since it may fail the open test because
            // this instance already holds it.
            if (Is_open())
                ports_name.Add(Serial_port.PortName);

            // Distinct drops the second copy when the open port was also listed by the probe.
            Ports_name = ports_name.Distinct().ToList();
            Manager.Publish(new Events.ServerSettingEvent() { All_ports = Ports_name.ToDictionary(x => x, x => ConnectionType.Serial_port) });

            return ports_name;
        }

        public override string Get_port_name()
        {
            return Serial_port.PortName;
        }

        /// <summary>
        /// Marks the name as locked and removes it from the available list. An event is published
        /// only when the list actually changed.
        /// </summary>
        public override void Add_new_locked_comport(string comport_name)
        {
            if (!Locked_comports.Contains(comport_name))
            {
                Locked_comports.Add(comport_name);
            }

            if (Ports_name.Contains(comport_name))
            {
                Ports_name.Remove(comport_name);
                Manager.Publish(new Events.ServerSettingEvent() { All_ports = Ports_name.ToDictionary(x => x, x => ConnectionType.Serial_port) });
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread. It reads bytes one at a time while the port stays
        /// open, because IsOpen is checked on each pass. The write index wraps modulo
        /// COM_INCOMING_BUFFER_BYTES_NUMBER_MAX, so at MAX-1 it moves to 0 and older bytes are
        /// overwritten. An AutoResetEvent that is set several times before its waiter runs wakes
        /// that waiter only once, so the consumer must track its own read position.
        /// </summary>
        public virtual void Incoming_Handler(Object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort port = sender as SerialPort;
                while (port.IsOpen && port.BytesToRead > 0)
                {
                    Incomming_buffer[Receive_buffer_cyclic_index] = (byte)port.ReadByte();
                    Receive_buffer_cyclic_index = (Receive_buffer_cyclic_index + 1) % COM_INCOMING_BUFFER_BYTES_NUMBER_MAX;

                    // Software_programmer_mode chooses which waiter is woken for each byte.
                    if (!Software_programmer_mode)
                        Incoming_byte_auto_reset_event.Set();
                    else
                        Incoming_byte_software_programmer_auto_reset_event.Set();
                }
            }
            catch (Exception err)
            {
                Manager.Catch_exception(err);
            }
        }

        public override bool Try_open()
        {
            // The port name "None" means no port has been chosen, so it returns false without
            // attempting to open.
            if (Is_open()) return true;
            else if (Serial_port.PortName != "None")
            {
                return Open(MAX_CONNECTION_RETRY);
            }
            else
                return false;
        }

        /// <summary>
        /// Returns false straight away, with no retry, when the configured name is not among the
        /// system's current port names. Only exceptions from Open use up a retry. If
        /// max_connection_retry is 0 or less, nothing is tried.
        /// </summary>
        public override bool Open(int max_connection_retry = MAX_CONNECTION_RETRY, bool send_user_message = false)
        {
            int i = 0;
            if (Serial_port.IsOpen)
                return true;

            while (i < max_connection_retry)
            {
                try
                {
                    // droping connection on connected comport
                    if (SerialPort.GetPortNames().Any(port => port == Serial_port.PortName) == false)
                    {
                        return false;
                    }

                    Serial_port.Open();
                    return Serial_port.IsOpen;
                }
                catch (Exception err)
                {
                    i++;
                    Manager.Catch_exception(err);
                }
            }
            return false;
        }

        /// <summary>
        /// Reports true when the port is already closed. DiscardInBuffer drops unread bytes before
        /// closing. The method returns false if an open port is named "None" or if an exception is
        /// caught.
        /// </summary>
        public override bool Close([CallerMemberName] string caller_name = null)
        {
            if (Serial_port.IsOpen == false) return true;

            try
            {
                if (Serial_port.PortName != "None")
                {
                    Serial_port.DiscardInBuffer();
                    Serial_port.Close();

                    if (Serial_port.IsOpen == false) return !Serial_port.IsOpen;
                }
            }
            catch (Exception err)
            {
                Manager.Catch_exception(err);
            }
            return false;
        }

        /// <summary>
        /// When the port is closed, only the name is stored and the port stays closed. When it is
        /// open, it is reopened with retries, but the method does not report whether reopening
        /// succeeded.
        /// </summary>
        public override void Update_port_name(string port_name)
        {
            if (Serial_port.IsOpen)
            {
                Close();
                Serial_port.PortName = port_name;
                Open(MAX_CONNECTION_RETRY);
            }
            else
            {
                Serial_port.PortName = port_name;
            }
        }

        /// <summary>
        /// Same close, apply and reopen sequence as Update_port_name, with Open using its default
        /// retry count.
        /// </summary>
        public override void Update_port_baudrate(int baudrate)
        {
            if (Serial_port.IsOpen)
            {
                Close();
                Serial_port.BaudRate = baudrate;
                Open();
            }
            else
            {
                Serial_port.BaudRate = baudrate;
            }
        }

        /// <summary>
        /// Hive P_Robot and S_Robot use 19200 baud. R_Robot, S2_Robot, S3_Robot, EEB and Drive use
        /// 57600. Hub and any other pair return false and leave the port unchanged.
        /// </summary>
        public override bool Update_port_parameters(string port_name, DeviceType device_type, RobotType robot_type)
        {
            switch (device_type)
            {
                case DeviceType.Hive:
                    switch (robot_type)
                    {
                        case RobotType.P_Robot:
                        case RobotType.S_Robot:
                            return Update_port_parameters(port_name, Communication_protocol.SERIAL_PORT_BAUD_RATE_19200);
                        case RobotType.R_Robot:
                        case RobotType.S2_Robot:
                        case RobotType.S3_Robot:
                            return Update_port_parameters(port_name, Communication_protocol.SERIAL_PORT_BAUD_RATE_57600);
                        default:
                            break;
                    }
                    break;
                case DeviceType.EEB:
                case DeviceType.Drive:
                    return Update_port_parameters(port_name, Communication_protocol.SERIAL_PORT_BAUD_RATE_57600);
                case DeviceType.Hub:
                    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a value changed. For example, the same name with the same baud
        /// rate returns false. An exception while setting either property returns false, and
        /// because the name is set first, a failure on the name leaves the baud rate as it was.
        /// </summary>
        public override bool Update_port_parameters(string port_name, int baud_rate)
        {
            try
            {
                if (port_name != Serial_port.PortName || baud_rate != Serial_port.BaudRate)
                {
                    Serial_port.PortName = port_name;
                    Serial_port.BaudRate = baud_rate;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when the port is closed. A write that exceeds WriteTimeout throws, is
        /// logged and also returns false.
        /// </summary>
        public override bool Write(byte[] packet_to_send, int offset, int count)
        {
            try
            {
                if (Is_open())
                {
                    Serial_port.Write(packet_to_send, offset, count);
                    return true;
                }
                return false;
            }
            catch (Exception err)
            {
                Manager.Catch_exception(err);
                return false;
            }
        }

        public override bool Is_open()
        {
            if (Serial_port != null)
                return Serial_port.IsOpen;

            return false;
        }

        /// <summary>
        /// A closed port counts as empty.
        /// </summary>
        public override bool Is_buffer_empty()
        {
            if (Serial_port.IsOpen)
            {
                return Serial_port.BytesToRead <= 0;
            }
            else
                return true;
        }

        /// <summary>
        /// Reads straight from Serial_port rather than from the cyclic buffer. Bytes taken here
        /// never reach Incoming_Handler's buffer.
        /// </summary>
        public override byte[] Read_all()
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            byte[] tmp_buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];
            int Timeout = 2000;
            int offset = 0;
            int bytes_to_read;

            sw.Start();
            // Stops at 2000 ms, when no bytes wait or when the buffer is full. The buffer is fixed
            // at COM_INCOMING_BUFFER_BYTES_NUMBER_MAX, so more input than that waits for the next
            // read. Bytes past offset stay zero and the byte count is not returned.
            while (Serial_port.BytesToRead > 0 && offset < tmp_buffer.Length && sw.ElapsedMilliseconds < Timeout)
            {
                bytes_to_read = Math.Min(Serial_port.BytesToRead, tmp_buffer.Length - offset);
                offset += Serial_port.Read(tmp_buffer, offset, bytes_to_read);
            }
            sw.Restart();
            sw.Stop();

            return tmp_buffer;
        }

        /// <summary>
        /// Blocks in SerialPort.ReadByte until a byte arrives or the read timeout expires.
        /// </summary>
        public override byte Read_byte()
        {
            return Byte.Parse(Serial_port.ReadByte().ToString());
        }

        /// <summary>
        /// Does nothing when the port is closed, because discarding on a closed SerialPort throws.
        /// </summary>
        public override void Discard_in_buffer()
        {
            if (Serial_port.IsOpen)
            {
                Serial_port.DiscardInBuffer();
            }
        }

        public void Discard_out_buffer()
        {
            if (Serial_port.IsOpen)
            {
                Serial_port.DiscardOutBuffer();
            }
        }

        public int Baud_rate()
        {
            return Serial_port.BaudRate;
        }

        public override int Bytes_to_read()
        {
            return Serial_port.BytesToRead;
        }

        /// <summary>
        /// Blocks until the port's NewLine sequence arrives or the read timeout expires.
        /// </summary>
        public string Read_line()
        {
            return Serial_port.ReadLine();
        }

        public void Rts_enable(bool status)
        {
            Serial_port.RtsEnable = status;
        }

        /// <summary>
        /// Replaces the DTR_ENABLE default set in the constructor.
        /// </summary>
        public override void Dtr_enable(bool status)
        {
            Serial_port.DtrEnable = status;
        }
    }
}
