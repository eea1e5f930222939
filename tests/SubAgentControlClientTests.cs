namespace SubAgentControl.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using SubAgentControl.Stubs;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Common.PluginConditions;
    using Torritix.UnifiedAgent.SubAgentControl.Client;
    using Xunit;

    public class SubAgentControlClientTests
    {
        private readonly PluginManager _pluginManager = new PluginManager();
        private readonly Agent _agent;
        private readonly SubAgentControlClient _client;
        private readonly SubAgentControlManager _sacm;

        /// <summary>
        /// The client and the SaCM share one agent, so the requester the SaCM records and the GUID
        /// the stop tests use are both that agent's AgentUniqueGuid.
        /// </summary>
        public SubAgentControlClientTests()
        {
            this._agent = new Agent(this._pluginManager);
            this._client = new SubAgentControlClient(this._agent);
            this._sacm = new SubAgentControlManager(this._agent);
        }

        /// <summary>
        /// Reads the raw attribute arguments with GetCustomAttributesData, because the
        /// PluginAttribute in use keeps none of its constructor arguments. Argument 0 is the id as
        /// a GUID string and argument 1 is the name; both must match what GetAgentPluginInfo
        /// reports.
        /// </summary>
        [Fact]
        public void ReportsTheIdentityItsAttributesCarry()
        {
            var attributes = typeof(SubAgentControlClient).GetCustomAttributesData();
            var plugin = attributes.Single(a => a.AttributeType == typeof(PluginAttribute));
            var descriptor = attributes.Single(a => a.AttributeType == typeof(DescriptorAttribute));

            var info = this._client.GetAgentPluginInfo();

            Assert.Equal(new Guid((string)plugin.ConstructorArguments[0].Value), info.PluginGuid);
            Assert.Equal(plugin.ConstructorArguments[1].Value, info.PluginName);
            Assert.Equal(plugin.NamedArguments.Single(a => a.MemberName == "Version").TypedValue.Value, info.PluginVersion);
            Assert.Equal(descriptor.NamedArguments.Single(a => a.MemberName == "Description").TypedValue.Value, info.PluginDescription);
        }

        [Fact]
        public async Task StartedBeforeTheSacmErrsUntilItArrivesThenStopsAndStartsAgain()
        {
            // With no SaCM loaded, the client is expected to reach error and to refuse calls with
            // InvalidOperationException.
            this._pluginManager.StartPlugin(this._client);
            this.WaitFor<PluginErrorCondition>();
            await Assert.ThrowsAsync<InvalidOperationException>(() => this._client.IsSubAgentRunningAsync(Guid.NewGuid()));

            // Loading the SaCM afterwards must bring the client to running without the client
            // being restarted.
            this._pluginManager.StartPlugin(this._sacm);
            this.WaitFor<PluginRunningCondition>();

            // Stopping is checked at once with no polling, while the return to running after
            // OnStartPlugin is polled.
            this._client.OnStopPlugin();
            Assert.IsType<PluginStoppedCondition>(await this._client.CurrentConditionAsync());
            this._client.OnStartPlugin();
            this.WaitFor<PluginRunningCondition>();
        }

        [Fact]
        public void ConditionFollowsTheSacmAndIsAnnounced()
        {
            // The handler may run on another thread, so the count is raised with Interlocked and
            // read with Volatile.Read.
            var changes = 0;
            this._client.PluginConditionChangeHandler += (sender, e) => Interlocked.Increment(ref changes);
            this.StartBoth();
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref changes) > 0, TimeSpan.FromSeconds(5)));

            // The client's condition is expected to follow the SaCM into error.
            this._sacm.SetError();
            this.WaitFor<PluginErrorCondition>();
        }

        [Fact]
        public async Task RunsBesideASacmThatReportsNoCondition()
        {
            this._pluginManager.StartPlugin(this._client);
            // This SaCM lacks IFrameworkPluginConditionNotification. The client must still reach
            // running and answer calls, and the answer is false because nothing was started.
            this._pluginManager.StartPlugin(new PlainSubAgentControlManager(this._agent));
            this.WaitFor<PluginRunningCondition>();
            Assert.False(await this._client.IsSubAgentRunningAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task ControlCallsReachTheSacmWithThisAgentsIdAndAreRefusedUnlessRunning()
        {
            var id = Guid.NewGuid();
            // Before both plug-ins run, each of the four calls must throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => this._client.StartSubAgentAsync(id));
            await Assert.ThrowsAsync<InvalidOperationException>(() => this._client.StopSubAgentAsync(id));
            await Assert.ThrowsAsync<InvalidOperationException>(() => this._client.RestartSubAgentAsync(id));
            await Assert.ThrowsAsync<InvalidOperationException>(() => this._client.IsSubAgentRunningAsync(id));
            this.StartBoth();

            Assert.True(await this._client.StartSubAgentAsync(id));
            Assert.True(await this._client.IsSubAgentRunningAsync(id));
            Assert.True(await this._client.RestartSubAgentAsync(id));
            Assert.True(await this._client.StopSubAgentAsync(id));
            Assert.False(await this._client.IsSubAgentRunningAsync(id));
            Assert.False(await this._client.StopSubAgentAsync(id));

            var by = $"{id} by {this._agent.AgentUniqueGuid}";
            Assert.Equal(new[] { $"start {by}", $"restart {by}", $"stop {by}", $"stop {by}" }, this._sacm.Requests);
        }

        [Fact]
        public async Task RelaysSubAgentNoticesAndRefusesAnEmptyId()
        {
            // Exactly one start and one stop are expected, so the start refused for an empty ID
            // must raise no relay.
            var relayed = new List<string>();
            this._client.SubAgentStarted += (sender, id) => relayed.Add($"started {id}");
            this._client.SubAgentStopped += (sender, id) => relayed.Add($"stopped {id}");
            this.StartBoth();
            var subAgent = Guid.NewGuid();

            await this._client.StartSubAgentAsync(subAgent);
            await this._client.StopSubAgentAsync(subAgent);
            await Assert.ThrowsAsync<ArgumentException>(() => this._client.StartSubAgentAsync(Guid.Empty));

            Assert.Equal(new[] { $"started {subAgent}", $"stopped {subAgent}" }, relayed);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StopEventStopsTheAgentWhenBroadcastOrAddressedToIt(bool broadcast)
        {
            // A stop for some other GUID must leave the agent running. The theory then checks both
            // Guid.Empty and the agent's own GUID, each of which must stop it before SendStop
            // returns, since nothing waits.
            this.StartBoth();

            this._sacm.SendStop(Guid.NewGuid());
            Assert.False(this._agent.IsStopped);
            this._sacm.SendStop(broadcast ? Guid.Empty : this._agent.AgentUniqueGuid);
            Assert.True(this._agent.IsStopped);
        }

        [Fact]
        public void PassesSystemNoticesToTheAgent()
        {
            this.StartBoth();

            // The agent's queue must hold the three notices in the order they were sent, checked
            // right after sending.
            this._sacm.SendPower("ResumeSuspend");
            this._sacm.SendSessionChange("SessionLogon");
            this._sacm.SendShutdown();

            Assert.Equal(new[] { "power ResumeSuspend", "session change SessionLogon", "shutdown" }, this._agent.Notices);
        }

        [Fact]
        public async Task AfterDisposeNoticesGoNowhere()
        {
            var relayed = 0;
            this._client.SubAgentStarted += (sender, id) => relayed++;
            this.StartBoth();

            // After Dispose, the power and broadcast stop signals must not reach the agent. A
            // start made directly on the SaCM, with an arbitrary requester, must not be relayed
            // either.
            this._client.Dispose();
            this._sacm.SendPower("ResumeSuspend");
            this._sacm.SendStop(Guid.Empty);
            await this._sacm.StartSubAgentAsync(Guid.NewGuid(), Guid.NewGuid());

            Assert.Empty(this._agent.Notices);
            Assert.False(this._agent.IsStopped);
            Assert.Equal(0, relayed);
        }

        /// <summary>
        /// The client is started first and the SaCM second, then the client is polled until
        /// running.
        /// </summary>
        private void StartBoth()
        {
            this._pluginManager.StartPlugin(this._client);
            this._pluginManager.StartPlugin(this._sacm);
            this.WaitFor<PluginRunningCondition>();
        }

        /// <summary>
        /// Unlike the example's WaitFor, a timeout here fails the test with the condition's name.
        /// </summary>
        private void WaitFor<TCondition>()
        {
            Assert.True(
                SpinWait.SpinUntil(() => this._client.CurrentConditionAsync().Result is TCondition, TimeSpan.FromSeconds(5)),
                $"the client did not reach {typeof(TCondition).Name}");
        }
    }
}
