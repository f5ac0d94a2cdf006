/*
 * Tracks which orders were split off from which main order, in the shared in-memory map
 * MineNor.OrderExternalData keyed by order id, where each record holds a main order id and a list
 * of child order ids. Saving fills the map and, for split orders, also attaches the record as JSON
 * to each order through PluginContext.Operations, falling back to a pending file store when that
 * write fails. File entries younger than two days are later loaded back into the map, and can be
 * retried per order and removed once written. Lookups read the map, and the parent lookup also
 * reads the JSON attached to the order.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class ExternalDataHelper
    {
        /// <summary>
        /// Every split order gets its own copy of the same record in the map, and then the same
        /// JSON is attached to each order. Each order is handled independently: a failed write
        /// sends only that order's record to the pending file, and the loop goes on to the next
        /// order.
        /// </summary>
        public static void SaveExternalDataToSplittedOrders(ExternalData splitExternalData, IReadOnlyList<IOrder> splitOrders)
        {
            foreach (var splitOrder in splitOrders)  
            {
                // A separate copy per order keeps the entries from sharing one ChildOrders list.
                MineNor.OrderExternalData[splitOrder.Id] = Copy(splitExternalData);
            }

            var serialized = JsonConvert.SerializeObject(splitExternalData);
            foreach (var splitOrder in splitOrders)
            {
                try
                {
                    // The order is fetched again by id rather than using the passed IOrder, so the
                    // write is made against the object Operations currently returns.
                    PluginContext.Operations.AddOrderExternalData(MineNor.externalKeyData, new ExternalDataItem(serialized, true), PluginContext.Operations.GetOrderById(splitOrder.Id), CredentialsHelper.GetCredentials());
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn(string.Format("Failed to write external data to order {0}, saving to file: {1}", splitOrder.Id, ex));
                    try
                    {
                        // The UTC save time is what the two-day age check in
                        // LoadPendingExternalData measures against. If this also fails, the record
                        // lives only in the in-memory map.
                        PendingStore.Save(splitOrder.Id, splitExternalData, DateTime.UtcNow);
                    }
                    catch (Exception fileEx)
                    {
                        PluginContext.Log.Error(string.Format("Failed to save external data of order {0} to file", splitOrder.Id), fileEx);
                    }
                }
            }
        }

        /// <summary>
        /// Created on first access, so the storage directory path is resolved only when a pending
        /// entry is first read or written.
        /// </summary>
        private static PendingExternalDataStore PendingStore
        {
            get { return pendingStore.Value; }
        }

        /// <summary>
        /// Entries older than pendingExternalDataLifetime are removed from the file without being
        /// loaded. For example, one saved 49 hours ago is dropped, while one saved 47 hours ago
        /// goes into the map. Any exception ends the whole loop and is only logged, so entries
        /// after the failing one are not loaded.
        /// </summary>
        public static void LoadPendingExternalData()
        {
            try
            {
                foreach (var pending in PendingStore.GetAll())
                {
                    if (DateTime.UtcNow - pending.SavedAt > pendingExternalDataLifetime)
                    {
                        PluginContext.Log.Info(string.Format(
                            "Removing expired parent link of order {0} from file: {1}",
                            pending.OrderId,
                            JsonConvert.SerializeObject(pending.Data)));
                        PendingStore.Remove(pending.OrderId);
                        continue;
                    }

                    // This overwrites any record already in the map for that order. The entry
                    // stays in the file until WritePendingExternalData succeeds or it expires.
                    MineNor.OrderExternalData[pending.OrderId] = pending.Data;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Failed to read pending external data file", ex);
            }
        }

        /// <summary>
        /// Retries attaching one order's file entry. It returns quietly, leaving the entry in the
        /// file, when there is no entry or the order is missing, closed or deleted.
        /// </summary>
        public static void WritePendingExternalData(Guid orderId)
        {
            try
            {
                var pending = PendingStore.GetAll().FirstOrDefault(x => x.OrderId == orderId);
                if (pending == null)
                {
                    return;
                }

                var order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                {
                    return;
                }

                PluginContext.Operations.AddOrderExternalData(
                    MineNor.externalKeyData,
                    new ExternalDataItem(JsonConvert.SerializeObject(pending.Data), true),
                    order,
                    CredentialsHelper.GetCredentials());

                // Removal comes only after a successful write, so if AddOrderExternalData throws,
                // the entry is kept for a later retry.
                PendingStore.Remove(orderId);
                PluginContext.Log.Info(string.Format(
                    "Wrote parent link from file to order {0} ({1}): {2}",
                    orderId,
                    order.Number,
                    JsonConvert.SerializeObject(pending.Data)));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn(string.Format(
                    "Failed to write parent link from file to order {0}, keeping it in file: {1}",
                    orderId,
                    ex));
            }
        }

        /// <summary>
        /// The record comes from, in order of precedence: the parsed string, a copy of the existing
        /// map entry, or a new record naming the order itself as main. The ids of orders are then
        /// merged into ChildOrders. Only the map is updated here; nothing is attached to the order.
        /// </summary>
        public static void SaveExternalData(IOrder order, string externalDataAsString, IReadOnlyList<IOrder> orders)
        {
            // Если не пришла нам доп. информация в notification/order, то для нас на заказ останется старая информация.
            ExternalData externalData = externalDataAsString == null ? null : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
            // Copying means the changes below go to a new object, which then replaces the map
            // entry.
            if(externalData == null && MineNor.OrderExternalData.TryGetValue(order.Id, out var existingData) && existingData!=null)
                externalData = Copy(existingData);
            
            if (externalData == null)
            {
                externalData = new ExternalData
                {
                    MainOrderId = order.Id
                };
            }
            
            if (externalData.MainOrderId == Guid.Empty)
                externalData.MainOrderId = order.Id;
            
            // Duplicates are dropped and first occurrences keep their place. For example, existing
            // [A, B] plus orders [B, C] gives [A, B, C].
            externalData.ChildOrders = (externalData.ChildOrders ?? new List<Guid>()).Concat(orders.Select(a => a.Id)).Distinct().ToList();

            MineNor.OrderExternalData[order.Id] = externalData;
        }

        /// <summary>
        /// Walks the main order's ChildOrders in stored order and returns the first order whose
        /// outstanding sum matches the payment. A child id that no longer resolves to an order is
        /// matched to another map entry whose MainOrderId equals that id (a recreated order), and
        /// that entry's children are checked instead. Returns null when the main order has no map
        /// entry or nothing matches.
        /// </summary>
        public static IOrder GetChildOrder(Guid orderId, FiscalNotificationPaymentInfo data)
        {
            if (MineNor.OrderExternalData.TryGetValue(orderId, out var mainOrderData))
            {
                foreach (var childOrderId in mainOrderData.ChildOrders)
                {
                    var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);

                    // Если заказ не найден, проверяем, пересоздан ли он (RecreatedOrder)
                    if (childOrder == null)
                    {
                        // If several entries share this MainOrderId, the one found depends on the
                        // dictionary's enumeration order.
                        var recreatedContextPair = MineNor.OrderExternalData
                            .FirstOrDefault(kvp => kvp.Value.MainOrderId == childOrderId);

                        // FirstOrDefault on key/value pairs returns a default struct, not null, so
                        // "not found" is detected by comparing with the default pair.
                        if (!recreatedContextPair.Equals(default(KeyValuePair<Guid, ExternalData>)))
                        {
                            PluginContext.Log.Info($"[Search] Найден пересозданный заказ {recreatedContextPair.Key}, проверяем его дочерние заказы...");

                            // У нового контекста ChildOrders могут содержать Guid из PaymentSystem,
                            // поэтому мы ВСЕГДА делаем TryGetOrderById, чтобы загрузить актуальный Server-объект
                            foreach (var newChildOrderId in recreatedContextPair.Value.ChildOrders)
                            {
                                var newChildOrder = PluginContext.Operations.TryGetOrderById(newChildOrderId);
                                if (newChildOrder != null)
                                {
                                    var checkResult = CheckOrder(data, newChildOrder);
                                    if (checkResult != null)
                                        return checkResult;
                                }
                            }
                        }
                        else
                        {
                            PluginContext.Log.Info($"[Search] Пересозданный заказ для {childOrderId} не найден в кэше, пропускаем.");
                        }
                    }
                    else
                    {
                        var checkResult = CheckOrder(data, childOrder);
                        if (checkResult != null)
                            return checkResult;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The outstanding sum is ResultSum minus prepay payments minus payments processed as a
        /// discount, and it must equal data.Amount exactly. For example, ResultSum 1000, prepay 300
        /// and discount 100 give 600, which matches only an Amount of 600.
        /// </summary>
        private static IOrder CheckOrder(FiscalNotificationPaymentInfo data, IOrder childOrder)
        {
            PluginContext.Log.Info($"[Check] Проверяем заказ {childOrder.Id} | Сумма: {childOrder.ResultSum} | Статус: {childOrder.Status}");

            var prepaySum = childOrder.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
            var discountSum = childOrder.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
            var finalSum = childOrder.ResultSum - prepaySum - discountSum;

            if (finalSum == data.Amount)
            {
                PluginContext.Log.Info($"[Check] Заказ {childOrder.Id} подходит по сумме ({finalSum}) | Статус: {childOrder.Status}");
                return childOrder;
            }

            PluginContext.Log.Info($"[Check] Заказ {childOrder.Id} не подходит: ожидалось {data.Amount}, получено {finalSum}");
            return null;
        }

        /// <summary>
        /// Returns the orders split from orderId, or rethrows ex through ExceptionDispatchInfo,
        /// which keeps the original stack trace. Ids are collected only when order is null:
        /// orderId's stored ChildOrders, plus the keys of other entries whose MainOrderId is
        /// orderId. When order is given or nothing is found, ex is rethrown.
        /// </summary>
        public static List<Guid> HandleSplittedOrders(Guid? orderId, IOrder order, Exception ex)
        {
            if (!orderId.HasValue && order == null)
            {
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            if (!orderId.HasValue)
            {
                PluginContext.Log.Info("[Handle] orderId отсутствует, связанные заказы определить невозможно.");
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            var relatedOrders = new List<Guid>();
            try
            {
                PluginContext.Log.Info($"[Handle] Обрабатываем разбитые заказы для orderId={orderId}...");

                // Предварительная выборка дочерних заказов
                var foundOuterChildOrders = MineNor.OrderExternalData
                    .Where(kvp => kvp.Key != orderId.Value && kvp.Value?.MainOrderId == orderId.Value)
                    .ToList();

                if (MineNor.OrderExternalData.TryGetValue(orderId.Value, out var relatedMainOrder))
                {
                    PluginContext.Log.Info($"[Handle] Заказ {orderId} был ранее разбит на дочерние: [{string.Join(", ", relatedMainOrder.ChildOrders)}]");
                    if (order == null)
                        relatedOrders.AddRange(relatedMainOrder.ChildOrders);
                }

                foreach (var foundChildOrder in foundOuterChildOrders)
                {
                    if (order == null)
                    {
                        if (!foundChildOrder.Equals(default(KeyValuePair<Guid, ExternalData>)))
                        {
                            PluginContext.Log.Info($"[Handle] Найден дочерний заказ {foundChildOrder.Key} с родителем {orderId}");
                            relatedOrders.Add(foundChildOrder.Key);
                        }
                    }
                }

                if (relatedOrders.Any())
                {
                    PluginContext.Log.Info($"[Handle] Найдено {relatedOrders.Count} связанных заказов: [{string.Join(", ", relatedOrders)}]");
                    // An id can be both in ChildOrders and the key of an outer entry, so the
                    // logged count can exceed the returned count. For example, children [A, B]
                    // plus an outer entry A are logged as 3 and returned as [A, B].
                    return relatedOrders.Distinct().ToList();
                }

                PluginContext.Log.Info($"[Handle] Связанных заказов не найдено для {orderId}, пробрасываем исходное исключение.");
                // This rethrow is also caught below, logged at Info level and propagated.
                ExceptionDispatchInfo.Capture(ex).Throw();
                return relatedOrders;
            }
            catch (Exception innerEx)
            {
                PluginContext.Log.Info("[Handle] Исключение при обработке разбитых заказов: " + innerEx.Message);
                throw;
            }
        }

        /// <summary>
        /// Возвращает список ID дочерних заказов для основного заказа.
        /// </summary>
        public static List<Guid> GetChildOrders(Guid mainOrderId)
        {
            // ToList returns a new list, so callers cannot change the stored ChildOrders. When the
            // id has no entry, the reverse lookup by MainOrderId is used.
            if (MineNor.OrderExternalData.TryGetValue(mainOrderId, out var externalData))
            {
                PluginContext.Log.Info($"[GetChildOrders] Для заказа {mainOrderId} найдены дочерние заказы: [{string.Join(", ", externalData.ChildOrders)}]");
                return externalData.ChildOrders.ToList();
            }

            return GetChildrenByMainOrderId(mainOrderId);
        }

        private static List<Guid> GetChildrenByMainOrderId(Guid mainOrderId)
        {
            return MineNor.OrderExternalData.Where(kvp => kvp.Value.MainOrderId == mainOrderId).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// The map is checked first. If its record gives no usable parent, the JSON attached to the
        /// order under MineNor.externalKeyData is read instead. Read or parse errors are logged,
        /// and null is returned.
        /// </summary>
        public static Guid? GetParentOrderId(IOrder order)
        {
            if (order == null)
                return null;
            
            if (MineNor.OrderExternalData.TryGetValue(order.Id, out var externalData))
            {
                Guid? parentOrderId = GetParentId(externalData, order.Id);
                if (parentOrderId.HasValue)
                    return parentOrderId;
            }

            try
            {
                var rawExternalData = order.TryGetOrderExternalDataByKey(MineNor.externalKeyData);
                if (string.IsNullOrEmpty(rawExternalData))
                    return null;

                return GetParentId(JsonConvert.DeserializeObject<ExternalData>(rawExternalData), order.Id);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка получения родительского заказа для {order.Id}", ex);
                return null;
            }
        }

        /// <summary>
        /// A record naming the order itself as main yields null, so a main order is never reported
        /// as its own parent. For example, order X with MainOrderId X gives null, while order Y
        /// with MainOrderId X gives X.
        /// </summary>
        private static Guid? GetParentId(ExternalData externalData, Guid orderId)
        {
            if (externalData == null || externalData.MainOrderId == Guid.Empty || externalData.MainOrderId == orderId)
                return null;
            return externalData.MainOrderId;
        }

        public static void ClearExternalData()
        {
            // Only the in-memory map is cleared; the pending file is left as it is.
            MineNor.OrderExternalData.Clear();
            PluginContext.Log.Info("[Cleanup] Кэш OrderExternalData успешно очищен при остановке плагина.");
        }

        private static ExternalData Copy(ExternalData source)
        {
            // A null ChildOrders becomes an empty list, and a non-null one is copied into a new
            // list.
            return new ExternalData
            {
                MainOrderId = source.MainOrderId,
                ChildOrders = source.ChildOrders?.ToList() ?? new List<Guid>()
            };
        }

        /// <summary>
        /// The file sits in the plugin's data storage directory, and warnings from the store go to
        /// the plugin log.
        /// </summary>
        private static readonly Lazy<PendingExternalDataStore> pendingStore = new Lazy<PendingExternalDataStore>(() =>
            new PendingExternalDataStore(
                System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "pending-external-data.json"),
                message => PluginContext.Log.Warn(message)));

        private static readonly TimeSpan pendingExternalDataLifetime = TimeSpan.FromDays(2);

        public class ExternalData
        {
            // Id основного заказа (целого, который разбивается на дочерние)
            public Guid MainOrderId { get; set; }
            // Список дочерних заказов (разбитых из основного)
            public List<Guid> ChildOrders { get; set; } = new List<Guid>();
        }
    }
}
