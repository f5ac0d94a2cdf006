/*
 * Flattens an order's root items into a list of Item records, giving each product, compound
 * component and modifier its own entry and skipping deleted items. Each entry's tax number is
 * looked up first in a static dictionary keyed by item id, then in a settings list matched by
 * point-of-sale name. The three dictionaries are static, so every instance of the partial class
 * shares them; only order_items_inns is read in this file. A separate helper reads whether the
 * order's section wants a fiscal cheque before payment.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Item id to tax number; GetInn(Guid) consults this before falling back to the settings
        /// list, so an entry here overrides the per-POS value.
        /// </summary>
        private static Dictionary<Guid, string> order_items_inns = new Dictionary<Guid, string>();
        /// <summary>
        /// Static Guid-to-Guid map shared by all instances; none of the methods in this file read
        /// or write it.
        /// </summary>
        private static Dictionary<Guid, Guid> order_id_mapping = new Dictionary<Guid, Guid>();
        private static Dictionary<Guid, Guid> order_reverse_id_mapping = new Dictionary<Guid, Guid>();
        #region helper functions


        /// <summary>
        /// Output order follows the input: a product is followed by its assigned modifiers, and a
        /// compound item yields its primary component and that component's modifiers, then the
        /// secondary component and its modifiers, then the common modifiers.
        /// </summary>
        public static List<Item> GetOrderItems(IReadOnlyList<IOrderRootItem> items, string posName = null)
        {

            var item_list = new List<Item>();
            foreach (var item in items)
            {
                // A deleted root item is skipped whole, so its modifiers are dropped too.
                if (item.Deleted)
                {
                    continue;
                }
                else if (item is IOrderProductItem)
                {

                    var pi = item as IOrderProductItem;

                    // price is the discounted unit price ResultSum / Amount, and discount_val is
                    // the per-unit reduction from the list price; e.g. Price 100, Amount 2,
                    // ResultSum 180 gives price 90 and discount_val 10. vat becomes 0 when no tax
                    // percent is set.
                    item_list.Add(new Item()
                    {
                        id = pi.Id.ToString(),
                        title = pi.Product.Name,
                        vat = pi.TaxPercent ?? 0,
                        amount = pi.ResultSum,
                        quantity = pi.Amount,
                        description = pi.Product.Description,
                        base_price = pi.Price,
                        price = pi.ResultSum / pi.Amount,
                        discount_val = pi.Price - pi.ResultSum / pi.Amount,
                        thumb = "",
                        inn = GetInn(pi.Id) ?? GetInn(pi.Id, posName)
                    });

                    // Modifiers go straight after their parent so they stay grouped; each uses its
                    // own Amount and ResultSum, not the parent's.
                    foreach (var m in (item as IOrderProductItem).AssignedModifiers)
                    {
                        item_list.Add(new Item()
                        {
                            id = m.Id.ToString(),
                            title = m.Product.Name,
                            vat = m.TaxPercent ?? 0,
                            amount = m.ResultSum,
                            quantity = m.Amount,
                            description = m.Product.Description,
                            base_price = m.Price,
                            price = m.ResultSum / m.Amount,
                            discount_val = m.Price - m.ResultSum / m.Amount,
                            thumb = "",
                            inn = GetInn(m.Id) ?? GetInn(m.Id, posName)
                        });
                    }
                }
                else if (item is IOrderCompoundItem)
                {
                    var c = item as IOrderCompoundItem;

                    if (c.PrimaryComponent != null)
                    {
                        // Components take quantity from the compound's Amount rather than their
                        // own, and the unit price divides by it too; e.g. compound Amount 2 with
                        // component ResultSum 150 gives price 75.
                        item_list.Add(new Item()
                        {
                            id = c.PrimaryComponent.Id.ToString(),
                            title = c.PrimaryComponent.Product.Name,
                            vat = c.PrimaryComponent.TaxPercent ?? 0,
                            amount = c.PrimaryComponent.ResultSum,
                            quantity = c.Amount,
                            description = c.PrimaryComponent.Product.Description,
                            base_price = c.PrimaryComponent.Price,
                            price = c.PrimaryComponent.ResultSum / c.Amount,
                            discount_val = c.PrimaryComponent.Price - c.PrimaryComponent.ResultSum / c.Amount,
                            thumb = "",
                            inn = GetInn(c.PrimaryComponent.Id) ?? GetInn(c.PrimaryComponent.Id, posName)
                    });
                        if (c.PrimaryComponent.Modifiers.Count > 0)
                        {
                            foreach (var m in c.PrimaryComponent.Modifiers)
                            {
                                item_list.Add(new Item()
                                {
                                    id = m.Id.ToString(),
                                    title = m.Product.Name,
                                    vat = m.TaxPercent ?? 0,
                                    amount = m.ResultSum,
                                    quantity = m.Amount,
                                    description = m.Product.Description,
                                    base_price = m.Price,
                                    price = m.ResultSum / m.Amount,
                                    discount_val = m.Price - m.ResultSum / m.Amount,
                                    thumb = "",
                                    inn = GetInn(m.Id) ?? GetInn(m.Id, posName)
                                });
                            }
                        }
                    }

                    // The secondary component gets the same treatment as the primary, including
                    // the compound's Amount as quantity.
                    if (c.SecondaryComponent != null)
                    {

                        item_list.Add(new Item()
                        {
                            id = c.SecondaryComponent.Id.ToString(),
                            title = c.SecondaryComponent.Product.Name,
                            vat = c.SecondaryComponent.TaxPercent ?? 0,
                            amount = c.SecondaryComponent.ResultSum,
                            quantity = c.Amount,
                            description = c.SecondaryComponent.Product.Description,
                            base_price = c.SecondaryComponent.Price,
                            price = c.SecondaryComponent.ResultSum / c.Amount,
                            discount_val = c.SecondaryComponent.Price - c.SecondaryComponent.ResultSum / c.Amount,
                            thumb = "",
                            inn = GetInn(c.SecondaryComponent.Id) ?? GetInn(c.SecondaryComponent.Id, posName)
                        });


                        if (c.SecondaryComponent.Modifiers.Count > 0)
                        {
                            foreach (var m in c.SecondaryComponent.Modifiers)
                            {
                                item_list.Add(new Item()
                                {
                                    id = m.Id.ToString(),
                                    title = m.Product.Name,
                                    vat = m.TaxPercent ?? 0,
                                    amount = m.ResultSum,
                                    quantity = m.Amount,
                                    description = m.Product.Description,
                                    base_price = m.Price,
                                    price = m.ResultSum / m.Amount,
                                    discount_val = m.Price - m.ResultSum / m.Amount,
                                    thumb = "",
                                    inn = GetInn(m.Id) ?? GetInn(m.Id, posName)
                                });
                            }
                        }
                    }

                    // Common modifiers belong to the compound as a whole and are added after both
                    // components and their own modifiers.
                    foreach (var m in c.CommonModifiers)
                    {
                        item_list.Add(new Item()
                        {
                            id = m.Id.ToString(),
                            title = m.Product.Name,
                            vat = m.TaxPercent ?? 0,
                            amount = m.ResultSum,
                            quantity = m.Amount,
                            description = m.Product.Description,
                            base_price = m.Price,
                            price = m.ResultSum / m.Amount,
                            discount_val = m.Price - m.ResultSum / m.Amount,
                            thumb = "",
                            inn = GetInn(m.Id) ?? GetInn(m.Id, posName)
                        });
                    }

                }
                else
                {
                    // Root items that are neither products nor compounds produce no entry; only
                    // their id and runtime type name are logged.
                    PluginContext.Log.Info(item.Id.ToString() + " " + item.GetType().FullName.ToString());
                }
            }
            return item_list;
        }

        /// <summary>
        /// Returns null for an unknown id, so the caller's ?? falls through to the name-based
        /// lookup.
        /// </summary>
        private static string GetInn(Guid id)
        {
            if (order_items_inns.ContainsKey(id))
            {
                return order_items_inns[id];
            }
            return null;
        }

        /// <summary>
        /// Each pos_inn setting entry is split on '|' into a name part and a tax number part; an
        /// entry with no '|' is skipped. Names match after trimming, ignoring case, and the first
        /// match wins. A null or empty name returns null without reading the settings.
        /// </summary>
        private static string GetInn(Guid id, string name)
        {

            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            foreach (var pi in Properties.Settings.Default.pos_inn)
            {
                var temp = pi.Split('|');

                if (temp.Length >= 2 && String.Equals(temp[0].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The second part is returned untrimmed; e.g. the entry "Bar 1 | 7701" matched
                    // by "bar 1" returns " 7701" with its leading space.
                    var inn = temp[1];
                    PluginContext.Log.Info("Get inn for: " + name + " inn " + inn);
                    return inn;
                }

            }
            return null;
        }

        #endregion

        /// <summary>
        /// Takes the flag from the restaurant section of the order's first table only, ignoring any
        /// further tables.
        /// </summary>
        public static bool NeedFiscalCheckBeforePayment(IOrder order) => order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled;


    }
}
