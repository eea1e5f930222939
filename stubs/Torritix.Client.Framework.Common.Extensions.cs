// Stand-in for the agent framework's event extensions, which cannot be had here.
namespace Torritix.Client.Framework.Common.Extensions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public static class EventHandlerExtensions
    {
        // Raises the event on the thread pool without waiting; nothing runs once the token is
        // cancelled, and a subscriber's exception is logged instead of lost.
        public static void AsyncFireAndForget(this EventHandler handler, object sender, EventArgs args, CancellationToken token, ILog log)
        {
            Task.Run(
                () =>
                {
                    try
                    {
                        handler(sender, args);
                    }
                    catch (Exception e)
                    {
                        log.Error(e, "Exception in an event subscriber");
                    }
                },
                token);
        }
    }
}
