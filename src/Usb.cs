/*
 * Lists the serial ports of USB devices whose Windows device caption names STMicro, found by a WMI
 * query, and publishes them tagged as Usb connections. The constructor sets the 120 configuration
 * wait and the incoming buffer, enumerates the ports once and logs the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

namespace Server
{
    public class Usb : ComPort
    {
        private const int ROBOT_GET_CONFIGURATION_WAIT_TIME = 120;

        public Usb(AutoResetEvent incoming_byte_auto_reset_event) : base(incoming_byte_auto_reset_event)
        {
            this.Incoming_byte_auto_reset_event = incoming_byte_auto_reset_event;
            this.Robot_get_configuration_wait_time = ROBOT_GET_CONFIGURATION_WAIT_TIME;
            this.Incomming_buffer = new byte[COM_INCOMING_BUFFER_BYTES_NUMBER_MAX];

            // Fills Ports_name before the log loop below, which writes for example "COM3, COM7, "
            // with a trailing separator.
            this.Get_available_port_names();

            string res = "";
            foreach (string name in this.Ports_name)
            {
                res += name + ", ";
            }

            Manager.Add_line_to_log_file("Available USB Devices", res);
        }

        public override List<string> Get_available_port_names(List<string> ports = null)
        {
            List<String> active_ports = new List<String>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                // Only devices whose caption contains "STMicro" and a "COM" name count; the
                // ClassGuid in the query selects the Windows Ports device class.
                if (queryObj["Caption"].ToString().Contains("STMicro") && queryObj["Caption"].ToString().Contains("COM"))
                {
                    // The caption "STMicroelectronics Virtual COM Port (COM7)" gives "COM7)" from
                    // the last "COM", and dropping the final character leaves "COM7".
                    string active_port = queryObj["Caption"].ToString().Substring(queryObj["Caption"].ToString().LastIndexOf("COM"));
                    active_ports.Add(active_port.Remove(active_port.Length - 1));
                }
            }
            // Duplicates are removed, and the new list replaces the previous one even when it is
            // empty.
            this.Ports_name = active_ports.Distinct().ToList();

            Manager.Publish(new Server.Events.ServerSettingEvent() { All_ports = this.Ports_name.ToDictionary(x => x, x => GlobalVariables.ConnectionType.Usb) });

            return this.Ports_name;
        }
    }
}
