/*
 * Drives a serial-connected BLE bridge by writing ASCII commands and reading its replies.
 * Start_scan sets Search_enable, clears Scan_reply and Ports_name, sends the scan command and
 * waits. Meanwhile Incoming_Handler, running on the port's receive thread, rebuilds Ports_name
 * from the accumulated reply and publishes it. Connect clears Search_enable, and from then on
 * incoming bytes pass to the base ComPort handler instead of being read as device names.
 * Search_enable, Scan_reply and Ports_name are shared between the caller's thread and the receive
 * thread.
 */
using Server.Events;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Server
{
    public class BLE : ComPort
    {
        public const string BLE_JAVASCRIPT_BAT_FILE = @"C:/RenbeLio/Robotools/Project/Files/Robotools Ble/synodor_ble_service.bat";
        public const string BLE_FIXED_COMPORT = "COM101";
        public bool Search_enable;
        private string Scan_reply;

        private const int ROBOT_GET_CONFIGURATION_BLE_WAIT_TIME = 300;

        public BLE(AutoResetEvent incoming_byte_auto_reset_event) : base(incoming_byte_auto_reset_event)
        {
            this.Ports_name = new List<String>();
            this.Search_enable = false;
            this.Robot_get_configuration_wait_time = ROBOT_GET_CONFIGURATION_BLE_WAIT_TIME;
        }

        public override void Incoming_Handler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (this.Search_enable == true)
                {
                    List<string> ports_name = new List<string>();

                    SerialPort port = sender as SerialPort;
                    this.Scan_reply += port.ReadExisting();
                    // Each read parses the whole reply since the scan began, so a reply split
                    // across reads, even inside a name, gives every name; the list is built
                    // apart and then replaces Ports_name, so readers never see it half filled.
                    foreach (string name in this.Scan_reply.Split(','))
                    {
                        try
                        {
                            // Pieces of five characters or fewer, pieces containing "??" and
                            // repeats are dropped. For example, a reply "OK,RobotA1,RobotA1,??x"
                            // yields only "RobotA1".
                            if (name != null && !ports_name.Contains(name) && !name.Contains("??") && name.Length > 5)
                            {
                                ports_name.Add(name);
                            }
                        }
                        catch (Exception) { }
                    }

                    this.Ports_name = ports_name.Distinct().ToList();
                    // Each name is published mapped to the Ble connection type, so subscribers
                    // receive the full list again after every read.
                    Manager.Publish(new ServerSettingEvent() { All_ports = this.Ports_name.ToDictionary(x => x, x => GlobalVariables.ConnectionType.Ble) });
                }
                else
                    base.Incoming_Handler(sender, e);
            }
            catch (Exception ex) { Manager.Catch_exception(ex); }
        }

        public List<String> Start_scan()
        {
            try
            {
                this.Search_enable = true;
                this.Scan_reply = "";
                this.Ports_name = new List<string>();

                // The buffer is one byte longer than "$SCAN", so the command goes out followed by
                // a zero byte.
                byte[] bytes = new byte[6];
                Encoding.ASCII.GetBytes("$SCAN", 0, 5, bytes, 0);

                bool try_open = this.Try_open();
                bool write = this.Write(bytes, 0, bytes.Length);

                // Replies arrive through Incoming_Handler on another thread; the list returned is
                // whatever arrived during this 2.5 second wait, possibly empty, and empty without
                // the wait when the port doesn't open or the command isn't sent.
                if (try_open && write)
                    Thread.Sleep(2500);
            }
            catch (Exception ex) { Manager.Catch_exception(ex); }
            
            return this.Ports_name;
        }

        /// <summary>
        /// Returns the names from the latest scan without scanning again and republishes them; a
        /// null list gives an empty result and no event.
        /// </summary>
        public override List<string> Get_available_port_names(List<string> ports = null)
        {
            if (this.Ports_name == null)
                return new List<string>();

            Manager.Publish(new ServerSettingEvent() { All_ports = this.Ports_name.ToDictionary(x => x, x => GlobalVariables.ConnectionType.Ble) });

            return this.Ports_name;
        }

        public override void Connect(string robot_name)
        {
            // Cleared first so that replies after the connect command reach the base handler
            // rather than being parsed as device names.
            this.Search_enable = false;
            // The name is appended after one space with no terminator, so "$CONNECT RobotA1" is
            // sent exactly as built.
            byte[] bytes = Encoding.ASCII.GetBytes("$CONNECT " + robot_name);
            this.Write(bytes, 0, bytes.Length);
            Thread.Sleep(50);
        }

        public void Disconnect()
        {
            // Like the terminate command, this is sent without the trailing zero byte that the
            // scan command carries.
            byte[] bytes = Encoding.ASCII.GetBytes("$DISCONNECT");
            this.Write(bytes, 0, bytes.Length);
        }

        public void Terminate()
        {
            byte[] bytes = Encoding.ASCII.GetBytes("$TERMINATE");
            this.Write(bytes, 0, bytes.Length);
        }
    }
}
