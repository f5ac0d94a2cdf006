/*
 * Builds the outbound order model from an iiko order, covering table, status, sums, line items and
 * a point-of-sale classificator. The POS name is resolved once per conversion and passed to
 * OrderItemHelper, so the items and the classificator use the same name. Successfully resolved
 * names are cached per order id in a shared static map, which callers can also fill through
 * RememberPosName and reset through ClearRememberedPosNames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Models;
using static System.String;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class OrderConverter
    {
        private static ConcurrentDictionary<Guid, Guid> order_reverse_id_mapping = new ConcurrentDictionary<Guid, Guid>();
        /// <summary>
        /// Maps order id to POS name. It is shared across threads, which is why it is a
        /// ConcurrentDictionary, and entries live until ClearRememberedPosNames is called.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, string> posNameByOrder = new ConcurrentDictionary<Guid, string>();

        public static void RememberPosName(Guid orderId, string posName)
        {
            // A null name is not stored, so a name remembered earlier for the order survives a
            // later failed resolution.
            if (posName != null)
                posNameByOrder[orderId] = posName;
        }

        public static void ClearRememberedPosNames()
        {
            posNameByOrder.Clear();
        }

        /// <summary>
        /// Closed or deleted orders use the first payment's POS, or else the remembered name. Split
        /// child orders that have a remembered name reuse it. All other orders query
        /// NeedToSplitOrderBeforePayment and remember the result, and if that call throws, the
        /// payment-based fallback is returned.
        /// </summary>
        public static string ResolvePosName(IOrder order)
        {
            posNameByOrder.TryGetValue(order.Id, out var splitPosName);
            // Fallback chain: the first payment's point of sale, else the remembered name, else
            // null.
            var paymentPosName = order.Payments?.FirstOrDefault()?.PointOfSale?.Name ?? splitPosName;
            // Finished orders skip the live split query and rely only on payment or cached data.
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                return paymentPosName;
            // A child of a split order reuses its remembered name instead of querying again.
            if (splitPosName != null && ExternalDataHelper.GetParentOrderId(order).HasValue)
                return splitPosName;

            try
            {
                // A null result is still passed to RememberPosName, which ignores it, and null is
                // returned.
                var posName = PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale?.Name;
                RememberPosName(order.Id, posName);
                return posName;
            }
            catch (Exception ex)
            {
                var fallback = paymentPosName;
                var fallbackInfo = fallback == null ? "pos not resolved" : $"fallback pos used: '{fallback}'";
                // This is an exact type check. A plain ArgumentException is logged as a warning
                // with only its message, while subclasses such as ArgumentNullException and every
                // other failure are logged as errors with the full exception.
                if (ex.GetType() == typeof(ArgumentException))
                    PluginContext.Log.Warn($"NeedToSplitOrderBeforePayment failed for order {order.Id}, {fallbackInfo}: {ex.Message}");
                else
                    PluginContext.Log.Error($"NeedToSplitOrderBeforePayment failed for order {order.Id}, {fallbackInfo}", ex);
                return fallback;
            }
        }

        /// <summary>
        /// posName and parent_order_uuid override values that would otherwise be derived;
        /// requestedTableNumber selects among several tables.
        /// </summary>
        public static Order ConvertToYandexOrder(IOrder order, Guid? parent_order_uuid = null, string posName = null, string requestedTableNumber = null)
        {
            if (posName == null)
                posName = ResolvePosName(order);
            var parentOrderId = parent_order_uuid ?? ExternalDataHelper.GetParentOrderId(order);
            var yandexOrder = new Order
            {
                table_id = GetTableId(order, requestedTableNumber),
                order_uuid = order_reverse_id_mapping.ContainsKey(order.Id) ? order_reverse_id_mapping[order.Id].ToString() : order.Id.ToString(),
                inner_order_id = order.Number.ToString(),
                status = order.Status == OrderStatus.New ? State.open : order.Status == OrderStatus.Bill ? State.freeze : State.paid,
                amount = order.ResultSum,
                amount_total = order.FullSum,
                discount_val = order.FullSum - order.ResultSum,
                items = OrderItemHelper.GetOrderItems(order.Items, posName),
                waiter_id = order.Waiter?.Id.ToString() ?? order.Cashier?.Id.ToString(),
                waiter_name = order.Waiter?.Name ?? order.Cashier?.Name,
                pos_order_type = GetOrderType(order),
                tips_link = order.Waiter?.CellPhone,
                parent_order_uuid = parentOrderId?.ToString(),
                classificators = posName == null ? null : new List<Classificator> { new Classificator { name = posName, inn = InnHelper.GetInn(posName), result_sum = order.ResultSum } }
            };

            return yandexOrder;
        }

        /// <summary>
        /// Returns the id of the first table whose number text equals requestedTableNumber,
        /// otherwise the first table's id, and null when the order has no tables. For tables 5 and
        /// 7, a request of "7" returns table 7's id and a request of "9" returns table 5's id.
        /// </summary>
        private static string GetTableId(IOrder order, string requestedTableNumber)
        {
            var tables = order.Tables;
            if (tables == null || tables.Count == 0)
                return null;

            if (!string.IsNullOrEmpty(requestedTableNumber))
            {
                var match = tables.FirstOrDefault(t => t.Number.ToString() == requestedTableNumber);
                if (match != null)
                    return match.Id.ToString();
            }

            return tables[0].Id.ToString();
        }

        /// <summary>
        /// Delivery is tested before banquet, so a delivery order flagged as banquet is still
        /// reported as delivery.
        /// </summary>
        private static string GetOrderType(IOrder order)
        {
            if (order is IDeliveryOrder)
                return "delivery";
            if (order.IsBanquetOrder)
                return "banquet";
            return "table-order";
        }
    }
}
