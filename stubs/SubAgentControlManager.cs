// Stand-in for the SubAgent Control Manager plug-in (SaCM); it cannot be had here.
namespace SubAgentControl.Stubs
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.PluginConditions;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Client.Framework.Interfaces.AgentEvents;
    using Torritix.UnifiedAgent.SubAgentControl.Common;
    using Torritix.UnifiedAgent.SubAgentControl.Interfaces;

    public class SubAgentControlManager : PlainSubAgentControlManager, IFrameworkPluginConditionNotification
    {
        public SubAgentControlManager(IAgent agent)
            : base(agent)
        {
        }
    }

    // The same SaCM without IFrameworkPluginConditionNotification, so it reports no condition.
    public class PlainSubAgentControlManager : IAgentPlugin, ISubAgentControlManagement, ISubAgentClientManagement
    {
        private readonly HashSet<Guid> _running = new HashSet<Guid>();
        private readonly ILog _log;
        private PluginCondition _condition = new CreatedPluginCondition();

        public PlainSubAgentControlManager(IAgent agent)
        {
            this._log = agent.CreateLog("SaCM");
        }

        public event EventHandler<Guid> SubAgentStarted;
        public event EventHandler<Guid> SubAgentStopped;
        public event EventHandler<StopEventArgs> SacmStopEvent;
        public event EventHandler<EventManagerArgs> ShutdownEvent;
        public event EventHandler<SessionChangeEventArgs> SessionChangeEvent;
        public event EventHandler<PowerBroadcastEventArgs> PowerBroadcastEvent;
        public event EventHandler PluginConditionChangeHandler;

        // Each request as "action sub-agent by requester".
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = "SubAgentControlManager",
                PluginGuid = new Guid("81A4954E-309F-469C-8999-F8204F503245"),
                PluginVersion = "1.0.0",
                PluginApiVersion = "1.0.0",
                PluginDescription = "Stand-in SubAgent Control Manager."
            };
        }

        public void OnStartPlugin()
        {
            this.SetCondition(new PluginRunningCondition());
        }

        public void OnStopPlugin()
        {
            this.SetCondition(new PluginStoppedCondition());
        }

        public void SetError()
        {
            this.SetCondition(new PluginErrorCondition());
        }

        public Task<PluginCondition> CurrentConditionAsync()
        {
            return Task.FromResult(this._condition);
        }

        public Task<bool> IsSubAgentRunningAsync(Guid subAgentId)
        {
            this._log.Info($"is-running {subAgentId} asked");
            lock (this._running)
            {
                return Task.FromResult(this._running.Contains(subAgentId));
            }
        }

        public Task<bool> StartSubAgentAsync(Guid requesterId, Guid subAgentId)
        {
            this.Record("start", requesterId, subAgentId);
            return Task.FromResult(this.Add(subAgentId));
        }

        public Task<bool> StopSubAgentAsync(Guid requesterId, Guid subAgentId)
        {
            this.Record("stop", requesterId, subAgentId);
            return Task.FromResult(this.Remove(subAgentId));
        }

        // Stops the sub-agent if it runs, then starts it; true when both were done.
        public Task<bool> RestartSubAgentAsync(Guid requesterId, Guid subAgentId)
        {
            this.Record("restart", requesterId, subAgentId);
            var stopped = this.Remove(subAgentId);
            var started = this.Add(subAgentId);
            return Task.FromResult(stopped && started);
        }

        public void SendStop(Guid registrationId)
        {
            this.SacmStopEvent?.Invoke(this, new StopEventArgs { RegistrationId = registrationId });
        }

        public void SendShutdown()
        {
            this.ShutdownEvent?.Invoke(this, new EventManagerArgs());
        }

        public void SendSessionChange(string description)
        {
            this.SessionChangeEvent?.Invoke(this, new SessionChangeEventArgs { Description = description });
        }

        public void SendPower(string status)
        {
            this.PowerBroadcastEvent?.Invoke(this, new PowerBroadcastEventArgs { Status = status });
        }

        public void Dispose()
        {
        }

        private bool Add(Guid subAgentId)
        {
            bool added;
            lock (this._running)
            {
                added = this._running.Add(subAgentId);
            }
            if (added)
            {
                this.SubAgentStarted?.Invoke(this, subAgentId);
            }
            return added;
        }

        private bool Remove(Guid subAgentId)
        {
            bool removed;
            lock (this._running)
            {
                removed = this._running.Remove(subAgentId);
            }
            if (removed)
            {
                this.SubAgentStopped?.Invoke(this, subAgentId);
            }
            return removed;
        }

        private void Record(string action, Guid requesterId, Guid subAgentId)
        {
            var request = $"{action} {subAgentId} by {requesterId}";
            this._log.Info(request);
            this.Requests.Enqueue(request);
        }

        private void SetCondition(PluginCondition condition)
        {
            this._condition = condition;
            this._log.Info($"condition {condition.GetType().Name}");
            this.PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
