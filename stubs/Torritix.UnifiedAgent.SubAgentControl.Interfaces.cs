// Stand-in for the SubAgent Control interfaces, which cannot be had here.
namespace Torritix.UnifiedAgent.SubAgentControl.Interfaces
{
    using System;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Client.Framework.Interfaces.AgentEvents;
    using Torritix.UnifiedAgent.SubAgentControl.Common;

    // What the client offers its callers; its condition tells them when they may call.
    public interface ISubAgentControl : IFrameworkPluginConditionNotification
    {
        event EventHandler<Guid> SubAgentStarted;
        event EventHandler<Guid> SubAgentStopped;
        Task<bool> IsSubAgentRunningAsync(Guid subAgentId);
        Task<bool> StartSubAgentAsync(Guid subAgentId);
        Task<bool> StopSubAgentAsync(Guid subAgentId);
        Task<bool> RestartSubAgentAsync(Guid subAgentId);
    }

    public interface ISubAgentClientManagement
    {
        event EventHandler<StopEventArgs> SacmStopEvent;
        event EventHandler<EventManagerArgs> ShutdownEvent;
        event EventHandler<SessionChangeEventArgs> SessionChangeEvent;
        event EventHandler<PowerBroadcastEventArgs> PowerBroadcastEvent;
    }

    public interface ISubAgentControlManagement
    {
        event EventHandler<Guid> SubAgentStarted;
        event EventHandler<Guid> SubAgentStopped;
        Task<bool> IsSubAgentRunningAsync(Guid subAgentId);
        Task<bool> StartSubAgentAsync(Guid requesterId, Guid subAgentId);
        Task<bool> StopSubAgentAsync(Guid requesterId, Guid subAgentId);
        Task<bool> RestartSubAgentAsync(Guid requesterId, Guid subAgentId);
    }
}
