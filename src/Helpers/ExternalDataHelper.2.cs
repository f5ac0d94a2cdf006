using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;


namespace Resto.Front.Api.MineNor.Helpers
{
    /// <summary>
    /// Вспомогательный класс для работы с внешними данными заказов, в которых хранится связь между головным и дочерними заказами.
    /// </summary>
    public static class ExternalDataHelper
    {
        /// <summary>
        /// Структура для хранения внешних данных заказа в формате JSON.
        /// Поле ChildOrders инициализуруется для выполнения автоматической десериализации объекта json из строки на сервере Ресто.
        /// </summary>
        public class ExternalData
        {
            /// <summary>
            /// Guid.Empty here is treated as "no parent" by GetParentId and is replaced with the
            /// current order id when saving.
            /// </summary>
            public Guid MainOrderId { get; set; }
            /// <summary>
            /// The initializer keeps ChildOrders non-null when JSON lacks the field, so Concat and
            /// string.Join never see null.
            /// </summary>
            public List<Guid> ChildOrders { get; set; } = new List<Guid>();
        }

        /// <summary>
        /// Записывает внешние данные заказов, в которых хранится связь между головным и дочерними заказами.
        /// Собирает данные для расщеплённого заказа.
        /// </summary>
        /// <param name="order">Заказ, к которому привязываются внешние данные.</param>
        /// <param name="externalDataAsString">Строка с внешними данными заказа (JSON).</param>
        /// <param name="orders">Список дочерних заказов.</param>
        public static void SaveExternalData(IOrder order, string externalDataAsString, IReadOnlyList<IOrder> orders)
        {
            // Null JSON, or JSON that deserializes to null (for example "null"), both fall back to
            // a record whose parent is this order.
            ExternalData externalData;
            if (externalDataAsString != null)
            {
                externalData = JsonConvert.DeserializeObject<ExternalData>(externalDataAsString)
                               ?? new ExternalData { MainOrderId = order.Id };
            }
            else
            {
                externalData = new ExternalData { MainOrderId = order.Id };
            }

            // Исправление: если вдруг MainOrderId оказался Guid.Empty, то подставляем актуальный заказ
            if (externalData.MainOrderId == Guid.Empty)
            {
                externalData.MainOrderId = order.Id;
            }

            // Merges the children already stored with the new ones; Distinct keeps repeated saves
            // from adding the same child twice, and first-seen order is kept.
            externalData.ChildOrders = externalData.ChildOrders
                .Concat(orders.Select(a => a.Id)) // Собираем все ID дочерних заказов
                .Distinct() // Удаляем дубликаты, если такие есть
                .ToList(); // Преобразуем в список

            // Сохраняем в памяти (но не используем Operations.SetOrderExternalData)
            MineNor.OrderExternalData[order.Id] = externalData;
        }

        /// <summary>
        /// Записывает внешние данные в заказ и сохраняет их в памяти.
        /// </summary>
        /// <param name="splitExternalData">Внешние данные заказа.</param>
        /// <param name="orderId">Идентификатор заказа.</param>
        public static void SaveExternalDataToSplittedOrders(ExternalData splitExternalData, Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // Stores the link on the order itself so GetParentOrderId can rebuild it after the
            // in-memory cache is gone; the cache is then updated under the same id.
            PluginContext.Operations.AddOrderExternalData(MineNor.externalKeyData, new ExternalDataItem(JsonConvert.SerializeObject(splitExternalData), true), order, CredentialsHelper.GetCredentials());
            // Сохраняем в памяти
            MineNor.OrderExternalData[orderId] = splitExternalData;
        }

