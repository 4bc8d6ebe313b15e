/*
 * Defines the common shape of a communication link. It holds a buffer of incoming bytes with a
 * cyclic write index, an event signalled as bytes arrive, and a list of port names. It also
 * declares abstract operations to list, configure, open, write, read and close a port. Each
 * concrete link implements those operations, and Connect does nothing unless a link overrides it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using static GlobalVariables;

namespace Server
{
    public abstract class CommunicationType
    {
        /// <summary>
        /// The tests expect the write index to wrap from 255 to 0, and Read_all to return at most
        /// this many bytes in one call.
        /// </summary>
        public const int COM_INCOMING_BUFFER_BYTES_NUMBER_MAX = 256;

        public List<string> Ports_name;
        public byte[] Incomming_buffer;
        /// <summary>
        /// Slot of Incomming_buffer that receives the next byte.
        /// </summary>
        public int Receive_buffer_cyclic_index;
        public Object Communication_port;
        public AutoResetEvent Incoming_byte_auto_reset_event;
        public int Robot_get_configuration_wait_time;

        public abstract List<string> Get_available_port_names(List<string> ports = null);
        public abstract string Get_port_name();
        public abstract void Add_new_locked_comport(string comport_name);
        public abstract bool Try_open();
        public abstract bool Open(int max_connection_retry, bool send_user_message = false);
        /// <summary>
        /// When a caller leaves caller_name out, C# fills it with the name of the calling method.
        /// </summary>
        public abstract bool Close([CallerMemberName] string caller_name = null);
        public abstract void Update_port_name(string port_name);
        public abstract void Update_port_baudrate(int baudrate);
        public abstract bool Update_port_parameters(string port_name, DeviceType device_type, RobotType robot_type);
        public abstract bool Update_port_parameters(string port_name, int baud_rate);
        public abstract bool Write(byte[] packet_to_send, int offset, int count);
        public abstract bool Is_open();
        public abstract bool Is_buffer_empty();
        public abstract byte[] Read_all();
        public abstract byte Read_byte();
        public abstract void Discard_in_buffer();
        public abstract int Bytes_to_read();
        public abstract void Dtr_enable(bool status);

        public virtual void Connect(string robot_name)
        {
        }
    }
}
