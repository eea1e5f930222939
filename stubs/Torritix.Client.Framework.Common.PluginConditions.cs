// Stand-in for the agent framework's plug-in conditions, which cannot be had here.
namespace Torritix.Client.Framework.Common.PluginConditions
{
    public abstract class PluginCondition
    {
    }

    public class CreatedPluginCondition : PluginCondition
    {
    }

    public class PluginStartedCondition : PluginCondition
    {
    }

    public class PluginStoppedCondition : PluginCondition
    {
    }

    public class PluginErrorCondition : PluginCondition
    {
    }

    public class PluginRunningCondition : PluginCondition
    {
    }
}
