// Stand-in for the agent framework's Common namespace, which cannot be had here.
namespace Torritix.Client.Framework.Common
{
    using System;

    public interface ILog
    {
        void Debug(string message);
        void Trace(string message);
        void Info(string message);
        void Error(Exception exception, string message);
    }

    // The plug-in uses only the default value.
    public enum PluginOrderGroupType
    {
    }
}
