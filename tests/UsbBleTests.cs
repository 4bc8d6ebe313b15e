/*
 * Tests the USB and BLE links. Usb lists from WMI only those entries of the ports class whose
 * caption matches the COM7 entry's form and names a COM port. BLE drives a bridge on a serial port
 * with the $SCAN, $CONNECT, $DISCONNECT and $TERMINATE commands. Its incoming bytes fill the ring
 * buffer and signal the shared event.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Server;
using Xunit;
using static GlobalVariables;

public class UsbBleTests
{
    /// <summary>
    /// The ClassGuid that Windows gives devices of the Ports (COM and LPT) class.
    /// </summary>
    private const string PORTS_CLASS = "ClassGuid={4d36e978-e325-11ce-bfc1-08002be10318}";

    private readonly AutoResetEvent incoming = new AutoResetEvent(false);

    [Fact]
    public void Usb_lists_the_STMicro_ports_of_the_ports_class()
    {
        // COM8 is in the ports class but has the other caption, the third entry names no COM port,
        // and COM9 belongs to another class. So only COM7 is expected.
        Rig.Wmi("Win32_PnPEntity\t" + PORTS_CLASS + "\tCaption=STMicroelectronics Virtual COM Port (COM7)",
                "Win32_PnPEntity\t" + PORTS_CLASS + "\tCaption=USB Serial Port (COM8)",
                "Win32_PnPEntity\t" + PORTS_CLASS + "\tCaption=STMicroelectronics Virtual Port",
                "Win32_PnPEntity\tClassGuid={88bae032-5a81-49f0-bc3d-a4ff138216d6}\tCaption=STMicroelectronics STLink (COM9)");

        // The constructor lists the ports, publishes them as Usb and logs them.
        Usb usb = new Usb(incoming);

        Assert.Equal(new List<string> { "COM7" }, usb.Ports_name);
        Assert.Equal(new Dictionary<string, ConnectionType> { ["COM7"] = ConnectionType.Usb }, Rig.Published);
        Assert.Contains("Available USB Devices: COM7, ", Rig.Log);
    }

    [Fact]
    public async Task Ble_scan_returns_and_publishes_each_good_name_once()
    {
        using SerialPort bridge = Rig.Plug("COM16");
        BLE ble = new BLE(incoming);
        ble.Update_port_name("/dev/COM16");
        Task<string> request = Task.Run(async () =>
        {
            // The bridge first receives "$SCAN" and a zero byte, six bytes in all.
            string scan = Rig.Read(bridge, 6);
            // The reply comes in two reads, the last name split between them.
            bridge.Write("Robot_A1,Robot_A1,abc,Rob??ot_B,Robot_");
            await Task.Delay(300);
            bridge.Write("C2");
            return scan;
        });

        // Start_scan waits for the reply, then returns the names and publishes them as Ble.
        List<string> found = ble.Start_scan();

        Assert.Equal("$SCAN\0", await request);
        Dictionary<string, ConnectionType> published = new Dictionary<string, ConnectionType> { ["Robot_A1"] = ConnectionType.Ble, ["Robot_C2"] = ConnectionType.Ble };
        Assert.Equal(new List<string> { "Robot_A1", "Robot_C2" }, found);
        Assert.Equal(published, Rig.Published);
        Rig.Published = null;
        // Get_available_port_names is expected to return the same list and publish it again, which
        // the reset above makes visible.
        Assert.Equal(found, ble.Get_available_port_names());
        Assert.Equal(published, Rig.Published);

        // A scan on a port that doesn't open finds nothing.
        ble.Close();
        ble.Update_port_name("/dev/COM99");
        Assert.Empty(ble.Start_scan());
    }

    [Fact]
    public void Ble_link_sends_the_commands_and_receives_into_the_ring_buffer()
    {
        using SerialPort bridge = Rig.Plug("COM17");
        BLE ble = new BLE(incoming);
        ble.Update_port_name("/dev/COM17");
        Assert.True(ble.Try_open());
        // With Search_enable set, the bytes that follow are expected to go only to the ring
        // buffer, so Ports_name stays empty.
        ble.Search_enable = true;

        ble.Connect("Robot_A1");
        // Unlike $SCAN, no zero byte follows the command; one would shift the exact-length reads
        // below.
        Assert.Equal("$CONNECT Robot_A1", Rig.Read(bridge, 17));
        bridge.Write("Hello_robot");
        Assert.True(incoming.WaitOne(3000));
        Assert.Equal((byte)'H', ble.Incomming_buffer[0]);
        Assert.Empty(ble.Ports_name);

        ble.Disconnect();
        Assert.Equal("$DISCONNECT", Rig.Read(bridge, 11));
        ble.Terminate();
        Assert.Equal("$TERMINATE", Rig.Read(bridge, 10));
    }
}
