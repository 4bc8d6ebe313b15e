using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Server;
using Server.Events;
using Xunit;

// The tests share the port lists, the log, WMI_REPOSITORY and the working directory: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Ports plugged through stubs/serial-ports (the tests run under it), the WMI repository file,
// and the last port list that the library published.
public static class Rig
{
    public static Dictionary<string, GlobalVariables.ConnectionType> Published;

    static Rig()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Manager.Log_file_path = Path.GetFullPath("test.log");
        Manager.Subscribe<ServerSettingEvent>(e => Published = e.All_ports);
    }

    public static string Log => File.ReadAllText(Manager.Log_file_path);

    public static void Wmi(params string[] instances)
    {
        File.WriteAllLines("wmi.txt", instances);
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.GetFullPath("wmi.txt"));
    }

    // Plugs /dev/NAME and opens its far end, where the test plays the device.
    public static SerialPort Plug(string name)
    {
        Serial_ports("plug " + name + " " + Path.GetFullPath(name + ".far"));
        // Lets the device watchers of earlier ComPorts handle the arrival first.
        Thread.Sleep(300);
        SerialPort far = new SerialPort(Path.GetFullPath(name + ".far")) { ReadTimeout = 3000 };
        far.Open();
        return far;
    }

    public static void Unplug(string name) => Serial_ports("unplug " + name);

    private static void Serial_ports(string arguments)
    {
        Process.Start("bash", Environment.GetEnvironmentVariable("SERIAL_PORTS") + " " + arguments).WaitForExit();
    }

    public static string Read(SerialPort far, int count)
    {
        byte[] bytes = new byte[count];
        for (int offset = 0; offset < count; )
            offset += far.Read(bytes, offset, count - offset);
        return System.Text.Encoding.Latin1.GetString(bytes);
    }

    public static bool Until(Func<bool> condition)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!condition() && waited.ElapsedMilliseconds < 3000)
            Thread.Sleep(20);
        return condition();
    }
}
