/*
 * Acts as an agent plugin that lets its host agent start, stop, restart and query sub-agents
 * through a separate controller plugin found by GUID at run time, and passes that controller's
 * power, session, shutdown and stop events on to the agent. Starting the plugin subscribes to the
 * plugin manager and runs initialization on the thread pool. Initialization finds the controller,
 * hooks its events and copies its condition, and it runs again whenever a newly started plugin
 * implements the client-management interface. The condition property, guarded by its own lock,
 * gates the sub-agent calls, which pass only once a running condition has been copied from the
 * controller. Disposal cancels the notification token and unhooks each subscription this class
 * made.
 */
namespace Torritix.UnifiedAgent.SubAgentControl.Client
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Common.Extensions;
    using Torritix.Client.Framework.Common.PluginConditions;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Client.Framework.Interfaces.AgentEvents;
    using Torritix.UnifiedAgent.SubAgentControl.Common;
    using Torritix.UnifiedAgent.SubAgentControl.Interfaces;

    /// <summary>
    /// The required plugin's Id is the same GUID held in _SaCM_PluginId, which initialization uses
    /// to look up the controller.
    /// </summary>
    [ Plugin( pluginId, pluginName, default( PluginOrderGroupType ), Version = pluginVersion ), Descriptor( Description = pluginDescription ),
      Publisher( Name = publisherCompany, Website = publisherWebsite, Support = publisherSupport ),
      PluginRequires( Id = "81A4954E-309F-469C-8999-F8204F503245", Version = "1.0.0", AllowDynamicResolving = true ) ]
    public class SubAgentControlClient : IAgentPlugin, ISubAgentControl
    {
        /// <summary>
        /// The Plugin, Descriptor and Publisher attributes take these values, and
        /// GetAgentPluginInfo reports them.
        /// </summary>
        private const string pluginId = "{D2CA9267-AFA8-45AA-82F4-9BC36031E4A3}";
        private const string pluginName = "SubAgentControlClientPlugin";
        private const string pluginVersion = "1.0.0";
        private const string pluginDescription = "This plugin implements SubAgent Control Client.";
        private const string publisherCompany = "Torritix Inc.";
        private const string publisherWebsite = "https://www.torritix.com";
        private const string publisherSupport = "This plugin implements SubAgent Control Client.";
        /// <summary>
        /// Cancelled only in Dispose; its token goes with each condition-change notification the
        /// PluginCondition setter fires.
        /// </summary>
        private readonly CancellationTokenSource _pluginConditionCancellation = new CancellationTokenSource();
        private IAgent _Agent;
        /// <summary>
        /// Starts true so the first OnStartPlugin passes its guard; start and stop each return
        /// early when the flag already shows the state they would set, so repeated calls do
        /// nothing.
        /// </summary>
        private bool _pluginStopped = true;
        private Guid _SaCM_PluginId = new Guid("81A4954E-309F-469C-8999-F8204F503245");
        /// <summary>
        /// Held for a whole initialization run, so runs started by OnStartPlugin and by
        /// PluginsStarted happen one after another.
        /// </summary>
        private readonly object _InitializationLock = new object();
        private readonly object _PluginConditionLock = new object();

        /// <summary>
        /// Both references come from the same controller object; initialization counts as done only
        /// when both are non-null.
        /// </summary>
        private ISubAgentClientManagement _subAgentClientManagement;
        private ISubAgentControlManagement _subAgentControlManagement;
        /// <summary>
        /// Set only when the controller also reports its own condition, and kept so Dispose can
        /// remove the change handler.
        /// </summary>
        private IFrameworkPluginConditionNotification _subAgentControlCondition;
        private readonly ILog _Logger;
        private PluginCondition _pluginCondition;

        public SubAgentControlClient(IAgent agent)
        {
            this._Agent = agent ?? throw new ArgumentNullException(nameof(agent));
            if (this._Logger == null)
            {
                this._Logger = this._Agent.CreateLog("SaCC");
            }
            // Every instance starts in the created condition; no handler can be attached yet, so
            // this assignment notifies nobody.
            this.PluginCondition = new CreatedPluginCondition();
        }

        private PluginCondition PluginCondition
        {
            get
            {
                lock (_PluginConditionLock)
                {
                    return _pluginCondition;
                }
            }
            // Storing and firing both happen under the lock, so two setters cannot interleave
            // their store and notify steps; with no subscribers, or once disposed, the value is
            // stored without notifying.
            set
            {
                lock (_PluginConditionLock)
                {
                    _pluginCondition = value;
                    if (this.PluginConditionChangeHandler == null || this.IsDisposed)
                    {
                        return;
                    }
                    PluginConditionChangeHandler.AsyncFireAndForget(this, EventArgs.Empty, _pluginConditionCancellation.Token, this._Logger);
                }
            }
        }

        public AgentPluginInfo GetAgentPluginInfo()
        {
            // The API version reports the same string as the plugin version.
            return new AgentPluginInfo
            {
                PluginName = pluginName,
                PluginGuid = new Guid(pluginId),
                PluginVersion = pluginVersion,
                PluginApiVersion = pluginVersion,
                PluginDescription = pluginDescription
            };
        }

        public void OnStartPlugin()
        {
            this._Logger.Debug("Plugin SubAgentControlClient Starting");
            if (!_pluginStopped)
            {
                return;
            }
            _pluginStopped = false;
            ((IPluginManagerExposer)this._Agent).PluginManager.PluginsStarted += this.PluginManagerOnPluginsStarted;
            // The started condition is not a running one, so the sub-agent calls are rejected
            // until GetCurrentSacmCondition copies a running condition from the controller.
            this.PluginCondition = new PluginStartedCondition();
            this.InitializeSubAgentManager();
        }

        public void OnStopPlugin()
        {
            this._Logger.Debug("Plugin SubAgentControlClient Stopping");
            if (_pluginStopped)
            {
                return;
            }
            // The stopped condition is published before the flag flips; hooks on the controller
            // stay attached, so a later start finds both references set and only refreshes the
            // condition.
            this.PluginCondition = new PluginStoppedCondition();
            _pluginStopped = true;
            ((IPluginManagerExposer)this._Agent).PluginManager.PluginsStarted -= this.PluginManagerOnPluginsStarted;
        }

        private void PluginManagerOnPluginsStarted( object sender, PluginsStartedEventArgs e )
        {
            if( e == null )
                return;
            if( e.ChangedPlugins == null )
                return;
            if( !e.ChangedPlugins.Any() )
                return;
            // Only a started plugin implementing the client-management interface can be the
            // controller, so other plugin starts don't trigger another lookup.
            if( !e.ChangedPlugins.OfType<ISubAgentClientManagement>().Any() )
                return;
            this.InitializeSubAgentManager();
        }

        private void InitializeSubAgentManager()
        {
            // Runs on the thread pool so start and event callers return at once; failures are
            // logged and turned into an error condition instead of reaching the caller.
            Task.Run(
                () =>
                {
                    lock (this._InitializationLock)
                    {
                        try
                        {
                            if (this._subAgentClientManagement != null && this._subAgentControlManagement != null)
                            {
                                this._Logger.Debug("SubAgentControlClient was already initialized! Skipping...");
                                // A start after a stop takes the controller's condition again.
                                this.GetCurrentSacmCondition();
                                return;
                            }

                            var currPlugin = ((IPluginManagerExposer)this._Agent).PluginManager.FindPluginByGuid(this._SaCM_PluginId);
                            // A missing controller leaves the plugin in an error condition; the
                            // PluginsStarted handler runs this lookup again when a matching plugin
                            // starts.
                            if (currPlugin == null)
                            {
                                this._Logger.Trace("SubAgentControlClient - ISubAgentControlManagement Dynamic Plugin not available yet.");
                                this.PluginCondition = new PluginErrorCondition();
                                return;
                            }

                            // Both casts use as, so a plugin lacking either interface leaves a
                            // null field and the event lines below throw into the catch, which
                            // sets the error condition; a later run tries again because the check
                            // above needs both fields.
                            this._subAgentClientManagement = currPlugin as ISubAgentClientManagement;
                            this._subAgentControlManagement = currPlugin as ISubAgentControlManagement;
                            if (currPlugin is IFrameworkPluginConditionNotification)
                            {
                                this._subAgentControlCondition = currPlugin as IFrameworkPluginConditionNotification;
                                this._subAgentControlCondition.PluginConditionChangeHandler += this.OnSacmPluginConditionChange;
                            }
                            this._Logger.Info($"{nameof(SubAgentControlClient)} - Subscribing to events  from SaCM plugin : {this._SaCM_PluginId}");
                            // Issue 71: In Cons-Omni mode, client session will not terminate properly if sacm broadcasts shutdown event while client is shutting down.
                            // Hence, moved un-subscription to the beginning of the function.
                            this._subAgentClientManagement.SacmStopEvent -= this.OnSubAgentManagerSacmStopEvent;
                            this._subAgentClientManagement.ShutdownEvent -= this.OnSubAgentManager_ShutdownEvent;
                            this._subAgentClientManagement.SessionChangeEvent -= this.OnSubAgentManager_SessionChangeEvent;
                            this._subAgentClientManagement.PowerBroadcastEvent -= this.OnSubAgentManager_PowerBroadcastEvent;
                            this._subAgentControlManagement.SubAgentStarted -= this.OnSubAgentStarted;
                            this._subAgentControlManagement.SubAgentStopped -= this.OnSubAgentStopped;
                            // Because each handler was removed just above, adding it here leaves
                            // exactly one copy attached even when this block runs more than once.
                            this._subAgentClientManagement.SacmStopEvent += this.OnSubAgentManagerSacmStopEvent;
                            this._subAgentClientManagement.ShutdownEvent += this.OnSubAgentManager_ShutdownEvent;
                            this._subAgentClientManagement.SessionChangeEvent += this.OnSubAgentManager_SessionChangeEvent;
                            this._subAgentClientManagement.PowerBroadcastEvent += this.OnSubAgentManager_PowerBroadcastEvent;
                            this._subAgentControlManagement.SubAgentStarted += this.OnSubAgentStarted;
                            this._subAgentControlManagement.SubAgentStopped += this.OnSubAgentStopped;
                            // The condition is read only after every handler is attached.
                            this.GetCurrentSacmCondition();
                        }
                        catch (Exception e)
                        {
                            this._Logger.Error(e, "Exception while initializing SubAgentControlClient");
                            this.PluginCondition = new PluginErrorCondition();
                        }
                    }
                });
        }

        /// <summary>
        /// Skipped once Dispose has cleared the agent, or when the agent does not implement
        /// ISystemEventsPropagator.
        /// </summary>
        private void OnSubAgentManager_PowerBroadcastEvent(object sender, PowerBroadcastEventArgs e)
        {
            if (this._Agent == null || e == null)
            {
                return;
            }

            (this._Agent as ISystemEventsPropagator)?.OnPowerEvent(e.Status);
        }

        private void OnSubAgentManager_SessionChangeEvent(object sender, SessionChangeEventArgs e)
        {
            if (this._Agent == null || e == null)
            {
                return;
            }

            (this._Agent as ISystemEventsPropagator)?.OnSessionChange( e.Description );
        }

        private void OnSubAgentManager_ShutdownEvent( object sender, EventManagerArgs e )
        {
            if ( this._Agent == null )
            {
                return;
            }

            ( this._Agent as ISystemEventsPropagator )?.OnShutdown();
        }

        /// <summary>
        /// An empty registration id stops every client; otherwise only the agent whose unique GUID
        /// matches stops, and any other id is just logged.
        /// </summary>
        private void OnSubAgentManagerSacmStopEvent( object sender, StopEventArgs e )
        {
            if( e.RegistrationId == Guid.Empty )
            {
                this._Logger.Info("SubAgentControlClient received broadcast Stop Event ");
                this._Agent?.StopAgent();
                return;
            }
            if( e.RegistrationId == this._Agent.AgentUniqueGuid )
            {
                this._Logger.Info("SubAgentControlClient received Stop Event ");
                this._Agent?.StopAgent();
                return;
            }
            this._Logger.Debug("SubAgentControlClient Stop Event not applicable");
        }

        private void OnSubAgentStarted( object sender, Guid startedAgentId )
        {
            // The exception is thrown inside the controller's event raise, not to callers of this
            // class; a valid id is raised again with this plugin as sender.
            if (startedAgentId == Guid.Empty)
            {
                throw new ArgumentException("StartedAgentId should not be 'empty'", nameof(startedAgentId));
            }

            this.SubAgentStarted?.Invoke(this, startedAgentId);
        }

        /// <summary>
        /// Same rule as OnSubAgentStarted: an empty id throws into the controller's raise, and any
        /// other id is passed to this class's SubAgentStopped subscribers.
        /// </summary>
        private void OnSubAgentStopped(object sender, Guid stoppedAgentId)
        {
            if (stoppedAgentId == Guid.Empty)
            {
                throw new ArgumentException("StoppedAgentId should not be 'empty'", nameof( stoppedAgentId ));
            }

            this.SubAgentStopped?.Invoke(this, stoppedAgentId);
        }

        public event EventHandler<Guid> SubAgentStarted;
        public event EventHandler<Guid> SubAgentStopped;

        /// <summary>
        /// Verify.Operation throws InvalidOperationException with the given message unless the
        /// condition is running, which only GetCurrentSacmCondition sets; this query passes just
        /// the sub-agent id.
        /// </summary>
        public Task<bool> IsSubAgentRunningAsync(Guid subAgentId)
        {
            Microsoft.Verify.Operation(this.PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            return this._subAgentControlManagement.IsSubAgentRunningAsync(subAgentId);
        }

        public Task<bool> StartSubAgentAsync(Guid subAgentId)
        {
            Microsoft.Verify.Operation(this.PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            // Start, stop and restart also pass this agent's unique GUID as the requesting agent,
            // ahead of the target sub-agent id.
            return this._subAgentControlManagement.StartSubAgentAsync(this._Agent.AgentUniqueGuid, subAgentId);
        }

        public Task<bool> StopSubAgentAsync(Guid subAgentId)
        {
            Microsoft.Verify.Operation(this.PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            return this._subAgentControlManagement.StopSubAgentAsync(this._Agent.AgentUniqueGuid, subAgentId);
        }

        public Task<bool> RestartSubAgentAsync(Guid subAgentId)
        {
            Microsoft.Verify.Operation(this.PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            return this._subAgentControlManagement.RestartSubAgentAsync(this._Agent.AgentUniqueGuid, subAgentId);
        }

        public event EventHandler PluginConditionChangeHandler;
        /// <summary>
        /// Returns an already-completed task holding the value read under the condition lock.
        /// </summary>
        public Task<PluginCondition> CurrentConditionAsync()
        {
            return Task.FromResult(this.PluginCondition);
        }

        /// <summary>
        /// The event args are ignored; each change the controller reports triggers a fresh read of
        /// its condition.
        /// </summary>
        private void OnSacmPluginConditionChange(object sender, EventArgs e)
        {
            this.GetCurrentSacmCondition();
        }

        private void GetCurrentSacmCondition()
        {
            // Runs on the thread pool, so the initializing thread, which holds
            // _InitializationLock, does not wait for the controller's answer.
            Task.Run(
                async () =>
                {
                    // Only error and running conditions are copied from the controller. Any other
                    // condition it reports leaves this plugin's condition as it was. A controller
                    // that reports no condition counts as running.
                    var currCond = await ((this._subAgentControlManagement as IFrameworkPluginConditionNotification)?.CurrentConditionAsync() ?? Task.FromResult<PluginCondition>(new PluginRunningCondition()));
                    // The setter takes this same lock again; C# locks are re-entrant for the
                    // holding thread, so the type check and the store happen as one step without
                    // deadlock.
                    lock (_PluginConditionLock)
                    {
                        if (currCond is PluginErrorCondition)
                        {
                            this._Logger.Info("GetCurrentSacmCondition - Plugin is in an error condition");
                            this.PluginCondition = currCond;
                        }
                        else if (currCond is PluginRunningCondition)
                        {
                            this._Logger.Info("GetCurrentSacmCondition - Plugin is in a running condition");
                            this.PluginCondition = currCond;
                        }
                    }
                });
        }

        #region Disposable Support

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Managed cleanup runs only when disposing is true; IsDisposed is set either way, so a
        /// second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    this._pluginConditionCancellation.Cancel();
                    // OnStopPlugin already removed this handler, so it is removed here only while
                    // the plugin is still started.
                    if (!this._pluginStopped)
                    {
                        ((IPluginManagerExposer)this._Agent).PluginManager.PluginsStarted -= this.PluginManagerOnPluginsStarted;
                    }
                    // Each group of handlers is removed only if initialization got far enough to
                    // set that field.
                    if (this._subAgentClientManagement != null)
                    {
                        this._subAgentClientManagement.SacmStopEvent -= this.OnSubAgentManagerSacmStopEvent;
                        this._subAgentClientManagement.ShutdownEvent -= this.OnSubAgentManager_ShutdownEvent;
                        this._subAgentClientManagement.SessionChangeEvent -= this.OnSubAgentManager_SessionChangeEvent;
                        this._subAgentClientManagement.PowerBroadcastEvent -= this.OnSubAgentManager_PowerBroadcastEvent;
                    }
                    if (this._subAgentControlManagement != null)
                    {
                        this._subAgentControlManagement.SubAgentStarted -= this.OnSubAgentStarted;
                        this._subAgentControlManagement.SubAgentStopped -= this.OnSubAgentStopped;
                    }
                    if (this._subAgentControlCondition != null)
                    {
                        this._subAgentControlCondition.PluginConditionChangeHandler -= this.OnSacmPluginConditionChange;
                    }
                    // Clearing the agent makes the power, session and shutdown handlers return
                    // early if an event still arrives.
                    this._Agent = null;
                }

                this.IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared in this class, so the call only has an effect for a derived
            // type that adds one.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
