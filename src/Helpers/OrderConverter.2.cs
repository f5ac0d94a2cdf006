/*
 * Turns a Resto IOrder into the outgoing Order model. It resolves the point-of-sale name, takes
 * the parent order id from ExternalDataHelper and the items from OrderItemHelper. It also builds
 * one classificator that carries the POS name, its INN from InnHelper and the order's result sum.
 * The status, order type and discount come straight from fields of the order.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.MineNor.Models;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Resto.Front.Api.MineNor.Enums;
using System.Collections.Generic;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class OrderConverter
    {
        /// <summary>
        /// When it holds an entry for an order id, the mapped Guid is sent as order_uuid in place
        /// of the order's own id. This class only reads it.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<Guid, Guid> order_reverse_id_mapping = new ConcurrentDictionary<Guid, Guid>();

        /// <summary>
        /// Конвертирует данные заказа в формат заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Заказ в формате Yandex</returns>
        public static Order ConvertToYandexOrder(IOrder order, Guid? parent_order_uuid = null, string posName = null)
        {
            // A caller-supplied posName skips the lookup. Otherwise the split-before-payment point
            // of sale is tried first. If that call throws, the first payment's point of sale is
            // used, and the exception is logged only when this fallback also gives null.
            if (posName == null)
            {
                try
                {
                    posName = PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name;
                }
                catch (Exception ex)
                {

                    posName = order.Payments.FirstOrDefault()?.PointOfSale?.Name;
                    if (posName == null)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            // An explicit parent id wins. Otherwise GetParentOrderId checks the cache and then the
            // order's external data, and returns null when the order is its own main order.
            var parentOrderGuid = parent_order_uuid ?? ExternalDataHelper.GetParentOrderId(order);

            // New maps to created, Bill to progress, and every other status to closed.
            // discount_val is FullSum minus ResultSum, so 1000 and 850 give 150.
            return new Order()
            {
                table_id = order.Tables.FirstOrDefault()?.Id.ToString(),
                order_uuid = order_reverse_id_mapping.ContainsKey(order.Id) ? order_reverse_id_mapping[order.Id].ToString() : order.Id.ToString(),
                inner_order_id = order.Number.ToString(),
                status = order.Status == Resto.Front.Api.Data.Orders.OrderStatus.New ? State.created
                       : order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill ? State.progress
                       : State.closed,
                amount = order.ResultSum,
                amount_total = order.FullSum,
                discount_val = order.FullSum - order.ResultSum,
                items = OrderItemHelper.GetOrderItems(order.Items, posName),
                waiter_id = (order.Waiter ?? order.Cashier)?.Id.ToString(),
                waiter_name = (order.Waiter?.Name ?? order.Cashier?.Name)?.ToString(),
                pos_order_type = GetOrderType(order),
                tips_link = order.Waiter?.CellPhone,
                parent_order_uuid = parentOrderGuid.HasValue ? parentOrderGuid.Value.ToString() : null,
                classificators = posName != null ? new List<Classificator>
                {
                    new Classificator
                    {
                        // The list is null when no POS name was found. Otherwise it holds exactly
                        // one entry, whose inn is null when no pos_inn rule matches.
                        name = posName,
                        inn = InnHelper.GetInn(posName),
                        result_sum = order.ResultSum
                    }
                }: null
            };
        }


        /// <summary>
        /// Delivery is tested before banquet, so a delivery order that is also a banquet is
        /// reported as "delivery".
        /// </summary>
        private static string GetOrderType(IOrder order)
        {
            if (order is IDeliveryOrder)
            {
                return "delivery";
            }
            else if (order.IsBanquetOrder)
            {
                return "banquet";
            }
            else
            {
                return "table-order";
            }
        }
    }
}
