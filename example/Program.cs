using System;
using System.Linq;
using System.Text;
using System.Threading;
using Server;
using Server.Events;

namespace Example
{
    // Lists the serial ports that ComPort publishes, sets the port named on the command line for a
    // device and robot type, sends a few bytes and prints those that come back into the ring buffer.
    // Usage: Example PORT DEVICE_TYPE ROBOT_TYPE, e.g. Example /dev/COM3 Hive P_Robot
    public class Program
    {
        public static int Main(string[] args)
        {
            Manager.Subscribe<ServerSettingEvent>(e => Console.WriteLine("Serial ports: " + string.Join(", ", e.All_ports.Keys)));
            AutoResetEvent incoming = new AutoResetEvent(false);
            ComPort port = new ComPort(incoming);

            port.Update_port_parameters(args[0], Enum.Parse<GlobalVariables.DeviceType>(args[1]), Enum.Parse<GlobalVariables.RobotType>(args[2]));
            if (!port.Try_open())
            {
                Console.WriteLine(args[0] + " can't be opened");
                return 1;
            }

            byte[] sent = Encoding.ASCII.GetBytes("$HELLO");
            port.Write(sent, 0, sent.Length);
            Console.WriteLine("Sent at " + port.Baud_rate() + " baud: " + BitConverter.ToString(sent));
            while (port.Receive_buffer_cyclic_index < sent.Length && incoming.WaitOne(2000)) { }
            Console.WriteLine("Received: " + BitConverter.ToString(port.Incomming_buffer.Take(port.Receive_buffer_cyclic_index).ToArray()));

            port.Close();
            return 0;
        }
    }
}
