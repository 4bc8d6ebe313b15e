/*
 * Checks three things: Manager delivers an event only to handlers of its type, the log receives
 * both plain lines and exceptions, and Communication.Instance gives one object to concurrent
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server;
using Server.Events;
using Xunit;

public class ManagerTests
{
    [Fact]
    public void Events_reach_the_handlers_of_their_type_and_the_log_keeps_lines_and_exceptions()
    {
        // Cleared first, so the assert below proves that this publish reached the
        // ServerSettingEvent handler in Rig.
        Rig.Published = null;
        bool other_type_called = false;
        Manager.Subscribe<EventArgs>(e => other_type_called = true);

        Manager.Publish(new ServerSettingEvent() { All_ports = new Dictionary<string, GlobalVariables.ConnectionType>() });
        Manager.Add_line_to_log_file("PC Comport", "COM3, COM4, ");
        Manager.Catch_exception(new TimeoutException("no answer"));

        Assert.NotNull(Rig.Published);
        Assert.False(other_type_called);
        Assert.Contains("PC Comport: COM3, COM4, ", Rig.Log);
        // Catch_exception logs exception.ToString(), which starts with the type name and then the
        // message.
        Assert.Contains("System.TimeoutException: no answer", Rig.Log);
    }
}

public class CommunicationTests
{
    [Fact]
    public void One_instance_for_all_threads()
    {
        // Sixteen parallel reads of Instance must all yield the same object.
        Communication[] instances = Enumerable.Range(0, 16).AsParallel().Select(i => Communication.Instance).ToArray();

        Assert.All(instances, instance => Assert.Same(Communication.Instance, instance));
    }
}
