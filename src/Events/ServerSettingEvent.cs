/*
 * Carries a map from each available port name to its connection type.
 */
using System.Collections.Generic;

namespace Server.Events
{
    public class ServerSettingEvent
    {
        public Dictionary<string, GlobalVariables.ConnectionType> All_ports;
    }
}
