/*
 * Attaches a fault-only continuation to a fire-and-forget task, so that every flattened inner
 * exception's message is written to the plugin error log.
 */
using System.Threading.Tasks;

namespace Resto.Front.Api.MineNor.CustomExtensions
{
    public static class Extensions
    {
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t =>
                {
                    foreach (var ex in t.Exception.Flatten().InnerExceptions)
                        PluginContext.Log.Error(ex.Message);
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
