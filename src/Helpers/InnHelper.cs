/*
 * Looks up an INN by POS name in the pos_inn setting, whose entries have the form "name|inn". The
 * first entry whose name matches, ignoring case and surrounding spaces, is used. A result is
 * logged only when it differs from the last one logged for that name, and clearing resets that
 * memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class InnHelper
    {
        private static ConcurrentDictionary<Guid, string> order_items_inns = new ConcurrentDictionary<Guid, string>();
        /// <summary>
        /// Keys ignore case, so "Bar" and "BAR" share one remembered result.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> loggedInnByPos = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string GetInn(Guid id)
        {
            order_items_inns.TryGetValue(id, out var result);
            return result;
        }

        public static string GetInn(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                    return null;

                var sections = Properties.Settings.Default.pos_inn?.Cast<string>().ToList();

                string inn = null;
                foreach (var section in sections ?? Enumerable.Empty<string>())
                {
                    // Extra segments are ignored and the INN is not trimmed. For example, "Bar |
                    // 123|x" gives the name "Bar" and the INN " 123".
                    var parts = section.Split('|');
                    if (parts.Length >= 2 &&
                        string.Equals(parts[0].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        inn = parts[1];
                        break;
                    }
                }

                LogResultIfChanged(name, inn, sections);

                return inn;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error getting inn for: " + name, ex);
                return null;
            }
        }

        public static void ClearLoggedResults()
        {
            loggedInnByPos.Clear();
        }

        private static void LogResultIfChanged(string name, string inn, IEnumerable<string> posInns)
        {
            var key = name.Trim();
            // "Not found" is remembered as an empty string, so its warning repeats only after the
            // result changes.
            var value = inn ?? string.Empty;

            if (loggedInnByPos.TryGetValue(key, out var prev) && prev == value)
                return;

            loggedInnByPos[key] = value;
            if (inn != null)
                PluginContext.Log.Info("Get inn for: " + name + " inn " + inn);
            else
                PluginContext.Log.Warn("Get inn for: " + name + " not found in " + string.Join(",", posInns ?? Enumerable.Empty<string>()));
        }
    }
}