        /// <summary>
        /// Получает дочерний заказ, соответствующий внешнему идентификатору заказа и данным о фискализации.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        /// <param name="data">Данные фискализации.</param>
        /// <returns>Дочерний заказ или null, если не найден.</returns>
        public static IOrder GetChildOrder(Guid orderId, FiscalNotificationPaymentInfo data)
        {
            // Сначала проверяем в памяти
            if (MineNor.OrderExternalData.TryGetValue(orderId, out var externalData))
            {
                // Children are tried in stored order and the first one whose relevant sum equals
                // the notice amount wins, so two children with equal sums resolve to the earlier
                // one.
                foreach (var childOrderId in externalData.ChildOrders)
                {
                    var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);
                    if (childOrder == null)
                    {
                        // Заказ мог быть пересоздан → ищем по MainOrderId
                        var recreatedOrderEntry = MineNor.OrderExternalData.FirstOrDefault(kvp =>
                            kvp.Value.MainOrderId == childOrderId);

                        // FirstOrDefault on a dictionary returns a default pair (Guid.Empty key,
                        // null value) when nothing matches, so it is compared with default to
                        // detect "not found".
                        if (!recreatedOrderEntry.Equals(default(KeyValuePair<Guid, ExternalData>)))
                        {
                            PluginContext.Log.Info($"[Search] Найден пересозданный заказ {recreatedOrderEntry.Key}, проверяем его дочерние заказы...");

                            foreach (var newChildId in recreatedOrderEntry.Value.ChildOrders)
                            {
                                var newChildOrder = PluginContext.Operations.TryGetOrderById(newChildId);
                                if (newChildOrder != null)
                                {
                                    var result = CheckOrder(data, newChildOrder);
                                    if (result != null)
                                    {
                                        return result;
                                    }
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
                        var result = CheckOrder(data, childOrder);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }

            // Also returned when the order has no cache entry at all; the order's own stored
            // external data is not read here.
            return null;
        }


        /// <summary>
        /// Проверяет, совпадает ли сумма заказа с суммой из данных фискализации.
        /// </summary>
        /// <param name="data">Данные фискализации.</param>
        /// <param name="childOrder">Проверяемый заказ.</param>
        /// <returns>Заказ, если сумма совпадает, иначе null.</returns>
        private static IOrder CheckOrder(FiscalNotificationPaymentInfo data, IOrder childOrder)
        {
            // Matches a child by the amount still to be fiscalized.
            PluginContext.Log.Info($"[Check] Проверяем заказ {childOrder.Id} | Сумма: {childOrder.ResultSum} | Статус: {childOrder.Status}");

            // Исключаем суммы предоплат
            var prepaySum = childOrder.Payments
                .Where(x => x.IsPrepay)
                .Sum(x => x.Sum);

            // Исключаем суммы скидок (чтобы корректно учитывать разбиение заказа)
            var discountSum = childOrder.Payments
                .Where(x => x.IsProcessedAsDiscount)
                .Sum(x => x.Sum);

            // Рассчитываем сумму
            var relevantSum = childOrder.ResultSum - prepaySum - discountSum;

            // Exact decimal comparison, no tolerance. Example: ResultSum 1500, prepay 500,
            // discount payments 200 gives 800, which matches only a notice amount of exactly 800.
            if (relevantSum == data.Amount)
            {
                PluginContext.Log.Info($"[Check] Заказ {childOrder.Id} подходит по сумме ({relevantSum}) | Статус: {childOrder.Status}");
                return childOrder;
            }

            PluginContext.Log.Info($"[Check] Заказ {childOrder.Id} не подходит: ожидалось {data.Amount}, получено {relevantSum}");
            return null;
        }


        /// <summary>
        /// Обрабатывает случай, когда основной заказ уже был расщеплён и его нельзя загрузить напрямую.
        /// </summary>
        /// <param name="orderId">ID основного заказа.</param>
        /// <param name="order">Основной заказ.</param>
        /// <param name="ex">Исходное исключение.</param>
        /// <returns>Список связанных (дочерних) заказов или пробрасывает исключение.</returns>
        public static List<Guid> HandleSplittedOrders(Guid? orderId, IOrder order, Exception ex)
        {
            // With neither an id nor an order there is nothing to look up; the original exception
            // is rethrown with its stack trace kept.
            if (orderId == null && order == null)
            {
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            if (orderId == null)
            {
                PluginContext.Log.Info("[Handle] orderId отсутствует, связанные заказы определить невозможно.");
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            // Children come from two sources: the list stored under orderId, and every cache entry
            // whose MainOrderId is orderId; duplicates are removed before returning.
            var relatedOrders = new List<Guid>();

            try
            {
                PluginContext.Log.Info($"[Handle] Обрабатываем разбитые заказы для orderId={orderId}...");


                // Ключи в кэше OrderExternalData не соответствуют orderId, так как кэш может быть пересоздан в случае разбиения заказа, и ключ (Guid) меняется
                var keys = MineNor.OrderExternalData
                    .Where(kvp => kvp.Key != orderId.Value && kvp.Value?.MainOrderId == orderId.Value)
                    .ToList();

                // Проверяем, есть ли сохранённые дочерние заказы в памяти
                if (MineNor.OrderExternalData.TryGetValue(orderId.Value, out var externalData))
                {
                    PluginContext.Log.Info($"[Handle] Заказ {orderId} был ранее разбит на дочерние: [{string.Join(", ", externalData.ChildOrders)}]");
                    // Children are collected only when order is null, meaning the main order could
                    // not be loaded; with a loaded order the lookup always ends by rethrowing ex.
                    if (order == null) // Заказ был разбит
                    {
                        relatedOrders.AddRange(externalData.ChildOrders);
                    }
                }

                // Ищем заказы, для которых основной заказ является родительским
                foreach (var childOrder in keys)
                {
                    if (order == null) // Заказ был разбит
                    {
                        if (!childOrder.Equals(default(KeyValuePair<Guid, ExternalData>)))
                        {
                            PluginContext.Log.Info($"[Handle] Найден дочерний заказ {childOrder.Key} с родителем {orderId}");
                            relatedOrders.Add(childOrder.Key);
                        }
                    }
                }

                if (relatedOrders.Any())
                {
                    PluginContext.Log.Info($"[Handle] Найдено {relatedOrders.Count} связанных заказов: [{string.Join(", ", relatedOrders)}]");
                    // The count logged above is taken before Distinct, so it can exceed the number
                    // of ids returned.
                    return relatedOrders.Distinct().ToList();
                }
                else
                {
                    PluginContext.Log.Info($"[Handle] Связанных заказов не найдено для {orderId}, пробрасываем исходное исключение.");
                    // Rethrowing here is caught by the catch below, logged, and rethrown again, so
                    // callers receive the original exception.
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info($"[Handle] Исключение при обработке разбитых заказов: {e.Message}");
                throw;
            }

            // Never reached in practice: the try block either returns or throws.
            return relatedOrders;
        }

        /// <summary>
        /// Returns the stored child list if the order has a cache entry; otherwise falls back to
        /// entries that name this order as MainOrderId. An empty list means no links are known.
        /// </summary>
        public static List<Guid> GetChildOrders(Guid mainOrderId)
        {
            // Проверяем, есть ли сохраненные дочерние заказы
            if (MineNor.OrderExternalData.TryGetValue(mainOrderId, out var externalData))
            {
                PluginContext.Log.Info($"[GetChildOrders] Для заказа {mainOrderId} найдены дочерние заказы: [{string.Join(", ", externalData.ChildOrders)}]");
                // Returns a copy so callers cannot change the cached list.
                return externalData.ChildOrders.ToList();
            }

            // Если в памяти дочернего заказа не нашли, пытаемся найти его через `MainOrderId`
            return GetChildrenByMainOrderId(mainOrderId);
        }

        private static List<Guid> GetChildrenByMainOrderId(Guid mainOrderId)
        {
            return MineNor.OrderExternalData
                .Where(kvp => kvp.Value.MainOrderId == mainOrderId)
                .Select(x=>x.Key)
                .ToList();
        }

        /// <summary>
        /// Метод получения родительского Guid для дочернего заказа 
        /// </summary>
        /// <param name="order">Дочерний заказ.</param>
        /// <returns>Идентификатор родительского заказа или null.</returns>
        public static Guid? GetParentOrderId(IOrder order)
        {
            if (order == null)
            {
                return null;
            }

            // Попытка найти родительский заказ в памяти
            if (MineNor.OrderExternalData.TryGetValue(order.Id, out var externalData))
            {
                // A cache entry whose MainOrderId is the order's own id marks a main order, so it
                // yields no parent and the stored external data is checked next.
                var parentId = GetParentId(externalData, order.Id);
                if (parentId.HasValue)
                {
                    return parentId;
                }
            }

            // Попытка восстановить связь через сохраненные external data
            // то есть оригинально пытаемся найти заказ к которому относится этот
            try
            {
                // Falls back to data saved on the order by SaveExternalDataToSplittedOrders, which
                // survives after the in-memory cache is cleared.
                var externalDataString = order.TryGetOrderExternalDataByKey(MineNor.externalKeyData);
                if (string.IsNullOrEmpty(externalDataString))
                {
                    return null;
                }

                var parsedData = JsonConvert.DeserializeObject<ExternalData>(externalDataString);
                return GetParentId(parsedData, order.Id);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка получения родительского заказа для {order.Id}", ex);
                return null;
            }
        }

        private static Guid? GetParentId(ExternalData externalData, Guid orderId)
        {
            // No parent when data is missing, the id is empty, or the order points to itself as
            // main.
            return externalData == null || externalData.MainOrderId == Guid.Empty || externalData.MainOrderId == orderId
                ? (Guid?)null
                : externalData.MainOrderId;
        }

        /// <summary>
        /// Метод для очистки кэша при остановке плагина.
        /// </summary>
        public static void ClearExternalData()
        {
            MineNor.OrderExternalData.Clear();
            PluginContext.Log.Info("[Cleanup] Кэш OrderExternalData успешно очищен при остановке плагина.");
        }
    }
}
