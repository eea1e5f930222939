// Stand-in for the SubAgent Control Manager's common types, which cannot be had here.
namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    using System;

    public class StopEventArgs : EventArgs
    {
        // Empty is a broadcast to every agent.
        public Guid RegistrationId { get; set; }
    }
}
