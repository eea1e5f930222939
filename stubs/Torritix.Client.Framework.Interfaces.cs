// Stand-in for the agent framework's interfaces, which cannot be had here.
namespace Torritix.Client.Framework.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.PluginConditions;

    public interface IAgent
    {
        Guid AgentUniqueGuid { get; }
        ILog CreateLog(string name);
        void StopAgent();
    }

    public interface IAgentPlugin : IDisposable
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
    }

    public interface IPluginManagerExposer
    {
        IPluginManager PluginManager { get; }
    }

    public interface IPluginManager
    {
        event EventHandler<PluginsStartedEventArgs> PluginsStarted;
        IAgentPlugin FindPluginByGuid(Guid pluginGuid);
    }

    public class PluginsStartedEventArgs : EventArgs
    {
        public PluginsStartedEventArgs(IEnumerable<IAgentPlugin> changedPlugins)
        {
            this.ChangedPlugins = changedPlugins;
        }

        public IEnumerable<IAgentPlugin> ChangedPlugins { get; }
    }

    public interface ISystemEventsPropagator
    {
        void OnPowerEvent(string status);
        void OnSessionChange(string description);
        void OnShutdown();
    }

    public interface IFrameworkPluginConditionNotification
    {
        event EventHandler PluginConditionChangeHandler;
        Task<PluginCondition> CurrentConditionAsync();
    }
}
