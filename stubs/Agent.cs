// Stand-in for the agent framework's agent, the host that loads the plug-in; it cannot be had here.
namespace SubAgentControl.Stubs
{
    using System;
    using System.Collections.Concurrent;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Interfaces;

    public class Agent : IAgent, IPluginManagerExposer, ISystemEventsPropagator
    {
        private readonly ILog _log;

        public Agent(IPluginManager pluginManager)
        {
            this.PluginManager = pluginManager;
            this._log = this.CreateLog("Agent");
        }

        public Guid AgentUniqueGuid { get; } = Guid.NewGuid();
        public IPluginManager PluginManager { get; }
        public bool IsStopped { get; private set; }
        public ConcurrentQueue<string> Notices { get; } = new ConcurrentQueue<string>();

        public ILog CreateLog(string name)
        {
            return new ConsoleLog(name);
        }

        public void StopAgent()
        {
            this.IsStopped = true;
            this._log.Info($"agent {this.AgentUniqueGuid} stopped");
        }

        public void OnPowerEvent(string status)
        {
            this.Keep($"power {status}");
        }

        public void OnSessionChange(string description)
        {
            this.Keep($"session change {description}");
        }

        public void OnShutdown()
        {
            this.Keep("shutdown");
        }

        private void Keep(string notice)
        {
            this._log.Info($"notice: {notice}");
            this.Notices.Enqueue(notice);
        }

        private class ConsoleLog : ILog
        {
            private readonly string _name;

            public ConsoleLog(string name)
            {
                this._name = name;
            }

            public void Debug(string message)
            {
                this.Write("Debug", message);
            }

            public void Trace(string message)
            {
                this.Write("Trace", message);
            }

            public void Info(string message)
            {
                this.Write("Info", message);
            }

            public void Error(Exception exception, string message)
            {
                this.Write("Error", $"{message}: {exception.Message}");
            }

            private void Write(string level, string message)
            {
                Console.WriteLine($"[{this._name}] {level}: {message}");
            }
        }
    }
}
