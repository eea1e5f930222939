// Does the host's part: loads the SubAgent Control Client beside the stand-in SaCM and drives it.
namespace SubAgentControl.Example
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using SubAgentControl.Stubs;
    using Torritix.Client.Framework.Common.PluginConditions;
    using Torritix.UnifiedAgent.SubAgentControl.Client;
    using Torritix.UnifiedAgent.SubAgentControl.Interfaces;

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The agent is built around the plugin manager and the client around the agent; the
            // SaCM made later shares this same agent.
            var pluginManager = new PluginManager();
            var agent = new Agent(pluginManager);
            ISubAgentControl client = new SubAgentControlClient(agent);
            // The handlers are attached before the client starts, so every sub-agent start or stop
            // the client relays prints a line.
            client.SubAgentStarted += (sender, id) => Console.WriteLine($"> relayed: sub-agent {id} started");
            client.SubAgentStopped += (sender, id) => Console.WriteLine($"> relayed: sub-agent {id} stopped");

            // StartPlugin takes an IAgentPlugin, and ISubAgentControl does not extend it, hence
            // the cast back to the client class. With no SaCM loaded yet, the client is expected
            // to settle in the error condition.
            pluginManager.StartPlugin((SubAgentControlClient)client);
            WaitFor<PluginErrorCondition>(client);
            // With the client in error this call is expected to throw; Call prints the refusal
            // instead of ending the program.
            Call("start before the SaCM", () => client.StartSubAgentAsync(Guid.NewGuid()));

            var sacm = new SubAgentControlManager(agent);
            // The SaCM is started through the same plugin manager, and the client is then expected
            // to reach running without being restarted itself.
            pluginManager.StartPlugin(sacm);
            WaitFor<PluginRunningCondition>(client);

            foreach (var arg in args)
            {
                Guid id;
                if (!Guid.TryParse(arg, out id))
                {
                    Console.WriteLine($"> '{arg}' is not a GUID");
                    continue;
                }
                Call($"start {id}", () => client.StartSubAgentAsync(id));
                Call($"is-running {id}", () => client.IsSubAgentRunningAsync(id));
                Call($"restart {id}", () => client.RestartSubAgentAsync(id));
                Call($"stop {id}", () => client.StopSubAgentAsync(id));
                Call($"is-running {id}", () => client.IsSubAgentRunningAsync(id));
            }

            // These SaCM signals pass through the client to the agent, which queues them in
            // arrival order for the next line.
            sacm.SendPower("ResumeSuspend");
            sacm.SendSessionChange("SessionLogon");
            sacm.SendShutdown();
            Console.WriteLine($"> agent received: {string.Join(", ", agent.Notices)}");
            // A stop addressed to another registration leaves the agent running; the next one
            // carries this agent's own GUID and is expected to stop it.
            sacm.SendStop(Guid.NewGuid());
            Console.WriteLine($"> stop for another agent: agent stopped = {agent.IsStopped}");
            sacm.SendStop(agent.AgentUniqueGuid);
            Console.WriteLine($"> stop for this agent: agent stopped = {agent.IsStopped}");
            // Calls OnStopPlugin and then Dispose on each plug-in, in the order they were started.
            pluginManager.UnloadPlugins();
        }

        /// <summary>
        /// Polls the condition for up to five seconds, blocking on each task. The result of
        /// SpinUntil is ignored, so a timeout does not stop the program; the printed name shows the
        /// condition actually reached.
        /// </summary>
        private static void WaitFor<TCondition>(ISubAgentControl client)
        {
            SpinWait.SpinUntil(() => client.CurrentConditionAsync().Result is TCondition, TimeSpan.FromSeconds(5));
            Console.WriteLine($"> client condition: {client.CurrentConditionAsync().Result.GetType().Name}");
        }

        /// <summary>
        /// Blocking on Result wraps a failed task's exception in an AggregateException.
        /// GetBaseException unwraps it, so the message printed is the one the client threw.
        /// </summary>
        private static void Call(string what, Func<Task<bool>> call)
        {
            try
            {
                Console.WriteLine($"> {what}: {call().Result}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"> {what} refused: {e.GetBaseException().Message}");
            }
        }
    }
}
