/*
 * Turns async lambdas into event handlers that log their failures.
 */
namespace BrineRex.Support;

public static class ThreadingHelpers
{
    /// <summary>
    /// Wraps an async handler for an event of any argument type; an exception is logged instead of
    /// escaping the async void.
    /// </summary>
    public static EventHandler<object> SafeRunAsyncEventHandler(Func<Task> handler, ISqliteLogger logger) =>
        async (_, _) => await SafeRunAsync(handler, logger);

    public static EventHandler SafeRunAsyncEventHandlerNoArgs(Func<Task> handler, ISqliteLogger logger) =>
        async (_, _) => await SafeRunAsync(handler, logger);

    private static async Task SafeRunAsync(Func<Task> handler, ISqliteLogger logger)
    {
        try
        {
            await handler();
        }
        catch (Exception e)
        {
            logger.LogError("event handler failed", e);
        }
    }
}
