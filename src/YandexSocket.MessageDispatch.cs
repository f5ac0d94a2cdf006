/*
 * Turns one text message from the socket into one reply. The JSON is read into a Models.Request,
 * and a Response is prepared with the same message_uuid and code 200. The API version and
 * headers.method then choose a branch that reads or changes orders, tables and reservations
 * through PluginContext.Operations. Each branch either fills response.body or changes
 * headers.code, and typed exceptions thrown inside a branch become 404, 409, 400 or 500 replies.
 * Whatever happens, the finally block serializes the response without null fields and sends it
 * over the socket that the use_native_websocket setting selects. The state this code reads
 * includes last_version, order_id_mapping, Models.FastFood and the plugin settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using Resto.Front.Api.MineNor.Threads;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.MineNor
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Handles one incoming message from start to finish and never throws to its caller.
        /// Failures that happen before the response exists, such as malformed JSON or a JSON null
        /// that leaves request null, land in the outer catch and are only logged, so no reply is
        /// sent for them. The body contains no await, so everything runs synchronously and the
        /// returned task has already completed when the method returns.
        /// </summary>
        async Task Handle_message(string text)
        {
            try
            {
                // Logs the whole raw message before parsing, so the log keeps the request even
                // when it cannot be parsed.
                PluginContext.Log.Info($"Handle message: {text}");
                // A deserialization failure throws here, outside the inner try. It therefore skips
                // the status-code mapping, reaches the outer catch, and the sender gets no reply
                // at all.
                var request = JsonConvert.DeserializeObject<Models.Request>(text);
                // The defaults are code 200 and no body. A method name that matches no case leaves
                // the response this way, and because nulls are ignored on serialization, that
                // reply has no body field.
                var response = new Response()
                {
                    message_uuid = request.message_uuid,
                    type = "response",
                    headers = new Headers()
                    {
                        code = 200,
                    },
                };

                // A message without an X-API-Version header falls back to the last_version field.
                // This local variable shadows that field and is never written back, so this method
                // does not change the field.
                var last_version = request.headers.XAPIVersion ?? this.last_version;

                PluginContext.Log.Info($"Version: {last_version}");
                // Normalizes the short form so that "1" and "1.0" take the same branch. Other
                // short forms, such as "2", are not normalized; they hit the default case and get
                // 406, because only "2.0" is matched.
                if (last_version == "1")
                {
                    last_version = "1.0";
                }

                try
                {
                    switch (last_version)
                    {
                        case "1.0":
                            {
                                // Method names missing from this switch fall through to the
                                // default reply: code 200 and no body.
                                switch (request.headers.method)
                                {
                                    case "get_table":
                                        {
                                            // A missing table_id becomes an empty string rather
                                            // than an exception. The empty value is rejected
                                            // further down, but only after the fast-food
                                            // comparison.
                                            var table_number = request.headers.args.ContainsKey("table_id") ? request.headers.args["table_id"] : "";

                                            // The fast-food table is matched by exact string
                                            // equality with the ff_table setting. This happens
                                            // before the table lookup and before the empty check,
                                            // so if ff_table is itself empty, a request without
                                            // table_id also lands here.
                                            if (Properties.Settings.Default.ff_table == table_number)
                                            {
                                                PluginContext.Log.Info("FastFood");
                                                // Without a current fast-food order the reply is an
                                                // empty orders list, not 404; with one, the reply
                                                // holds that single converted order. In both cases
                                                // break leaves the method switch and skips the
                                                // regular table search.
                                                if (Models.FastFood.CurrentOrder == null)
                                                {
                                                    response.body = new
                                                    {
                                                        orders = new List<Models.Order>()
                                                    };

                                                    break;
                                                }
                                                else
                                                {
                                                    response.body = new
                                                    {
                                                        orders = new List<Models.Order> { ConvertToYandexOrder(Models.FastFood.CurrentOrder) }
                                                    };
                                                    break;
                                                }
                                            }

                                            // Version 1.0 identifies tables by their displayed
                                            // Number, compared as text. For example, "5" matches
                                            // table number 5 but "05" does not.
                                            var tables = PluginContext.Operations.GetRestaurantSections()
                                                .SelectMany(a => a.Tables)
                                                .Select(a => a.Number.ToString() ?? "")
                                                .ToList();
                                            // A plain Exception here ends in the general catch at
                                            // the bottom, which gives a 500 reply carrying this
                                            // message.
                                            if (string.IsNullOrEmpty(table_number))
                                            {
                                                throw new Exception("Не указан стол");
                                            }

                                            // An unknown table gives 404 with no body; break exits
                                            // the method switch, so nothing below runs.
                                            if (!tables.Contains(table_number))
                                            {
                                                response.headers.code = 404;
                                                break;
                                            }

                                            // Keeps only open orders (New or Bill) that have at
                                            // least one table whose Number text equals the
                                            // requested one. An order on several tables is
                                            // returned for each of them, and delivery orders are
                                            // not excluded in this version, unlike in 2.0.
                                            var ordersFilter = PluginContext.Operations.GetOrders(false, false)
                                                .Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                                                .Where(a => a.Tables.FirstOrDefault(b => b.Number.ToString() == table_number) != null)
                                                .ToList();

                                            var orders = new List<Models.Order>();
                                            foreach (var item in ordersFilter.Where(a => a.ResultSum > 0)) // Для Яндекса нужны только заказы с суммой больше 0
                                            {
                                                // Each order is first converted without a point of
                                                // sale. That result decides whether a second
                                                // conversion is needed.
                                                var order = ConvertToYandexOrder(item);

                                                // If any converted item lacks an inn, the order is
                                                // converted again with a point-of-sale name passed
                                                // to ConvertToYandexOrder. Orders whose items all
                                                // have an inn are returned from the first
                                                // conversion.
                                                if (order.items.Any(a => string.IsNullOrEmpty(a.inn)))
                                                {
                                                    string? pos = null;
                                                    // The split check may throw; in that case the point
                                                    // of sale of the first payment is used instead. The
                                                    // exception is logged only when this fallback also
                                                    // gives null, and the conversion goes ahead with
                                                    // whatever pos holds, possibly null.
                                                    try
                                                    {
                                                        pos = PluginContext.Operations.NeedToSplitOrderBeforePayment(item).PointOfSale?.Name;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        pos = item.Payments.FirstOrDefault()?.PointOfSale?.Name;
                                                        if (pos == null)
                                                        {
                                                            PluginContext.Log.Error(ex.ToString());
                                                        }
                                                    }

                                                    PluginContext.Log.Info("No inn for each item");

                                                    order = ConvertToYandexOrder(item, pos);
                                                }

                                                orders.Add(order);
                                            }

                                            response.body = new
                                            {
                                                orders = orders
                                            };
                                        }
                                        break;

                                    case "freeze_order":
                                        {
                                            // A missing order_uuid becomes an empty string, which
                                            // Guid.Parse rejects with FormatException. That type
                                            // is not mapped to its own code, so the client
                                            // receives 500.
                                            var order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : "";
                                            var order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));

                                            // An order already in Bill status is not billed again,
                                            // so a repeated freeze request simply returns the
                                            // current order.
                                            if (order.Status != OrderStatus.Bill)
                                            {
                                                try
                                                {
                                                    // Collects cooking items that have no PrintTime yet
                                                    // and prints them before billing. Items that already
                                                    // have a print time are not printed again, and
                                                    // PrintOrderItems is skipped when the list is empty.
                                                    var toPrint = order.Items.Where(a => a is IOrderCookingItem).Select(a => a as IOrderCookingItem).Where(a => !a.PrintTime.HasValue).ToList();

                                                    if (toPrint.Count > 0)
                                                    {
                                                        PluginContext.Operations.PrintOrderItems(order, toPrint, GetCredentials());
                                                    }

                                                    PluginContext.Operations.BillOrder(order, 30, GetCredentials());
                                                }
                                                catch (Exception e)
                                                {
                                                    // Errors from printing or billing are logged by
                                                    // message and then rethrown unchanged. The outer
                                                    // catch chain still maps them to a status code, for
                                                    // example 400 when the order is locked.
                                                    PluginContext.Log.Error(e.Message);
                                                    throw;
                                                }
                                            }

                                            // The order is read again after billing, and the
                                            // converted order itself becomes the body. It is not
                                            // wrapped in an orders or order property as in the
                                            // other methods.
                                            response.body = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id));
                                        }
                                        break;

                                    case "pay_order":
                                        {
                                            // Here a missing order_uuid falls back to the empty
                                            // Guid, so parsing succeeds. TryGetOrderById then gets
                                            // that Guid, and if no order is found the request ends
                                            // with an empty body and code 200.
                                            var order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : Guid.Empty.ToString();
                                            var orderId = Guid.Parse(order_uuid);

                                            // order_id_mapping translates an incoming order id
                                            // into another id before the lookup; ids that are not
                                            // keys in it are used as given.
                                            if (order_id_mapping.ContainsKey(orderId))
                                            {
                                                orderId = order_id_mapping[orderId];
                                            }

                                            var order = PluginContext.Operations.TryGetOrderById(orderId);
                                            // The empty object is the reply for every early exit
                                            // below. These exits are: no such order, an order
                                            // already closed, payments already processed, or a
                                            // request body that does not report success (a missing
                                            // body counts as no success).
                                            response.body = new object();

                                            if (order == null || order.Status == OrderStatus.Closed || order.ProcessedPaymentsSum > 0 || !(request.body?.success ?? false))
                                            {
                                                break;
                                            }

                                            // For the current fast-food order no payment is
                                            // registered here. Instead the Models.FastFood.Paid
                                            // flag is set, the thread waits one second, and the
                                            // order is read again for the reply.
                                            if (Models.FastFood.CurrentOrder?.Id == order.Id)
                                            {
                                                PluginContext.Log.Info("Pay fastfood");
                                                Models.FastFood.Paid = true;
                                                Thread.Sleep(1000);
                                                response.body = new
                                                {
                                                    order = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(orderId))
                                                };
                                                break;
                                            }

                                            // The split result chooses between two paths. When a
                                            // split across cash registers is required, each part
                                            // is paid separately; otherwise the order's unpaid
                                            // payments are removed and the whole order is paid at
                                            // once.
                                            var splitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                            // ReferenceLoopHandling.Ignore lets the split result
                                            // be logged even when its object graph refers back to
                                            // itself; without it, serialization would throw on
                                            // such a cycle.
                                            PluginContext.Log.Info(JsonConvert.SerializeObject(splitResult, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

                                            if (splitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.Required)
                                            {
                                                // The order is converted before the split, so the
                                                // reply keeps the other fields of the original
                                                // order. SplitOrderBetweenCashRegisters returns the
                                                // part orders; the item list is cleared and then
                                                // refilled from each paid part, so the reply lists
                                                // the items of all parts.
                                                var yandexOrder = ConvertToYandexOrder(order);
                                                var splitOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(order, GetCredentials());
                                                yandexOrder.items.Clear();

                                                foreach (var splitOrder in splitOrders)
                                                {
                                                    PluginContext.Log.Info($"AddExternalPaymentItem {splitOrder.ResultSum}");

                                                    // Each part gets one payment of MineNor.PaymentType
                                                    // for its full ResultSum, unless it already has a
                                                    // payment of that type, so a repeated request does
                                                    // not add a second one. For example, parts of 700
                                                    // and 300 receive payments of 700 and 300.
                                                    if (!splitOrder.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                                                    {
                                                        PluginContext.Operations.AddPaymentItem(splitOrder.ResultSum, new Resto.Front.Api.Data.Payments.ExternalPaymentItemAdditionalData() { CustomData = "Yandex" }, MineNor.PaymentType, PluginContext.Operations.GetOrderById(splitOrder.Id), GetCredentials());
                                                    }
                                                    // A fiscal cheque is printed before payment only
                                                    // when the part has not been fiscalized yet and
                                                    // NeedFiscalCheckBeforePayment asks for one.
                                                    // Printing failures are logged at Info level, and
                                                    // the part is paid anyway.
                                                    if (!splitOrder.IsFiscalizedBeforePayment && NeedFiscalCheckBeforePayment(splitOrder))
                                                    {
                                                        try
                                                        {
                                                            PluginContext.Log.Info($"PrintFiskalCheck {splitOrder.Id}");
                                                            PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(splitOrder.Id), false, GetCredentials(), null);
                                                        }
                                                        catch (PaymentActionFailedException e1)
                                                        {
                                                            PluginContext.Log.Info($"При печати фискального чека возникала ошибка:{e1.Details}");
                                                        }
                                                        catch (Exception e2)
                                                        {
                                                            PluginContext.Log.Info($"При печати фискального чека возникала ошибка:{e2.Message}");
                                                        }
                                                    }
                                                    PluginContext.Log.Info($"PayOrder {splitOrder.Id}");
                                                    // Each part is paid inside the loop, so a failure in
                                                    // a later part leaves the earlier parts paid. The
                                                    // exception then reaches the outer catches, and the
                                                    // reply carries an error code instead of the order.
                                                    PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(splitOrder.Id), true, GetCredentials());
                                                    yandexOrder.items.AddRange(ConvertToYandexOrder(splitOrder).items);
                                                }

                                                response.body = new
                                                {
                                                    order = yandexOrder
                                                };
                                                break;
                                            }

                                            PluginContext.Log.Info($"AddExternalPaymentItem {order.ResultSum}");

                                            // Before the payment is added, every payment that is
                                            // still New and not processed externally is removed,
                                            // so the added payment covers ResultSum on its own.
                                            foreach (var payment in order.Payments.Where(a => a.Status == PaymentStatus.New && !a.IsProcessedExternally))
                                            {
                                                // Removal first tries the regular payment deletion,
                                                // and continue skips the external attempt when that
                                                // succeeds. If it throws, the external deletion is
                                                // tried; if that also fails, the error is only
                                                // logged, the payment stays in place, and the loop
                                                // moves on.
                                                try
                                                {
                                                    PluginContext.Log.Info($"Delete: {payment.Type.Name}");
                                                    PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                                    continue;
                                                }
                                                catch (Exception deleteError)
                                                {
                                                    PluginContext.Log.Error(deleteError.ToString());
                                                }

                                                try
                                                {
                                                    PluginContext.Log.Info($"Delete external: {payment.Type.Name}");
                                                    PluginContext.Operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                                }
                                                catch (Exception deleteExternalError)
                                                {
                                                    PluginContext.Log.Error(deleteExternalError.ToString());
                                                }
                                            }

                                            // The order is fetched again so that the payment check
                                            // and the amount below reflect the deletions just
                                            // made.
                                            order = PluginContext.Operations.GetOrderById(order.Id);

                                            // The amount is order.ResultSum, the sum after
                                            // discounts. If a payment of this type already exists,
                                            // none is added and the existing one is paid as it
                                            // stands.
                                            if (!order.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                                            {
                                                PluginContext.Operations.AddPaymentItem(order.ResultSum, new Resto.Front.Api.Data.Payments.ExternalPaymentItemAdditionalData() { CustomData = "Yandex" }, MineNor.PaymentType, order, GetCredentials());
                                            }
                                            // Applies the same fiscal rule before payment as for
                                            // split parts: any printing failure is logged and
                                            // payment continues.
                                            if (!order.IsFiscalizedBeforePayment && NeedFiscalCheckBeforePayment(order))
                                            {
                                                try
                                                {
                                                    PluginContext.Log.Info($"PrintFiskalCheck {order.Id}");
                                                    PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), false, GetCredentials(), null);
                                                }
                                                catch (Exception e)
                                                {
                                                    PluginContext.Log.Info($"При печати фискального чека возникала ошибка:{e.Message}");
                                                }
                                            }
                                            PluginContext.Log.Info("PayOrder");
                                            PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, GetCredentials());

                                            // The reply wraps the freshly read, now paid order in
                                            // an order property.
                                            response.body = new
                                            {
                                                order = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id))
                                            };
                                        }
                                        break;
                                }
                            }
                            break;

                        case "2.0":
                            {
                                PluginContext.Log.Info(request.headers.method);
                                switch (request.headers.method)
                                {
                                    // Clears the stored connection data (completion flag, api_key,
                                    // hash and token) and persists the change with Save, so these
                                    // values also stay cleared after a restart. The reply is the
                                    // default: code 200 with no body.
                                    case "force_reinit":
                                        {
                                            PluginContext.Log.Info("Очищаем ранее полученные данные для соединения");
                                            Properties.Settings.Default.setting_completed = false;
                                            Properties.Settings.Default.api_key = null;
                                            Properties.Settings.Default.hash = null;
                                            Properties.Settings.Default.token = null;

                                            Properties.Settings.Default.Save();
                                        }

                                        break;
                                    case "get_table":
                                        {
                                            // Version 2.0 compares table Id values as text instead
                                            // of Numbers. table_id must therefore match
                                            // Guid.ToString output exactly, which is lowercase
                                            // with hyphens; an uppercase Guid does not match.
                                            var table_id = request.headers.args.ContainsKey("table_id") ? request.headers.args["table_id"] : "";

                                            if (string.IsNullOrEmpty(table_id))
                                            {
                                                throw new Exception("Не указан стол");
                                            }

                                            var tables = PluginContext.Operations.GetRestaurantSections()
                                                .SelectMany(a => a.Tables)
                                                .Select(a => a.Id.ToString() ?? "")
                                                .ToList();

                                            if (string.IsNullOrEmpty(table_id))
                                            {
                                                throw new Exception("Не указан стол");
                                            }

                                            // An unknown table id gives 404 with no body.
                                            if (!tables.Contains(table_id))
                                            {
                                                response.headers.code = 404;
                                                break;
                                            }

                                            // Unlike version 1.0, delivery orders are skipped and
                                            // orders with a ResultSum of 0 are kept. No inn or
                                            // point-of-sale handling is done here.
                                            var ordersFilter = PluginContext.Operations.GetOrders(false, false)
                                                .Where(a => !(a is IDeliveryOrder))
                                                .Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                                                .Where(a => a.Tables.FirstOrDefault(b => b.Id.ToString() == table_id) != null)
                                                .ToList();

                                            response.body = new
                                            {
                                                orders = ordersFilter.Select(a => ConvertToYandexOrder(a)).ToList()
                                            };
                                        }
                                        break;

                                    case "freeze_order":
                                        {
                                            var order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : "";
                                            // Follows the same billing flow as 1.0 but without the
                                            // logging wrapper, so exceptions go straight to the
                                            // outer catches. A missing or malformed order_uuid
                                            // gives 500 through Guid.Parse.
                                            var order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));

                                            if (order.Status != OrderStatus.Bill)
                                            {
                                                var toPrint = order.Items.Where(a => a is IOrderCookingItem).Select(a => a as IOrderCookingItem).Where(a => !a.PrintTime.HasValue).ToList();

                                                if (toPrint.Count > 0)
                                                {
                                                    PluginContext.Operations.PrintOrderItems(order, toPrint, GetCredentials());
                                                }

                                                PluginContext.Operations.BillOrder(order, 30, GetCredentials());
                                            }

                                            response.body = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id));
                                        }
                                        break;

                                    case "pay_order":
                                        {
                                            var order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : "";
                                            // A missing order_uuid becomes an empty string here,
                                            // so Guid.Parse throws and the reply is 500.
                                            var order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));

                                            response.body = new object();

                                            // Closed orders and orders with processed payments are
                                            // left untouched and get the empty object as the
                                            // reply. In this version the body also stays empty
                                            // after a successful payment.
                                            if (order.Status == OrderStatus.Closed || order.ProcessedPaymentsSum > 0)
                                            {
                                                break;
                                            }

                                            // Payment runs only when body.success is exactly true;
                                            // false or a missing body skips it, but the order is
                                            // still read again and logged below. Unlike 1.0,
                                            // earlier New payments are not removed and the order
                                            // is never split.
                                            if (request.body?.success == true)
                                            {
                                                PluginContext.Log.Info($"AddExternalPaymentItem {order.ResultSum}");

                                                if (!order.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                                                {
                                                    PluginContext.Operations.AddPaymentItem(order.ResultSum, new Resto.Front.Api.Data.Payments.ExternalPaymentItemAdditionalData() { CustomData = "Yandex" }, MineNor.PaymentType, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                                }
                                                if (!order.IsFiscalizedBeforePayment && NeedFiscalCheckBeforePayment(order))
                                                {
                                                    try
                                                    {
                                                        PluginContext.Log.Info($"PrintFiskalCheck {order.Id}");
                                                        PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), false, GetCredentials());
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        PluginContext.Log.Info($"При печати фискального чека возникала ошибка:{e.Message}");
                                                    }
                                                }
                                                PluginContext.Log.Info("PayOrder");
                                                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, GetCredentials());

                                            }
                                            // The order is read again by its id and logged in
                                            // full; ReferenceLoopHandling.Ignore keeps cyclic
                                            // references in the graph from making the log call
                                            // throw.
                                            order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));
                                            PluginContext.Log.Info(JsonConvert.SerializeObject(order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                        }

                                        break;

                                    case "get_order":
                                        {
                                            // Reads data from the raw message text, not from the
                                            // Request model. ToString gives JSON text for an
                                            // object value and the inner text for a string value,
                                            // so data may arrive either as an object or as a
                                            // JSON-encoded string. A string that is not a JSON
                                            // object makes JObject.Parse throw, giving 500.
                                            var stringReserveData = JObject.Parse(text)["data"]?.ToString();
                                            JObject? parsedReserveData = null;

                                            if (!string.IsNullOrEmpty(stringReserveData))
                                            {
                                                parsedReserveData = JObject.Parse(stringReserveData);
                                            }

                                            var orderId = parsedReserveData?["order_uuid"]?.ToString();
                                            // Validation failures reply with code 400, status
                                            // failure and a message, and break before the order is
                                            // used. The failures are: order_uuid missing, text
                                            // that is not a Guid, or no order with that id.
                                            if (string.IsNullOrEmpty(orderId))
                                            {
                                                response.headers.status = "failure";
                                                response.headers.code = 400;
                                                response.body = new
                                                {
                                                    message = "Не заполнен order_uuid"
                                                };
                                                break;
                                            }
                                            if (!Guid.TryParse(orderId, out var order_uuid))
                                            {
                                                response.headers.status = "failure";
                                                response.headers.code = 400;
                                                response.body = new
                                                {
                                                    message = "Не корректный order_uuid"
                                                };
                                                break;
                                            }

                                            var order = PluginContext.Operations.TryGetOrderById(order_uuid);

                                            if (order is null)
                                            {
                                                response.headers.status = "failure";
                                                response.headers.code = 400;
                                                response.body = new
                                                {
                                                    message = "Не найден заказ по order_uuid"
                                                };
                                                break;
                                            }

                                            // Closed and deleted orders skip the split check and
                                            // get a null pos. For other orders, the point-of-sale
                                            // name from the check serves below as the fallback
                                            // when GetInn(item.Id) returns null. If the check
                                            // throws, the general catch replies 500.
                                            var pos = order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted
                                                ? null
                                                : PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale.Name;

                                            var currencyIsoName = PluginContext.Operations.GetHostRestaurant().Currency.IsoName;
                                            // The reservation is looked up only when the order has
                                            // a ReserveId. When it is found, its guest count and
                                            // client take priority over the order's own guests.
                                            var reserve = order.ReserveId is not null ? PluginContext.Operations.GetReserveById(order.ReserveId.Value) : null;

                                            if (reserve is null)
                                            {
                                                PluginContext.Log.Info("reserve not found");
                                            }

                                            // order_sum is FullSum, paid_sum is ResultSum, and
                                            // discount_sum is their difference; FullSum 1200 with
                                            // ResultSum 1000 gives 200. bill_sum is set only in
                                            // Bill status and is dropped from the JSON otherwise.
                                            // The dish discount is per unit: Price 500, ResultSum
                                            // 900 and Amount 2 give 500 − 450 = 50. The payload
                                            // sits under data, next to method, timestamp and
                                            // status.
                                            response.body = new
                                            {
                                                method = "get_order",
                                                timestamp = GenerateTimestamp(),
                                                status = "success",
                                                data = new
                                                {
                                                    order_uuid = orderId,
                                                    external_order_id = order.Number,
                                                    order_sum = order.FullSum,
                                                    order_status = order.Status,
                                                    number_of_guests = reserve?.GuestsCount ?? order.Guests.Count,
                                                    paid_sum = order.ResultSum,
                                                    bill_sum = order.Status == OrderStatus.Bill ? order.ResultSum : (decimal?)null,
                                                    currency = currencyIsoName,
                                                    discount_sum = order.FullSum - order.ResultSum,
                                                    waiter_uuid = order.Waiter?.Id,
                                                    waiter_name = order.Waiter?.Name,
                                                    guests = reserve?.Client == null
                                                    ? GetGuests(order?.CustomerIds) ?? []
                                                    : new[]
                                                    {
                                                        new
                                                        {
                                                            // This branch runs only when the reservation has a
                                                            // client. Otherwise the guests come from GetGuests
                                                            // on the order's customer ids, or an empty array
                                                            // when that returns null.
                                                            name = reserve.Client.Name,
                                                            phones = reserve.Client.Phones,
                                                            birthday = reserve.Client.BirthDate?.ToString("yyyy-MM-dd"),
                                                            gender = reserve.Client.Gender,
                                                            comment = reserve.Client.Comment
                                                        }
                                                    },
                                                    open_date = order.OpenTime,
                                                    close_date = order.CloseTime,
                                                    table_id_list = order.Tables.Select(t => t.Id).Distinct().ToArray(),
                                                    dishes_list = order.Items.OfType<IOrderProductItem>().Select(item => new
                                                    {
                                                        id = item.Id,
                                                        code = item.Product.Number,
                                                        name = item.Product.Name,
                                                        sum = item.ResultSum,
                                                        description = item.Product.Description,
                                                        quantity = item.Amount,
                                                        result_sum = item.ResultSum,
                                                        price = item.Price,
                                                        discount = item.Price - item.ResultSum / item.Amount,
                                                        guest_name = item.Guest.Name,
                                                        inn = GetInn(item.Id) ?? GetInn(item.Id, pos)
                                                    }).ToArray()
                                                }
                                            };


                                        }

                                        break;

                                    case "get_tables_status":
                                        {
                                            // Filters come from a top-level filters property of
                                            // the raw message, accepted as an object or as a
                                            // JSON-encoded string. Without it a default Filter is
                                            // used, so every filter field keeps its default value.
                                            var filtersFromRequest = JObject.Parse(text)["filters"]?.ToString();
                                            JObject? parsedFilters = null;

                                            if (!string.IsNullOrEmpty(filtersFromRequest))
                                            {
                                                PluginContext.Log.Info("фильтр строкой: " + filtersFromRequest);
                                                parsedFilters = JObject.Parse(filtersFromRequest);
                                            }

                                            var filters = (parsedFilters)?.ToObject<Filter>() ?? new Filter();

                                            PluginContext.Log.Info("фильтр:" + JsonConvert.SerializeObject(filters, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

                                            // GetReserves returns reservations and, separately,
                                            // orders that have no reservation. Both are flattened
                                            // to one row per table and grouped by section name: a
                                            // reservation on two tables gives two rows, and one
                                            // with no tables gives none.
                                            var (reserves, ordersWithoutReserve) = GetReserves(filters);

                                            // Rows from reservations carry the reservation's
                                            // Order, which the code below treats as possibly null.
                                            // Rows from orders without a reservation carry a null
                                            // Reserve, so all reservation fields on them are null
                                            // and left out.
                                            var tablesAndOrders = reserves
                                                .SelectMany(r => r.Tables.Select(t => new
                                                {
                                                    Table = t,
                                                    Order = r.Order,
                                                    Reserve = r
                                                }))
                                                .Concat(ordersWithoutReserve.SelectMany(o => o.Tables.Select(t => new
                                                {
                                                    Table = t,
                                                    Order = o,
                                                    Reserve = (IReserve?)null
                                                })))
                                                .GroupBy(x => x.Table.RestaurantSection.Name);

                                            // Each group's section name is serialized under the
                                            // property name Key. Per row, sum is FullSum, paid is
                                            // ResultSum, and discount is their difference, each 0
                                            // when there is no order; 1500 and 1350 give a
                                            // discount of 150. type is null without a reservation
                                            // and otherwise Banquet or Reserve. payments lists
                                            // prepay payments only when the order was prepaid.
                                            response.body = new
                                            {
                                                method = "get_tables_status",
                                                timestamp = GenerateTimestamp(),
                                                status = "success",
                                                data = tablesAndOrders.Select(section => new
                                                {
                                                    section.Key,
                                                    tables = section.Select(x => new
                                                    {
                                                        tableId = x.Table?.Id,                      //ID стола в схеме
                                                        tableNumber = x.Table?.Number,              //номер стола
                                                        reservationId = x.Reserve?.Id,              //ID брони
                                                        type = x.Reserve == null ? (ReservationType?)null : (x.Reserve.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve),
                                                        datetime = x.Reserve?.EstimatedStartTime.FormatIsoDateTimeWithOffset(MineNor.offset),//дата/время начала брони в формате ISO «2023-03-24T12:00:00±03:00»
                                                        date = x.Reserve?.EstimatedStartTime.ToString("yyyy-MM-dd"),//дата таймслота «2023-03-24»
                                                        time = x.Reserve?.EstimatedStartTime.FormatIsoTimeWithOffset(MineNor.offset),        //время таймслота в формате ISO «12:00:00±03:00»
                                                        cancelReasonCode = x.Reserve?.CancelReason,
                                                        openDatetime = x.Order?.OpenTime,//время открытия заказа
                                                        openTime = x.Order?.OpenTime.FormatIsoTimeWithOffset(MineNor.offset),                //время открытия заказа в формате ISO «12:00:00±03:00»
                                                        openDate = x.Order?.OpenTime.ToString("yyyy-MM-dd"),                //дата открытия заказа «2023-03-24»
                                                        closeTime = x.Order?.CloseTime,                                           //время закрытия заказа
                                                        status = x.Order?.Status,//статус заказа: 0 — New, 1 — Bill, 2 — Closed, 3 — Deleted.
                                                        orderId = x.Order?.Id,                    //ID заказа в источнике
                                                        hasFiscalCheck = x.Order?.FiscalChequeNumbers?.Any() == true,//наличие фискального чека
                                                        assignedWaiterId = x.Order?.Waiter?.Id,   //ID ответственного по заказу
                                                        assignedWaiterName = x.Order?.Waiter?.Name,//имя ответственного по заказу
                                                        payments = x.Order?.WasPrepaid == true ? x.Order.Payments.Where(p => p.IsPrepay).Select(p => new { p.Sum, p.OrganizationDetailsInfo?.Code }).ToArray() : null,
                                                        responsibleWaiterID = x.Order?.Waiter?.Id,//ID ответственного официанта
                                                        responsibleWaiterName = x.Order?.Waiter?.Name,//имя ответственного официанта
                                                        sum = x.Order?.FullSum ?? 0,//сумма заказа в валюте источника
                                                        paid = x.Order?.ResultSum ?? 0,
                                                        discount = (x.Order?.FullSum ?? 0) - (x.Order?.ResultSum ?? 0),
                                                        guestsCount = x.Reserve?.GuestsCount ?? x.Order?.Guests.Count,//количество гостей
                                                        reservationStatus = x.Reserve?.Status.ToString(),//статус брони: New, Sent, Processed
                                                        guests = x.Reserve?.Client == null
                                                            ? GetGuests(x.Order?.CustomerIds) ?? []
                                                            : new[]
                                                            {
                                                                new
                                                                {
                                                                    // Guest data from the client is used only when the
                                                                    // reservation has one. Otherwise GetGuests on the
                                                                    // order's customer ids fills the list, or an empty
                                                                    // array is used when it returns null.
                                                                    name = x.Reserve.Client?.Name,
                                                                    phones = x.Reserve.Client?.Phones,
                                                                    birthday = x.Reserve.Client?.BirthDate?.ToString("yyyy-MM-dd"),
                                                                    gender = x.Reserve.Client?.Gender,
                                                                    comment = x.Reserve.Client?.Comment
                                                                }
                                                            }
                                                    }).ToArray()
                                                }).ToArray()
                                            };
                                        }

                                        break;

                                    case "create_reservation":
                                        {
                                            // A missing data block ends in a plain Exception and a
                                            // 500 reply.
                                            var stringReserveData = JObject.Parse(text)["data"]?.ToString();

                                            if (string.IsNullOrEmpty(stringReserveData))
                                            {
                                                PluginContext.Log.Info("data не найдено");
                                                throw new Exception("блок data не найден");
                                            }

                                            var reservation = JObject.Parse(stringReserveData).ToObject<Reservation>()!;

                                            // Any orders in the request make this a banquet: Type
                                            // is overwritten with Banquet whatever the request
                                            // said, and CreateBanquet builds the reply body.
                                            // Otherwise CreateReserve builds it. Both out values
                                            // are discarded.
                                            if (reservation.Orders.Any())
                                            {
                                                reservation.Type = ReservationType.Banquet;
                                                response.body = CreateBanquet(reservation, out var _);
                                            }
                                            else
                                            {
                                                response.body = CreateReserve(reservation, out var _);
                                            }
                                        }
                                        break;

                                    case "update_reservation":
                                        {
                                            var stringReserveData = JObject.Parse(text)["data"]?.ToString();

                                            if (string.IsNullOrEmpty(stringReserveData))
                                            {
                                                PluginContext.Log.Info("data не найдено");
                                                throw new Exception("блок data не найден");
                                            }

                                            var reservation = JObject.Parse(stringReserveData).ToObject<EditReservation>()!;

                                            // The current reservation is read by its Id before
                                            // UpdateReservation runs, so that its Id can be
                                            // compared with the one reported after the update.
                                            var oldReserve = PluginContext.Operations.GetReserveById(reservation.Id);
                                            var reserveId = (Guid?)oldReserve.Id;

                                            UpdateReservation(oldReserve, reservation, out var newReserveId);

                                            // oldReservationId is reported only when the id
                                            // changed; otherwise it is set to null and left out of
                                            // the reply. For example, old id A and new id B give
                                            // reservationId B and oldReservationId A.
                                            if (reserveId != newReserveId)
                                            {
                                                PluginContext.Log.Info($"Id бронирования изменился с {reserveId} на {newReserveId}");
                                            }
                                            else
                                            {
                                                reserveId = null;
                                            }

                                            // The reservation is read again by the new id, so the
                                            // reply, including the status from
                                            // GetReservationStatus and its description, shows the
                                            // state after the update.
                                            var editedReserve = PluginContext.Operations.GetReserveById(newReserveId);

                                            var status = GetReservationStatus(editedReserve);

                                            // The reply dereferences Client directly, so the
                                            // edited reservation is expected to have one. The
                                            // order array always has exactly one element. Without
                                            // an attached order, its fields are null, discountSum
                                            // is 0 and dishes is an empty array.
                                            response.body = new
                                            {
                                                method = "update_reservation",
                                                timestamp = GenerateTimestamp(),
                                                status = "success",
                                                data = new
                                                {
                                                    reservationId = editedReserve.Id,
                                                    oldReservationId = reserveId,
                                                    updateTimestamp = DateTimeOffset.Now,
                                                    type = editedReserve.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve,
                                                    tableIds = editedReserve.Tables.Select(t => t.Id).ToArray(),
                                                    guestsCount = editedReserve.GuestsCount,
                                                    duration = editedReserve.Duration.TotalMinutes,
                                                    comment = editedReserve.Comment,
                                                    guest = new
                                                    {
                                                        phones = editedReserve.Client!.Phones,
                                                        name = editedReserve.Client.Name,
                                                        birthday = editedReserve.Client.BirthDate,
                                                        gender = editedReserve.Client.Gender,
                                                        receivesPromotionalNotification = editedReserve.Client.ReceivesPromotionalNotifications
                                                    },
                                                    order = new[]
                                                    {
                                                        new
                                                        {
                                                            // guestId carries the client's name. phoneNumber is
                                                            // the client's phone marked IsMain, or null when no
                                                            // phone is marked.
                                                            orderId = editedReserve.Order?.Id,
                                                            orderNumber = editedReserve.Order?.Number,
                                                            waiterUuid = editedReserve.Order?.Waiter?.Id,
                                                            stateCode = editedReserve.Status,
                                                            orderSum = editedReserve.Order?.FullSum,
                                                            paidSum = editedReserve.Order?.ResultSum,
                                                            discountSum = (editedReserve.Order?.FullSum ?? 0) - (editedReserve.Order?.ResultSum ?? 0),
                                                            dishes = editedReserve.Order?.Items.OfType<IOrderProductItem>().Select(x => new
                                                            {
                                                                posDishesId = x.Product.Number,
                                                                quantity = x.Amount,
                                                                modifiers = x.AssignedModifiers?.Select(m => new { dishModificatorId = m.Id, quantity = m.Amount }).ToArray() ?? []
                                                            }).ToArray() ?? [],
                                                            guestId = editedReserve.Client?.Name,
                                                            phoneNumber = editedReserve.Client?.Phones.FirstOrDefault(x => x.IsMain)?.Value
                                                        }
                                                    }
                                                },
                                                reservationStatus = status,
                                                reservationStatusDescription = status.GetDescription()
                                            };
                                        }

                                        break;

                                    case "remove_reservation":
                                        {
                                            var stringReserveData = JObject.Parse(text)["data"]?.ToString();

                                            if (string.IsNullOrEmpty(stringReserveData))
                                            {
                                                // Without a data block the request ends here with
                                                // code 200 and no body, and nothing is cancelled.
                                                break;
                                            }

                                            var reservation = JObject.Parse(stringReserveData).ToObject<CancelReservationRequest>()!;

                                            var reserveId = reservation.ReserveId;

                                            // The id is tried first as an internal reservation id
                                            // and then as an external id, so either form is
                                            // accepted. The reply echoes the id as it was sent.
                                            var reserve = PluginContext.Operations.GetReserveById(reservation.ReserveId) ?? PluginContext.Operations.TryGetReserveByExternalId(reservation.ReserveId);

                                            // The checks below map through the outer catches: not
                                            // found gives 404, while a closed reservation or a
                                            // banquet that has already started gives 409.
                                            if (reserve is null)
                                            {
                                                throw new EntityNotFoundException(reservation.ReserveId, "Не найдено бронирование");
                                            }

                                            if (reserve.Status == ReserveStatus.Closed)
                                            {
                                                throw new InvalidOperationException("Бронирование уже закрыто");
                                            }

                                            if (reserve.IsBanquet && reserve.Status == ReserveStatus.Started)
                                            {
                                                throw new InvalidOperationException("Банкет уже начался");
                                            }

                                            // The cancel reason code from the request is passed to
                                            // CancelReserve unchanged and echoed in the reply.
                                            PluginContext.Operations.CancelReserve(reserve, reservation.CancelReasonCode, GetCredentials());

                                            response.body = new
                                            {
                                                reservationId = reserveId,
                                                cancelReasonCode = reservation.CancelReasonCode,
                                                message = "Бронь успешно отменена"
                                            };
                                        }

                                        break;

                                    case "get_hall_plan":
                                        {
                                            // For every section the reply lists its tables and,
                                            // when a section schema exists, the layout size and
                                            // the table element positions.
                                            var sections1 = PluginContext.Operations.GetRestaurantSections();

                                            response.body = new
                                            {
                                                sections = sections1.Select(restaurantSection =>
                                                {
                                                    var sectionSchema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(restaurantSection) ?? null;

                                                    // A missing schema is only logged. The section is
                                                    // still returned, with blocks null and therefore
                                                    // left out of the JSON.
                                                    if (sectionSchema is null)
                                                    {
                                                        PluginContext.Log.Info($"Схема для секции {restaurantSection.Name} не заполнена");
                                                    }

                                                    // Every table carries the same pos_id from settings.
                                                    // Schema elements without a table get a null id, and
                                                    // a schema with no TableElements gives an empty
                                                    // elements array.
                                                    return new
                                                    {
                                                        section = new { id = restaurantSection.Id.ToString(), name = restaurantSection.Name, terminalsGroup = restaurantSection.TerminalsGroup.Id },
                                                        tables = restaurantSection.Tables.Select(table => new
                                                        {
                                                            id = table.Id,
                                                            name = table.Name,
                                                            number = table.Number,
                                                            seats = table.SeatingCapacity,
                                                            pos_id = Settings.Default.pos_id
                                                        }).ToArray()
                                                        ,
                                                        blocks = sectionSchema is null
                                                        ? null
                                                        : new
                                                        {
                                                            width = sectionSchema.Width,
                                                            height = sectionSchema.Height,
                                                            elements = sectionSchema.TableElements?.Select(tableElement => new
                                                            {
                                                                id = tableElement.Table?.Id,
                                                                x = tableElement.X,
                                                                y = tableElement.Y,
                                                                z = tableElement.Z,
                                                                angle = tableElement.Angle,
                                                                width = tableElement.Width,
                                                                height = tableElement.Height,
                                                            }).ToArray() ?? Array.Empty<object>()
                                                        }
                                                    };
                                                }).ToArray()
                                            };
                                        }
                                        break;
                                }
                            }
                            break;

                        default:
                            // Any version other than "1.0" or "2.0" after normalization gets 406
                            // with a message, and no method runs.
                            response.headers.code = 406;
                            response.body = new
                            {
                                message = "Некорректно указан номер версии"
                            };
                            break;
                    }
                }
                catch (EntityNotFoundException e)
                {
                    // Exceptions are mapped by type, most specific first: not found to 404,
                    // invalid operation to 409, locked entity to 400, and everything else to 500.
                    // Each of these handlers replaces the body, so results set before the failure
                    // are discarded.
                    response.headers.code = 404;
                    response.body = new
                    {
                        message = e.Message
                    };
                }
                catch (InvalidOperationException ex)
                {
                    response.headers.code = 409;
                    response.body = new
                    {
                        message = ex.Message
                    };
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is only logged. The response keeps code 200 and any body set
                    // before, and finally still sends it.
                    PluginContext.Log.Info("Task canceled");
                }
                catch (EntityAlreadyInUseException)
                {
                    PluginContext.Log.Error("Заказ заблокирован");
                    response.headers.code = 400;
                    response.body = new
                    {
                        message = "Заказ заблокирован"
                    };
                    // Besides the 400 reply, an error message is added through AddErrorMessage
                    // that asks for the order to be left.
                    PluginContext.Operations.AddErrorMessage("Yandex Eda - заказ заблокирован. Необходимо выйти из заказа.", "YandexEda");
                }
                catch (Exception e)
                {
                    // The full exception text goes to the log, while the client receives only
                    // e.Message.
                    PluginContext.Log.Error(e.ToString());
                    response.headers.code = 500;
                    response.body = new
                    {
                        message = e.Message
                    };
                }
                finally
                {
                    // Runs for every outcome of the inner try, including the mapped errors, so
                    // each parsed request gets exactly one send attempt. NullValueHandling.Ignore
                    // drops null properties at every level, such as bill_sum outside Bill status
                    // or a null body.
                    var resp = JsonConvert.SerializeObject(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    PluginContext.Log.Info($"Reponse: {resp}");
                    try
                    {
                        // The setting chooses which of the two socket fields carries the reply. A
                        // socket that is not Open gets nothing, and the reply is dropped without a
                        // log entry.
                        if (Resto.Front.Api.MineNor.Properties.Settings.Default.use_native_websocket)
                        {
                            if (ws_native.State == WebSocketState.Open)
                            {
                                // The send is started but not awaited; its task is handed to
                                // LogExceptions, so this method may return before the bytes are
                                // written. source.Token lets the pending send be cancelled through
                                // source.
                                ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(resp)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                            }
                        }
                        else
                        {
                            if (ws.State == WebSocketState.Open)
                            {
                                ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(resp)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // Catches exceptions thrown while the send is being started, for example
                        // ObjectDisposedException from a disposed socket. They are logged so that
                        // a failed reply does not escape the method.
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Last safety net: failures outside the inner try, such as unparsable text, are
                // logged and swallowed, so no exception reaches the caller.
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
