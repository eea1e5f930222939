// Stand-in for the agent framework's plugin manager; it cannot be had here.
namespace SubAgentControl.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Torritix.Client.Framework.Interfaces;

    public class PluginManager : IPluginManager
    {
        private readonly List<IAgentPlugin> _started = new List<IAgentPlugin>();

        public event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        public void StartPlugin(IAgentPlugin plugin)
        {
            plugin.OnStartPlugin();
            lock (this._started)
            {
                this._started.Add(plugin);
            }
            this.PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(new[] { plugin }));
        }

        public IAgentPlugin FindPluginByGuid(Guid pluginGuid)
        {
            lock (this._started)
            {
                return this._started.FirstOrDefault(p => p.GetAgentPluginInfo().PluginGuid == pluginGuid);
            }
        }

        public void UnloadPlugins()
        {
            IAgentPlugin[] plugins;
            lock (this._started)
            {
                plugins = this._started.ToArray();
                this._started.Clear();
            }
            foreach (var plugin in plugins)
            {
                plugin.OnStopPlugin();
                plugin.Dispose();
            }
        }
    }
}
