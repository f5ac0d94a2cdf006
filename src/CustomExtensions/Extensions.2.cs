/*
 * Adds a continuation that runs only if the task faults. It writes each inner exception message to
 * the plugin log.
 */
using System.Threading.Tasks;

namespace Resto.Front.Api.MineNor.CustomExtensions
{
    public static class Extensions
    {
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(
                t =>
                {
                    // Flatten unwraps nested AggregateExceptions, so each leaf exception is logged
                    // on its own.
                    foreach (var e in t.Exception.Flatten().InnerExceptions)
                    {
                        PluginContext.Log.Error(e.Message);
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
