/*
 * Tests the serial ComPort against ports plugged through Rig. The tests cover discovery from WMI
 * captions filtered to ports that open, the baud rate chosen from device and robot type, writes,
 * the ring buffer and its two signals, the limit on Read_all, locking a port out, and hot plug.
 * Each test builds its own ComPort on a shared event. Rig.Plug returns the far end, where the test
 * plays the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.Loader;
using System.Threading;
using Server;
using Xunit;
using static GlobalVariables;

public class ComPortTests
{
    private readonly AutoResetEvent incoming = new AutoResetEvent(false);

    /// <summary>
    /// The caller owns the returned far end and disposes it.
    /// </summary>
    private ComPort Open_port(string name, out SerialPort far)
    {
        far = Rig.Plug(name);
        ComPort port = new ComPort(incoming);
        port.Update_port_name("/dev/" + name);
        Assert.True(port.Try_open());
        return port;
    }

    [Fact]
    public void Discovery_keeps_the_serial_ports_that_open()
    {
        // Only captions ending in a COM name in parentheses are expected in the full list, giving
        // COM3 and COM4. The caption without that form, the keyboard and the entry with no caption
        // are all left out.
        Rig.Wmi("Win32_PnPEntity\tCaption=USB Serial Port (COM3)",
                "Win32_PnPEntity\tCaption=Communications Serial Port (COM4)",
                "Win32_PnPEntity\tCaption=USB Serial Port",
                "Win32_PnPEntity\tCaption=HID Keyboard Device",
                "Win32_PnPEntity\tDeviceID=ROOT\\NO_CAPTION");
        using SerialPort far = Rig.Plug("COM3");
        // The link lets the bare name COM3 open from the working directory. COM4 has no device and
        // is expected to be dropped.
        File.CreateSymbolicLink("COM3", "/dev/COM3");

        ComPort port = new ComPort(incoming);

        // Discovery runs in the constructor. Only COM3 survives the open check and is published as
        // a serial port, and the log gets both the full list and the available list.
        Assert.Equal(new List<string> { "COM3" }, port.Ports_name);
        Assert.Equal(new Dictionary<string, ConnectionType> { ["COM3"] = ConnectionType.Serial_port }, Rig.Published);
        Assert.Contains("PC Comport: COM3, COM4, ", Rig.Log);
        Assert.Contains("Available Comport: COM3, ", Rig.Log);
        Assert.Contains("COM4'", Rig.Log);
    }

    [Fact]
    public void Settings_pick_the_baud_rate_and_reopen_an_open_port()
    {
        using (SerialPort far = Rig.Plug("COM10"))
        {
            ComPort port = new ComPort(incoming);
            // Hub or Drive with P_Robot is expected to be refused. Hive takes 19200 baud with
            // S_Robot and 57600 with S3_Robot.
            Assert.False(port.Update_port_parameters("/dev/COM10", DeviceType.Hub, RobotType.P_Robot));
            Assert.True(port.Update_port_parameters("/dev/COM10", DeviceType.Hive, RobotType.S_Robot));
            Assert.Equal(19200, port.Baud_rate());
            Assert.True(port.Update_port_parameters("/dev/COM10", DeviceType.Hive, RobotType.S3_Robot));
            Assert.Equal(57600, port.Baud_rate());
            Assert.False(port.Update_port_parameters("/dev/COM10", DeviceType.Drive, RobotType.P_Robot));

            Assert.True(port.Try_open());
            // Changing the rate of an open port is expected to keep it open at the new rate.
            port.Update_port_baudrate(19200);
            Assert.True(port.Is_open());
            Assert.Equal(19200, port.Baud_rate());
            Assert.True(port.Close());
            Assert.False(port.Is_open());

            // The far end is a terminal that opens, but the system does not list it.
            port.Update_port_name(far.PortName);
            Assert.False(port.Open());
        }
    }

    [Fact]
    public void Write_reaches_the_device_until_the_port_closes()
    {
        ComPort port = Open_port("COM11", out SerialPort far);
        using (far)
        {
            Assert.True(port.Write(new byte[] { 0, 0x55, 0xAA, 0xFF }, 1, 3));
            Assert.Equal("U\u00AA\u00FF", Rig.Read(far, 3));
            port.Close();
            // After Close, Write is expected to return false rather than throw.
            Assert.False(port.Write(new byte[] { 1 }, 0, 1));
        }
    }

    [Fact]
    public void Incoming_bytes_fill_the_ring_buffer_and_signal_the_waiter()
    {
        ComPort port = Open_port("COM12", out SerialPort far);
        using (far)
        {
            // Starting at the last slot shows the wrap. 'A' lands at 255 and the index wraps to 0;
            // then 'B' lands at 0 and the index becomes 1.
            port.Receive_buffer_cyclic_index = 255;
            far.Write("A");
            Assert.True(incoming.WaitOne(3000));
            far.Write("B");
            Assert.True(incoming.WaitOne(3000));
            Assert.Equal((byte)'A', port.Incomming_buffer[255]);
            Assert.Equal((byte)'B', port.Incomming_buffer[0]);
            Assert.Equal(1, port.Receive_buffer_cyclic_index);

            // In software programmer mode the byte still enters the ring buffer at slot 1, but
            // only the global event is signalled.
            Software_programmer_mode = true;
            try
            {
                far.Write("C");
                Assert.True(Incoming_byte_software_programmer_auto_reset_event.WaitOne(3000));
                Assert.False(incoming.WaitOne(200));
                Assert.Equal((byte)'C', port.Incomming_buffer[1]);
            }
            finally { Software_programmer_mode = false; }
        }
    }

    [Fact]
    public void Read_all_takes_what_fits_and_leaves_the_rest_waiting()
    {
        ComPort port = Open_port("COM18", out SerialPort far);
        using (far)
        {
            // A caller that reads the port itself instead of the ring buffer.
            port.Serial_port.DataReceived -= port.Incoming_Handler;
            far.Write(new string('x', 300));
            Assert.True(Rig.Until(() => port.Bytes_to_read() == 300));

            // Read_all is expected to take 256 bytes with no zero padding, leaving 300 - 256 = 44
            // waiting.
            Assert.DoesNotContain((byte)0, port.Read_all());
            Assert.Equal(300 - ComPort.COM_INCOMING_BUFFER_BYTES_NUMBER_MAX, port.Bytes_to_read());
        }
    }

    [Fact]
    public void A_locked_port_leaves_the_published_list()
    {
        // With an empty WMI repository the constructor finds no ports, so the only list published
        // is the one left after locking.
        Rig.Wmi();
        ComPort port = new ComPort(incoming);
        port.Ports_name = new List<string> { "COM13", "COM14" };

        // Locking COM13 removes it from Ports_name and republishes the shorter list.
        port.Add_new_locked_comport("COM13");

        Assert.Equal(new List<string> { "COM14" }, port.Ports_name);
        Assert.Equal(new Dictionary<string, ConnectionType> { ["COM14"] = ConnectionType.Serial_port }, Rig.Published);
    }

    [Fact]
    public void Hot_plug_adds_and_removes_a_port()
    {
        // Every ComPort keeps its device watchers and All_ports is static, so with several alive
        // the first handler to see a change takes it. A fresh load of the library gives this
        // ComPort statics of its own, as in a program that makes one.
        var server = new AssemblyLoadContext("hot-plug").LoadFromAssemblyPath(typeof(ComPort).Assembly.Location);
        // The ComPort type from the fresh load differs from the test's own ComPort type, so the
        // test creates it through reflection and uses it as dynamic.
        dynamic port = Activator.CreateInstance(server.GetType("Server.ComPort"), new AutoResetEvent(false));

        // The far end closes at once, because only the arrival of the /dev node matters.
        // Ports_name is expected to gain /dev/COM15 and then lose it, each within the three
        // seconds of Rig.Until.
        Rig.Plug("COM15").Dispose();
        Assert.True(Rig.Until(() => port.Ports_name.Contains("/dev/COM15")));
        Rig.Unplug("COM15");
        Assert.True(Rig.Until(() => !port.Ports_name.Contains("/dev/COM15")));
    }
}
