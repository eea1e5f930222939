// Stand-in for the agent framework's agent event arguments, which cannot be had here. Status and
// Description are plain strings here.
namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    using System;

    public class EventManagerArgs : EventArgs
    {
    }

    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public string Status { get; set; }
    }

    public class SessionChangeEventArgs : EventManagerArgs
    {
        public string Description { get; set; }
    }
}
