/*
 * Finds the INN for a point-of-sale name by scanning the "name|inn" strings in the pos_inn
 * setting, and keeps a second lookup that reads INNs by Guid from an in-memory dictionary.
 * OrderConverter uses the name overload to fill the classificator's inn.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using System;
using System.Collections.Concurrent;
using System.Linq;


namespace Resto.Front.Api.MineNor.Helpers
{
    /// <summary>
    /// Статический класс для работы с данными заказов
    /// </summary>
    public static class InnHelper
    {
        /// <summary>
        /// Read by GetInn(Guid); nothing in this class writes to it.
        /// </summary>
        private static ConcurrentDictionary<Guid, string> order_items_inns = new ConcurrentDictionary<Guid, string>();

        public static string GetInn(Guid id)
        {
            // TryGetValue leaves result null when the id is absent, so a missing key yields null
            // rather than an exception.
            order_items_inns.TryGetValue(id, out var result);
            return result;
        }

        public static string GetInn(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                // The ?. and Enumerable.Empty keep this log line working when pos_inn is null. The
                // foreach below would then throw and fall into the catch, which returns null.
                PluginContext.Log.Info("Get inn for: " + name + " in " + string.Join(",", Settings.Default.pos_inn?.Cast<string>() ?? Enumerable.Empty<string>()));  
                foreach (var similarRule in Settings.Default.pos_inn)
                {
                    var data = similarRule.Split('|');
                    // Entries without '|' are skipped, and the first match wins. Both names are
                    // trimmed and compared case-insensitively, while the INN part is returned
                    // untrimmed. For example, "Bar|7701" matches " bar " and returns "7701".
                    if (data.Length >= 2 && string.Equals(data[0].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) 
                    {
                        var inn = data[1];
                        PluginContext.Log.Info("Get inn for: " + name + " inn " + inn);
                        return inn;
                    }
                }

                return null; 
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error getting inn for: " + name, ex);
                return null;
            }
        }

    }
}
