/*
 * Flattens iiko order lines into the outbound item list, where each product, compound component
 * and modifier becomes a separate Item with sums, per-unit price, discount, VAT and an INN. The
 * INN is looked up by line id first. Failing that, it uses the POS name passed in from
 * OrderConverter, or else a name resolved from the product's cooking place and cached per product.
 * The file also reads the fiscal-cheque-before-payment flag from an order's first table. It
 * validates reservation request data as well, collecting every problem found before throwing a
 * single exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class OrderItemHelper
    {
        /// <summary>
        /// Cache of POS names per product id, shared across threads and never cleared here; only
        /// non-null names are stored, so failed lookups are retried on the next call.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, string> pos_names = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Current UTC time in whole Unix seconds.
        /// </summary>
        public static long GenerateTimestamp()
        {
            return new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Получить список позиций заказа с учетом модификаторов
        /// </summary>
        /// <param name="items">Позиции заказа</param>
        public static List<Item> GetOrderItems(IReadOnlyList<IOrderRootItem> items, string posName = null)
        {
            var listOrderItem = new List<Item>();
            // Output follows input order, with each line immediately followed by its modifiers. A
            // compound item yields its primary component, that component's modifiers, its
            // secondary component, that component's modifiers, and finally its common modifiers.
            foreach (var item in items)
            {
                // A deleted line is skipped together with all of its modifiers.
                if (item.Deleted) continue;

                switch (item)
                {
                    case IOrderProductItem product:
                        listOrderItem.Add(ConvertToItem(product, posName));

                        foreach (var mod in product.AssignedModifiers)
                            listOrderItem.Add(ConvertToItem(mod, posName));
                        break;
                    case IOrderCompoundItem comp:
                        if (comp.PrimaryComponent != null)
                        {
                            // Both components use the compound item's Amount as quantity and
                            // divisor, so for a compound of amount 2 each component's ResultSum is
                            // divided by 2.
                            listOrderItem.Add(ConvertToItem(comp.PrimaryComponent, comp.Amount, posName));
                            if (comp.PrimaryComponent.Modifiers.Count > 0)
                                foreach (var mod in comp.PrimaryComponent.Modifiers)
                                    listOrderItem.Add(ConvertToItem(mod, posName));
                        }

                        if (comp.SecondaryComponent != null)
                        {
                            listOrderItem.Add(ConvertToItem(comp.SecondaryComponent, comp.Amount, posName));
                            if (comp.SecondaryComponent.Modifiers.Count > 0)
                                foreach (var mod in comp.SecondaryComponent.Modifiers)
                                    listOrderItem.Add(ConvertToItem(mod, posName));
                        }

                        foreach (var mod in comp.CommonModifiers)
                            listOrderItem.Add(ConvertToItem(mod, posName));
                        break;
                    default:
                        // Other root item kinds are only logged by id and type name and produce no
                        // items.
                        PluginContext.Log.Info(item.Id + " " + item.GetType().FullName);
                        break;
                }
            }

            return listOrderItem;
        }

        /// <summary>
        /// Per-unit price is ResultSum divided by Amount: a line of 3 with ResultSum 270 and Price
        /// 100 yields price 90 and discount_val 10. A zero Amount makes this decimal division throw
        /// DivideByZeroException.
        /// </summary>
        public static Item ConvertToItem(IOrderProductItem product, string posName)
        {
            // VAT becomes 0 when the line has no tax percent, and a line-specific INN takes
            // precedence over the POS-level one.
            var item = new Item
            {
                id = product.Id.ToString(),
                title = product.Product.Name,
                type = GetItemType(product.Product),
                vat = product.TaxPercent.GetValueOrDefault(),
                amount = product.ResultSum,
                quantity = product.Amount,
                description = product.Product.Description,
                base_price = product.Price,
                price = product.ResultSum / product.Amount,
                discount_val = product.Price - product.ResultSum / product.Amount,
                inn = InnHelper.GetInn(product.Id) ?? InnHelper.GetInn(posName ?? GetPosName(product.Product)),
                thumb = String.Empty
            };
            return item;
        }

        /// <summary>
        /// Same mapping as for products, except that quantity and the per-unit divisor come from
        /// the amount argument rather than from the component.
        /// </summary>
        public static Item ConvertToItem(IOrderCompoundItemComponent component, decimal amount, string posName)
        {
            var item = new Item
            {
                id = component.Id.ToString(),
                title = component.Product.Name,
                type = GetItemType(component.Product),
                vat = component.TaxPercent.GetValueOrDefault(),
                amount = component.ResultSum,
                quantity = amount,
                description = component.Product.Description,
                base_price = component.Price,
                price = component.ResultSum / amount,
                discount_val = component.Price - component.ResultSum / amount,
                inn = InnHelper.GetInn(component.Id) ?? InnHelper.GetInn(posName ?? GetPosName(component.Product)),
                thumb = ""
            };
            return item;
        }

        /// <summary>
        /// Same mapping shape as for products, using the modifier's own Amount as quantity and
        /// divisor.
        /// </summary>
        public static Item ConvertToItem(IOrderModifierItem mod, string posName)
        {
            var modItem = new Item
            {
                id = mod.Id.ToString(),
                title = mod.Product.Name,
                type = GetItemType(mod.Product),
                vat = mod.TaxPercent.GetValueOrDefault(),
                amount = mod.ResultSum,
                quantity = mod.Amount,
                description = mod.Product.Description,
                base_price = mod.Price,
                price = mod.ResultSum / mod.Amount,
                discount_val = mod.Price - mod.ResultSum / mod.Amount,
                inn = InnHelper.GetInn(mod.Id) ?? InnHelper.GetInn(posName ?? GetPosName(mod.Product)),
                thumb = String.Empty
            };
            return modItem;
        }

        /// <summary>
        /// Returns the POS name for a product's cooking place type, taking it from the per-product
        /// cache when present. It returns null for a null product, for an unresolved place, or when
        /// the lookup throws, in which case the error is logged.
        /// </summary>
        internal static string GetPosName(IProduct product)
        {
            if (product == null)
                return null;
            if (pos_names.TryGetValue(product.Id, out var posName))
                return posName;

            try
            {
                var resolved = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(product.CookingPlaceType)?.Name;
                if (resolved != null)
                    pos_names[product.Id] = resolved;
                return resolved;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error getting current POS name", e);
                return null;
            }
        }

        /// <summary>
        /// Precondition: the order must have at least one table, because only Tables[0] and its
        /// restaurant section are consulted.
        /// </summary>
        public static bool NeedFiscalCheckBeforePayment(IOrder order)
        {
            return order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled;
        }

        internal static string GetItemType(IProduct product)
        {
            // Anything that is not a service, including a null product, counts as goods.
            if (product == null || product.Type != ProductType.Service)
                return "goods";
            return "service";
        }

        /// <summary>
        /// Checks every field instead of stopping at the first failure, so the message lists all
        /// problems found. When any are found it logs them as a warning and throws a plain
        /// Exception carrying every line; otherwise it returns normally.
        /// </summary>
        public static void ValidateData(Reservation data)
        {
            var errors = new StringBuilder();
            if (data.TablesIds == null || !data.TablesIds.Any())
                errors.AppendLine("Не заполнены стол(ы) table_id_list.");
            if (!data.Type.HasValue)
                errors.AppendLine("Не заполнен тип бронирования type.");
            if (!data.Date.HasValue)
                errors.AppendLine("Не заполнена дата бронирования date.");
            if (!data.Time.HasValue)
                errors.AppendLine("Не заполнено время бронирования time.");
            if (!data.ServerTime.HasValue)
                errors.AppendLine("Не заполнено серверное время источника во внешней системе в момент создания брони server_time.");
            if (!data.GuestCount.HasValue)
                errors.AppendLine("Не заполнено количество гостей guest_count.");
            if (!data.Duration.HasValue)
                errors.AppendLine("Не заполнена длительность бронирования в минутах duration.");
            // An empty comment counts as missing, not only a null one.
            if (string.IsNullOrEmpty(data.Comment))
                errors.AppendLine("Не заполнен комментарий comment.");
            // A null orders list or null items list passes the check. Each present item needs a
            // non-empty number and a quantity.
            if (data.Orders != null && data.Orders.Any(order => order.Items != null &&
                    order.Items.Any(item => string.IsNullOrEmpty(item.Number) || !item.Quantity.HasValue)))
                errors.AppendLine("Не корректно заполнены items.");

            if (errors.Length > 0)
            {
                PluginContext.Log.Warn("ValidateData result " + errors);
                throw new Exception(errors.ToString());
            }
        }
    }
}
