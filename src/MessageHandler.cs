/*
 * Turns incoming JSON text messages into replies. Each message is parsed, a repeat of an already
 * answered message is answered from a content-keyed cache, and the rest are dispatched by API
 * version and headers.method to handlers that read or change orders, payments, reservations and
 * the hall plan through PluginContext.Operations and the injected services. Handlers fill in a
 * Response created with code 200, and HandleMessageAsync maps exceptions to HTTP-style codes,
 * serializes the result without null members, caches it and sends it through the reply callback.
 * Some paths also push request-type messages through the text callback: check_fiscal after
 * background fiscalization, order_changed when the payment method changes, and update_reservation
 * when a reservation gets a new id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Exceptions;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using Settings = Resto.Front.Api.MineNor.Properties.Settings;

namespace Resto.Front.Api.MineNor
{
    internal class MessageHandler : IMessageHandler
    {
        private readonly ILog _log;
        private readonly IReservationService _reservationService;
        private readonly IPaymentService _paymentService;
        private readonly IGuestService _guestService;
        /// <summary>
        /// Awaited to deliver the serialized reply to an incoming request, whether it was freshly
        /// built or replayed from the cache.
        /// </summary>
        private readonly Func<string, Task> _sendResponse;
        /// <summary>
        /// Called synchronously for messages not tied to the request being answered: check_fiscal,
        /// order_changed and reservation notifications.
        /// </summary>
        private readonly Action<string> _sendText;
        /// <summary>
        /// Created by and owned by this instance, so cached responses are not shared between
        /// handler instances.
        /// </summary>
        private readonly MessageDeduplicator _deduplicator;
        /// <summary>
        /// Read by NormalizeVersion when a request carries no version header; no member of this
        /// class assigns it again, so such requests are handled as 2.0.
        /// </summary>
        private string _lastVersion = "2.0";

        /// <summary>
        /// Static, so the id translation it holds is shared by every MessageHandler in the process;
        /// HandleV1PayOrder replaces a requested order id that is a key here with its mapped value
        /// before looking the order up.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, Guid> order_id_mapping = new ConcurrentDictionary<Guid, Guid>();

        public MessageHandler(
            ILog log,
            IReservationService reservationService,
            IPaymentService paymentService,
            IGuestService guestService,
            Func<string, Task> sendResponse,
            Action<string> sendText)
        {
            // Each dependency is required; a null argument throws ArgumentNullException naming the
            // parameter, so a constructed handler always has every service and callback.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _reservationService = reservationService ?? throw new ArgumentNullException(nameof(reservationService));
            _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
            _guestService = guestService ?? throw new ArgumentNullException(nameof(guestService));
            _sendResponse = sendResponse ?? throw new ArgumentNullException(nameof(sendResponse));
            _sendText = sendText ?? throw new ArgumentNullException(nameof(sendText));
            // The deduplicator logs through the same ILog as the handler.
            _deduplicator = new MessageDeduplicator(_log);
        }

        /// <summary>
        /// Entry point for one incoming text message. Text that is not a JSON object gets no reply,
        /// a duplicate gets the cached reply, and anything else runs the version handler, has known
        /// exception types converted to reply codes, and is sent unless the work was canceled.
        /// Exceptions outside the inner handling, such as a failing send, are only logged.
        /// </summary>
        public async Task HandleMessageAsync(string text)
        {
            try
            {
                // Logged before parsing, so non-JSON and malformed messages are recorded too.
                _deduplicator.LogReceivedMessage(text);

                var request = TryParseRequest(text);
                // Non-JSON text or a JSON reader error returns null here and the message gets no
                // reply at all.
                if (request == null) return;

                // Кэш: проверяем идентичный запрос по содержимому
                var dedupKey = MessageDeduplicator.ExtractDedupKey(text);
                // The key is taken from the raw text before any handler runs. On a hit the stored
                // reply is passed with this request's message_uuid to WithMessageUuid and sent,
                // and no handler executes, so a repeated pay or fiscalize request does not act
                // again while its entry is cached.
                if (_deduplicator.TryGetCachedResponse(dedupKey, out var cachedResponse))
                {
                    _log.Info($"[DEDUP] Request handled from cache (key: {dedupKey})");
                    await _sendResponse(MessageDeduplicator.WithMessageUuid(cachedResponse, request.message_uuid));
                    return;
                }

                // Starts as code 200 with no body; a handler that returns without setting a body
                // yields a reply whose body member is dropped by the null-ignoring serializer.
                var response = CreateDefaultResponse(request);
                // A request whose headers object is null throws here, outside the inner try, so it
                // reaches the outer catch: it is logged and gets no reply.
                var version = NormalizeVersion(request.headers.XAPIVersion);
                // Set only by the OperationCanceledException branch and read in finally to
                // suppress the reply.
                var canceled = false;

                try
                {
                    switch (version)
                    {
                        case "1.0":
                            await HandleV1Async(request, response, text);
                            break;
                        case "2.0":
                            await HandleV2Async(request, response, text);
                            break;
                        // Any value other than the two normalized forms lands here; for example
                        // "2" is returned unchanged by NormalizeVersion and gets 406.
                        default:
                            response.headers.code = 406;
                            response.body = new { error = "Некорректно указан номер версии" };
                            break;
                    }
                }
                catch (EntityNotFoundException e)
                {
                    // Catch order decides the code: not-found is 404, InvalidOperationException
                    // (thrown by HandleRemoveReservation for a closed booking or a started
                    // banquet) is 409, and anything not matched by an earlier clause ends as 500
                    // with its message.
                    response.headers.code = 404;
                    response.body = new { error = e.Message };
                }
                catch (InvalidOperationException e)
                {
                    // Framework exceptions derived from InvalidOperationException also map to 409
                    // here, with their own message as the error text.
                    response.headers.code = 409;
                    response.body = new { error = e.Message };
                }
                catch (OperationCanceledException)
                {
                    // No code or body is set; the finally block then skips both caching and
                    // sending, so a later identical message is processed afresh.
                    _log.Info("Task canceled");
                    canceled = true;
                }
                catch (EntityAlreadyInUseException)
                {
                    // The lock is reported twice: as a 400 reply and as an error message raised
                    // through AddErrorMessage on the front operations.
                    _log.Error("Order is locked");
                    response.headers.code = 400;
                    response.body = new { error = "Заказ заблокирован" };
                    PluginContext.Operations.AddErrorMessage("Yandex Eda - заказ заблокирован. Необходимо выйти из заказа.", "YandexEda");
                }
                catch (Exception e)
                {
                    // The full exception with stack trace goes to the log; only its message is
                    // returned in the body.
                    _log.Error(e.ToString());
                    response.headers.code = 500;
                    response.body = new { error = e.Message };
                }
                finally
                {
                    // A canceled request is neither answered nor cached.
                    if (!canceled)
                    {
                        // NullValueHandling.Ignore drops null members, including a null body and
                        // null properties inside anonymous bodies such as a section without a
                        // schema.
                        var responseString = JsonConvert.SerializeObject(response, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });

                        LogResponse(responseString);

                        // Кэшируем до отправки — если WA шлёт дубль до завершения, второй получит ответ из кэша
                        _deduplicator.StoreResponse(dedupKey, responseString);
                        // The reply was stored under the dedup key just before this await, and
                        // error replies are stored the same way, so a duplicate of a failed
                        // request replays the same error instead of running again.
                        await _sendResponse(responseString);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the inner try: deserialization errors other than
                // JsonReaderException, a null headers object, errors while serializing deferred
                // body content, and errors from the reply callback. These are logged and nothing
                // further is sent.
                _log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Парсит JSON-сообщение. Возвращает null для не-JSON (логирует как warning) или при ошибке парсинга.
        /// </summary>
        private Models.Request TryParseRequest(string text)
        {
            // A null text gives a null trimmed value and is treated like empty. Only the first
            // non-whitespace character is checked, so a JSON array or plain text is rejected as
            // non-JSON while a malformed object goes on to the deserializer.
            var trimmed = text?.TrimStart();

            // Не-JSON: логируем как warning, пропускаем обработку
            if (string.IsNullOrEmpty(trimmed) || trimmed[0] != '{')
            {
                _log.Warn("[WARN] Non-JSON message received: " + text);
                return null;
            }

            try
            {
                // Only JsonReaderException is caught below; a JsonSerializationException, for
                // example a value of the wrong type for a Request member, propagates to
                // HandleMessageAsync and ends in its outer catch with no reply.
                var request = JsonConvert.DeserializeObject<Models.Request>(text);
                if (request == null)
                {
                    _log.Warn("[WARN] Deserialized request is null");
                }

                // The caller treats a null result like a parse failure and sends nothing.
                return request;
            }
            catch (JsonReaderException e)
            {
                _log.Warn("[WARN] Failed to parse JSON message: " + e.Message + ". Raw: " + text);
                return null;
            }
        }

        /// <summary>
        /// Логирует ответ: для ошибок — только код и ошибку, тело не пишем.
        /// </summary>
        private void LogResponse(string responseString)
        {
            try
            {
                // Parses the already serialized reply back into a JObject to read its code; any
                // exception here, for instance a code that is not an integer, falls through to
                // logging the whole text.
                var obj = JObject.Parse(responseString);
                var code = obj["headers"]?["code"]?.Value<int>();

                // A missing code gives a null int?, and null compared with 400 is false, so such
                // replies are logged in full; a code of 400 or more logs only code, error and
                // message_uuid, such as code=404 with the not-found text.
                if (code >= 400)
                {
                    var error = obj["body"]?["error"]?.ToString() ?? "";
                    var uuid = obj["message_uuid"]?.ToString() ?? "";
                    _log.Info($"[RESP] code={code} error=\"{error}\" uuid={uuid}");
                    return;
                }
            }
            catch (Exception)
            {
                // Не JSON или без кода — пишем целиком
            }

            _log.Info("Response: " + responseString);
        }

        /// <summary>
        /// message_uuid is copied so the peer can match the reply to its request; headers.status
        /// stays null until a handler sets it.
        /// </summary>
        private static Models.Response CreateDefaultResponse(Models.Request request)
        {
            return new Models.Response
            {
                message_uuid = request.message_uuid,
                type = "response",
                headers = new Models.Headers
                {
                    code = 200
                }
            };
        }

        /// <summary>
        /// Maps a missing version to _lastVersion and the short form "1" to "1.0"; every other
        /// value, such as "2" or "1.0 " with a trailing space, is returned unchanged, and the
        /// caller dispatches only "1.0" and "2.0".
        /// </summary>
        private string NormalizeVersion(string version)
        {
            if (version == null) version = _lastVersion;
            return (version == "1") ? "1.0" : version;
        }

        /// <summary>
        /// Version 1 supports get_table, freeze_order and pay_order; any other method leaves the
        /// default 200 reply untouched. Exceptions from the branches surface through the awaited
        /// task to HandleMessageAsync.
        /// </summary>
        private async Task HandleV1Async(Models.Request request, Models.Response response, string text)
        {
            // The method name is logged for every version 1 request, including unknown ones.
            _log.Info(request.headers.method);
            switch (request.headers.method)
            {
                case "get_table":
                    HandleV1GetTable(request, response);
                    break;
                case "freeze_order":
                    HandleV1FreezeOrder(request, response);
                    break;
                case "pay_order":
                    HandleV1PayOrder(request, response);
                    break;
            }
        }
        /// <summary>
        /// Version 2 dispatch; an unrecognized method, and force_reinit once it has cleared the
        /// settings, return the default 200 reply with no body. The reservation, table status and
        /// order handlers take the raw text because they read top-level blocks such as data or
        /// filters straight from the JSON.
        /// </summary>
        private async Task HandleV2Async(Models.Request request, Models.Response response, string text)
        {
            switch (request.headers.method)
            {
                case "force_reinit":
                    ForceReinit();
                    break;
                case "get_table":
                    HandleV2GetTable(request, response);
                    break;
                case "freeze_order":
                    HandleFreezeOrder(request, response);
                    break;
                case "pay_order":
                    HandleV2PayOrder(request, response, text);
                    break;
                case "fiscalize_order":
                    HandleV2FiscalizeOrder(request, response, text);
                    break;
                case "cancel_fiscalization":
                    HandleCancelFiscalization(request, response);
                    break;
                case "get_order":
                    HandleGetOrder(request, response, text);
                    break;
                case "get_tables_status":
                    HandleGetTablesStatus(response, text);
                    break;

                case "create_reservation":
                    HandleCreateReservation(response, text);
                    break;

                case "update_reservation":
                    HandleUpdateReservation(response, text);
                    break;

                case "remove_reservation":
                    HandleRemoveReservation(response, text);
                    break;
                case "get_hall_plan":
                    HandleGetHallPlan(response);
                    break;
            }
        }

        /// <summary>
        /// Lists the open orders of one table for version 1; the configured fast-food table number
        /// is answered from FastFood.CurrentOrder instead of the table lookup.
        /// </summary>
        private void HandleV1GetTable(Models.Request request, Models.Response response)
        {
            // A missing table_id becomes an empty string, which is checked only after the
            // fast-food comparison.
            var table_number = request.headers.args.ContainsKey("table_id") ? request.headers.args["table_id"] : "";

            // This branch replies with an empty list when no fast-food order is current, and it
            // returns before the table number is checked against the sections.
            if (Settings.Default.ff_table == table_number)
            {
                if (FastFood.CurrentOrder == null)
                {
                    response.body = new { orders = new List<Models.Order>() };
                    return;
                }
                response.body = new
                {
                    orders = new List<Models.Order> { OrderConverter.ConvertToYandexOrder(FastFood.CurrentOrder) }
                };
                return;
            }

            // Numbers are compared as strings, so a table_id of "07" does not match table 7, whose
            // number prints as "7".
            var tableNumbers = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => a.Number.ToString() ?? "").ToList();


            if (string.IsNullOrEmpty(table_number))
            {
                // A plain Exception, so HandleMessageAsync replies 500 with this message.
                throw new Exception("Не указан стол");
            }
            if (!tableNumbers.Contains(table_number))
            {
                // An unknown table gets 404 with no error text; the body stays null and is
                // omitted.
                response.headers.code = 404;
                return;
            }

            var orderList = PluginContext.Operations.GetOrders(false);
            // Only orders in New or Bill status that list this table remain; an order spanning
            // several tables appears for each of them.
            orderList = orderList
                .Where(a => (a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                            && a.Tables.FirstOrDefault(b => b.Number.ToString() == table_number) != null).ToList();

            var orders = new List<Models.Order>();

            // Orders with a ResultSum of zero or less are left out in version 1, whereas
            // HandleV2GetTable lists them.
            foreach (var order in orderList.Where(a => a.ResultSum > 0m))
            {
                orders.Add(OrderConverter.ConvertToYandexOrder(order, null, null, table_number));
            }

            response.body = new { orders };
        }

        /// <summary>
        /// Pays an order for version 1 when body.success is true. The current fast-food order is
        /// only flagged as paid; an order the front says must be split is divided across cash
        /// registers and each part paid separately; any other order has its pending payments
        /// replaced by one payment of the plugin's type covering ResultSum before PayOrder. A
        /// missing, closed or partly paid order, or a false success, gets an empty body with code
        /// 200.
        /// </summary>
        private void HandleV1PayOrder(Models.Request request, Models.Response response)
        {
            var orderId = GetOrderIdFromRequest(request);
            // A requested id that is a key in the static mapping is replaced by its value before
            // the lookup.
            if (order_id_mapping.ContainsKey(orderId))
            {
                orderId = order_id_mapping[orderId];
            }

            var order = PluginContext.Operations.TryGetOrderById(orderId);
            // Set before the checks, so each early return below replies with an empty JSON object
            // and code 200 rather than an error.
            response.body = new { };

            if (order == null)
            {
                return;
            }

            if (order.Status == OrderStatus.Closed)
            {
                return;
            }

            // Any processed payment counts as already paid; for example ProcessedPaymentsSum 150
            // on a 1000 order returns without paying the rest.
            if (order.ProcessedPaymentsSum > 0)
            {
                return;
            }
            // A missing body, or a success that is not true, ends here with the empty body and no
            // change to the order.
            if (request.body?.success ?? false)
            {
                if (FastFood.CurrentOrder?.Id == order.Id)
                {
                    _log.Info("Pay fastfood");
                    // Only the flag is set: no payment item is added and PayOrder is not called in
                    // this branch, and the reply carries the converted order.
                    FastFood.Paid = true;
                    response.body = new { order = OrderConverter.ConvertToYandexOrder(order) };
                }
                else
                {
                    // Проверим нужно ли разбивать. Если да, то разбиваем заказ и заводим на кассы в зависимости от настроек в iiko
                    var checkSplitResultDto = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                    // Both REQUIRED and IDN_REQUIRED lead to the split path; any other result pays
                    // the order as a whole further below.
                    if (checkSplitResultDto.CheckSplitRequiredResult == CheckSplitRequiredResult.REQUIRED ||
                        checkSplitResultDto.CheckSplitRequiredResult == CheckSplitRequiredResult.IDN_REQUIRED)
                    {
                        // The reply order is converted before splitting, then its items are
                        // cleared and rebuilt from the paid parts, so only its order-level fields
                        // come from the unsplit order.
                        var yandexOrder = OrderConverter.ConvertToYandexOrder(order);
                        var ordersForPayment = PluginContext.Operations.SplitOrderBetweenCashRegisters(order, CredentialsHelper.GetCredentials());

                        yandexOrder.items.Clear();

                        foreach (var orderForPayment in ordersForPayment)
                        {
                            _log.Info("AddExternalPaymentItem " + orderForPayment.ResultSum);
                            // A part that already holds a payment of the plugin's PaymentType is
                            // not given another one.
                            if (!orderForPayment.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                            {
                                // Each front operation gets the part fetched again by id rather
                                // than the orderForPayment object, so it receives the part's state
                                // after the preceding change.
                                PluginContext.Operations.AddPaymentItem(
                                    orderForPayment.ResultSum,
                                    YandexSocket.AdditionalData,
                                    MineNor.PaymentType,
                                    PluginContext.Operations.GetOrderById(orderForPayment.Id),
                                    CredentialsHelper.GetCredentials()
                                );
                            }

                            // The pre-payment cheque is printed only when the part is not yet
                            // fiscalized and OrderItemHelper reports it needs one; a print failure
                            // is logged and payment still goes ahead.
                            if (!orderForPayment.IsFiscalizedBeforePayment && OrderItemHelper.NeedFiscalCheckBeforePayment(orderForPayment))
                            {
                                try
                                {
                                    _log.Info("PrintFiskalCheck " + orderForPayment.Id);
                                    //Печать фискального чека перед оплатой
                                    PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(orderForPayment.Id),
                                        false, CredentialsHelper.GetCredentials());

                                }
                                catch (PaymentActionFailedException ex)
                                {
                                    _log.Error("Fiscal receipt print error: " + ex.Details);
                                }
                                catch (Exception e)
                                {
                                    _log.Error("Fiscal receipt print error: " + e.Message);
                                }
                            }

                            _log.Info("PayOrder " + orderForPayment.Id);
                            PluginContext.Operations.PayOrder(
                                PluginContext.Operations.GetOrderById(orderForPayment.Id),
                                true,
                                CredentialsHelper.GetCredentials()
                            );

                            // Items of every paid part are appended to the single reply order,
                            // converted with the point of sale name from the split check.
                            yandexOrder.items.AddRange(OrderConverter.ConvertToYandexOrder(orderForPayment, null, checkSplitResultDto.PointOfSale.Name).items);
                        }

                        response.body = new { order = yandexOrder };
                        return;
                    }


                    // Pending payments not processed externally are removed before the plugin's
                    // payment is added: DeletePaymentItem is tried first and, only if it throws,
                    // DeleteExternalPaymentItem; errors from either are logged and the loop moves
                    // on.
                    foreach (var payment in order.Payments.Where(a => a.Status == PaymentStatus.PROGRESS && !a.IsProcessedExternally))
                    {
                        try
                        {
                            PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                            continue;
                        }
                        catch (Exception e)
                        {
                            _log.Error(e.ToString());
                        }
                        try
                        {
                            PluginContext.Operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                        }
                        catch (Exception e)
                        {
                            _log.Error(e.ToString());
                        }
                    }
                    // Fetched again so the payment check below sees the payment list after the
                    // deletions.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    if (!order.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                    {
                        // The amount is the whole ResultSum of the refreshed order.
                        PluginContext.Operations.AddPaymentItem(order.ResultSum,
                        YandexSocket.AdditionalData,
                        MineNor.PaymentType,
                        order,
                        CredentialsHelper.GetCredentials());
                    }
                    // Same fiscal-cheque rule as for split parts; a print failure is logged and
                    // payment continues.
                    if (!order.IsFiscalizedBeforePayment && OrderItemHelper.NeedFiscalCheckBeforePayment(order))
                    {
                        try
                        {
                            //Печать фискального чека перед оплатой
                            PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), false, CredentialsHelper.GetCredentials());

                        }
                        catch (Exception e)
                        {
                            _log.Error("Fiscal receipt print error: " + e.Message);
                        }
                    }
                    // PayOrder receives a newly fetched order, while the reply is converted from
                    // the order object fetched after the deletions.
                    PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, CredentialsHelper.GetCredentials());
                    response.body = new { order = OrderConverter.ConvertToYandexOrder(order) };
                }
            }
        }

        private static Guid GetOrderIdFromRequest(Models.Request request)
        {
            // A missing order_uuid becomes Guid.Empty and goes through each caller's not-found
            // handling; a value that is not a GUID makes Guid.Parse throw FormatException, which
            // HandleMessageAsync turns into a 500.
            return Guid.Parse(request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : Guid.Empty.ToString());
        }

        /// <summary>
        /// Brings an order to Bill status for version 1 and returns it: cooking items without a
        /// PrintTime are printed first, then BillOrder is called. An order already in Bill is
        /// returned unchanged, so a repeated request only returns the order.
        /// </summary>
        private void HandleV1FreezeOrder(Models.Request request, Models.Response response)
        {
            var orderId = GetOrderIdFromRequest(request);
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                // Unlike most errors in this class, this one sets status "failure" as well as the
                // code.
                response.headers.status = "failure";
                response.headers.code = 404;
                response.body = new { error = "Заказ не найден" };
                return;
            }

            if (order.Status != OrderStatus.Bill)
            {
                try
                {
                    var itemsForPrinting = order.Items.OfType<IOrderCookingItem>()
                        .Where(a => a.PrintTime == null)
                        .ToList();

                    if (itemsForPrinting.Count > 0)
                    {
                        // Only unprinted cooking items are passed, so items already printed are
                        // not sent again.
                        PluginContext.Operations.PrintOrderItems(order, itemsForPrinting, CredentialsHelper.GetCredentials());
                    }

                    PluginContext.Operations.BillOrder(order, 30, CredentialsHelper.GetCredentials());

                }
                catch (Exception e)
                {
                    _log.Error(e.Message);
                    // Rethrown after logging so HandleMessageAsync maps the exception type to a
                    // reply code.
                    throw;
                }
            }
            // The body is the converted order itself rather than an object wrapping it, and the
            // order is fetched again so the reply reflects the billing.
            response.body = OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id));
        }

        /// <summary>
        /// Version 2 table listing: table_id is required, an unknown table gets 404, and the reply
        /// lists New or Bill orders on that table except delivery orders, including zero-sum ones.
        /// </summary>
        private void HandleV2GetTable(Models.Request request, Models.Response response)
        {
            string tableNumber;
            // TryGetValue leaves tableNumber null when the key is absent, and the check below
            // treats null like empty.
            request.headers.args.TryGetValue("table_id", out tableNumber);

            if (string.IsNullOrEmpty(tableNumber))
            {
                throw new Exception("Не указан стол");
            }

            if (!PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Any(a => a.Number.ToString() == tableNumber))
            {
                response.headers.code = 404;
                return;
            }

            var orderList = PluginContext.Operations.GetOrders(false);
            orderList = orderList
                .Where(a => a is not IDeliveryOrder && (a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                                                                                     && a.Tables.Any(b => b.Number.ToString() == tableNumber)).ToList();

            var orders = new List<Models.Order>();
            orderList.ForEach(a => orders.Add(OrderConverter.ConvertToYandexOrder(a, null, null, tableNumber)));

            response.body = new { orders };
        }

        /// <summary>
        /// Version 2 freeze; the same steps as the version 1 handler but without its
        /// log-and-rethrow wrapper, so exceptions go straight to HandleMessageAsync.
        /// </summary>
        private void HandleFreezeOrder(Models.Request request, Models.Response response)
        {
            var orderId = GetOrderIdFromRequest(request);

            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                response.headers.status = "failure";
                response.headers.code = 404;
                response.body = new { error = "Заказ не найден" };
                return;
            }

            if (order.Status != OrderStatus.Bill)
            {
                var itemsForPrinting = order.Items.OfType<IOrderCookingItem>()
                    .Where(a => a.PrintTime == null)
                    .ToList();

                if (itemsForPrinting.Count > 0)
                {
                    PluginContext.Operations.PrintOrderItems(order, itemsForPrinting, CredentialsHelper.GetCredentials());
                }

                PluginContext.Operations.BillOrder(order, 30, CredentialsHelper.GetCredentials());
            }

            response.body = OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id));
        }

        /// <summary>
        /// Version 2 payment. An id that matches no order is treated as the parent of a split order
        /// whose children come from ExternalDataHelper, and payment or cancellation is delegated to
        /// the payment service. For a single order the fiscalization context is removed after
        /// either outcome, but not on the early returns for a closed or already paid order.
        /// </summary>
        private void HandleV2PayOrder(Models.Request request, Models.Response response, string text)
        {
            var orderId = GetOrderIdFromRequest(request);

            var order = PluginContext.Operations.TryGetOrderById(orderId);

            // new object() serializes to {}, which is the reply body for the early returns below.
            response.body = new object();

            if (order == null)
            {
                List<Guid> childOrders = ExternalDataHelper.GetChildOrders(orderId);

                // No order and no children: 404 with status failure.
                if (!childOrders.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { error = "Заказ не найден" };
                    return;
                }

                if (request.body?.success ?? false)
                {
                    _paymentService.HandlePaySplittedOrder(childOrders, orderId, request, response);
                }
                else
                {
                    // A false or missing success cancels fiscalization instead;
                    // HandleCancelFiscalization reads the same order_uuid, finds the children
                    // again and overwrites status, code and body.
                    HandleCancelFiscalization(request, response);
                }
                // The context is removed per child id after either outcome; the parent id itself
                // is not passed here.
                foreach (var childOrder in childOrders)
                {
                    _paymentService.RemoveFiscalizationContext(childOrder);
                }
                return;
            }

            if (order.Status == OrderStatus.Closed)
            {
                return;
            }

            if (order.ProcessedPaymentsSum > 0)
            {
                return;
            }

            if (request.body?.success ?? false)
            {
                // Runs before HandlePayOrder and before the context is removed below, because the
                // comparison needs the payment method stored during fiscalization.
                TrySendOrderChangedIfPaymentTypeMismatch(orderId, text);
                _paymentService.HandlePayOrder(order, request, response);
            }
            else
            {
                HandleCancelFiscalization(request, response);
            }
            _paymentService.RemoveFiscalizationContext(orderId);
        }

        /// <summary>
        /// Validates a fiscalize_order request, answers it at once with status received, and leaves
        /// the fiscalization itself to FiscalizeOrderInBackgroundAsync, whose outcome reaches the
        /// peer later as a check_fiscal message.
        /// </summary>
        private void HandleV2FiscalizeOrder(Models.Request request, Models.Response response, string text)
        {
            // Checked before anything else, so a closed cash session gives 400
            // CashRegisterSessionIsClosed even for an unknown order.
            if (!PluginContext.Operations.IsAllCafeSessionsOpen())
            {
                response.headers.status = "failure";
                response.headers.code = 400;
                response.body = new { error = "CashRegisterSessionIsClosed" };
                return;
            }

            var orderId = GetOrderIdFromRequest(request);

            var order = PluginContext.Operations.TryGetOrderById(orderId);

            List<Guid> childOrders = new List<Guid>();
            
            if (order != null)
            {
                if (order.Status == OrderStatus.Closed)
                {
                    response.headers.status = "failure";
                    response.headers.code = 400;
                    response.body = new { error = "Заказ уже закрыт" };
                    return;
                }

                // An order whose id equals MineNor.editingOrderId is refused with 400.
                if (order.Id == MineNor.editingOrderId)
                {
                    response.headers.status = "failure";
                    response.headers.code = 400;
                    response.body = new { error = "Заказ заблокирован другой операцией" };
                    return;
                }
                
            }
            else
            {

                // Split children are looked up only when no order has this id; a found order keeps
                // an empty child list.
                childOrders = ExternalDataHelper.GetChildOrders(orderId);

            }
            if (!(order != null || childOrders.Any()))
            {
                response.headers.status = "failure";
                response.headers.code = 404;
                response.body = new { error = "Заказ не найден" };
                return;
            }

            // Быстрый ACK — YE получает "received" мгновенно
            response.headers.status = "received";
            // This 200 reply is what gets cached, so a duplicate that hits the cache receives it
            // again without starting another background run. The background task is started with
            // Task.Run and not awaited, so its check_fiscal message is not ordered relative to
            // this acknowledgement.
            response.headers.code = 200;
            response.body = new { status = "received" };

            // Фоновая обработка — фискализация и отправка результата уведомлением check_fiscal
            Task.Run(() => FiscalizeOrderInBackgroundAsync(request, orderId, text, childOrders)).LogExceptions();
        }

        /// <summary>
        /// Runs one fiscalization outside the request path and reports the outcome as a
        /// check_fiscal message. payment_info is required in the body; its absence, like any
        /// exception from the payment service, becomes the comment of the notification instead of a
        /// reply code.
        /// </summary>
        private async Task FiscalizeOrderInBackgroundAsync(Models.Request request, Guid orderId, string text, List<Guid> childOrders)
        {
            string errorMessage = null;
            FiscalNotificationPaymentInfo paymentInfo = null;
            var fiskResult = new FiskalizationResult();
            try
            {
                // Извлекаем payment_info из body для включения в уведомление
                var bodyToken = JObject.Parse(text)["body"];
                // Returning here still runs finally, and because errorMessage is set the peer gets
                // a check_fiscal whose fiscalized value comes from a fresh FiskalizationResult.
                if (bodyToken == null)
                {
                    _log.Warn($"Фискализация заказа {orderId}: body не заполнено");
                    errorMessage = "body не заполнено";
                    return;
                }
                // The body may arrive as an object or as a string holding JSON; the string form is
                // parsed from its text.
                var bodyObj = bodyToken as JObject ?? JObject.Parse(bodyToken.ToString());
                var paymentInfoToken = bodyObj["payment_info"];
                if (paymentInfoToken == null)
                {
                    _log.Warn($"Фискализация заказа {orderId}: payment_info не заполнено");
                    errorMessage = "payment_info не заполнено";
                    return;
                }
                paymentInfo = paymentInfoToken.ToObject<FiscalNotificationPaymentInfo>();
                // For a split parent no order has this id, so fiskOrder is null and the service
                // works from the child ids; FiscalizeOrder fills fiskResult through ref.
                var fiskOrder = PluginContext.Operations.TryGetOrderById(orderId);
                // Основная работа — FiscalizeOrder через IPaymentService
                _paymentService.FiscalizeOrder(request, fiskOrder, paymentInfo, childOrders, ref fiskResult);
            }
            catch (PaymentActionFailedException ex)
            {
                _log.Error($"Ошибка при фоновой фискализации заказа {orderId}: [{ex.GetType().Name}] {ex.Details} {ex.Message}");
                errorMessage = ex.Message;
            }
            catch (ConstraintViolationException ex)
            {
                _log.Error($"Ошибка ограничений при фоновой фискализации заказа {orderId}: {ex.Message}");
                // A closed cafe session is reported with the same CashRegisterSessionIsClosed text
                // as the up-front check in HandleV2FiscalizeOrder; other constraint violations
                // pass their message through.
                errorMessage = ex.Message.Contains("Cafe session is closed") ? "CashRegisterSessionIsClosed" : ex.Message;
            }
            catch (PaymentNotFoundException ex)
            {
                _log.Error($"Платёж не найден при фоновой фискализации заказа {orderId}: {ex.Message}");
                errorMessage = ex.Message;
            }
            catch (EntityAlreadyInUseException ex)
            {
                // A lock conflict is not logged; its message becomes the notification comment.
                errorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                _log.Error($"Неизвестная ошибка при фоновой фискализации заказа {orderId}: [{ex.GetType().Name}] {ex.Message} {ex.StackTrace}");
                // Unknown errors are logged with type and stack trace, but the peer only gets a
                // generic comment.
                errorMessage = "Произошла неизвестная ошибка";
            }
            finally
            {
                // Отправляем результат уведомлением check_fiscal
                if (paymentInfo != null || errorMessage != null)
                {
                    // A notification is sent when payment_info was read or an error was recorded;
                    // if both stay null nothing is sent. A missing paymentInfo is replaced by an
                    // empty one so the payment_info block still carries its keys.
                    try
                    {
                        var feedbackMsg = CreateFiskalizationRequest(orderId, fiskResult, paymentInfo ?? new FiscalNotificationPaymentInfo(), errorMessage);
                        _sendText(feedbackMsg);
                    }
                    catch (Exception ex)
                    {
                        // A send failure is only logged and is not retried.
                        _log.Error($"Ошибка при отправке уведомления о фискализации заказа {orderId}: [{ex.GetType().Name}] {ex.Message} {ex.StackTrace}");
                    }
                }
            }
        }

        /// <summary>
        /// Undoes fiscalization for an order, or for every child of a split parent: pending
        /// payments of the plugin's type are deleted, a bill is cancelled, and the fiscalization
        /// context is removed. A failure on one order is recorded in the reply and the loop
        /// continues with the others.
        /// </summary>
        private void HandleCancelFiscalization(Models.Request request, Models.Response response)
        {
            var orderId = GetOrderIdFromRequest(request);

            var orders = new List<IOrder>();

            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                List<Guid> childOrders = ExternalDataHelper.GetChildOrders(orderId);
                if (!childOrders.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { error = "Заказ не найден" };
                    return;
                }
                // Child ids that no longer resolve to an order are dropped without a reply error.
                orders.AddRange(childOrders.Select(x => PluginContext.Operations.TryGetOrderById(x)).Where(x => x != null));
            }
            else
            {
                orders.Add(order);
            }
            foreach (var orderForDelete in orders)
            {
                // A closed order sets a 400 failure and is skipped while later orders are still
                // processed; for example with two children, the first closed and the second
                // reverted, the reply is the 400 for the closed one although the second child was
                // changed.
                if (orderForDelete?.Status == OrderStatus.Closed)
                {
                    response.headers.status = "failure";
                    response.headers.code = 400;
                    response.body = new { error = "Заказ уже закрыт" };
                    continue;
                }
                // ToList takes the matching payments before any deletion, and the delete call is
                // chosen by IsProcessedExternally; a failed delete is logged without marking the
                // reply as failed.
                foreach (var payment in orderForDelete.Payments.Where(p => p.Type.Id == MineNor.PaymentType.Id && p.Status == PaymentStatus.PROGRESS).ToList())
                {
                    try
                    {
                        if (payment.IsProcessedExternally)
                        {
                            PluginContext.Operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetOrderById(orderForDelete.Id), CredentialsHelper.GetCredentials());
                        }
                        else
                        {
                            PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(orderForDelete.Id), CredentialsHelper.GetCredentials());
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error($"Ошибка при удалении платежа {payment.Id}: {e.Message}");
                    }
                }

                // Fetched again so the status seen here reflects the payment deletions before
                // CancelBill is decided.
                order = PluginContext.Operations.GetOrderById(orderForDelete.Id);

                if (order.Status == OrderStatus.Bill)
                {
                    try
                    {
                        PluginContext.Operations.CancelBill(order, CredentialsHelper.GetCredentials());
                    }
                    catch (Exception e)
                    {
                        _log.Error($"Ошибка при отмене счёта для заказа {order.Id}: {e.Message}");
                        response.headers.status = "failure";
                        response.headers.code = 500;
                        response.body = new { error = e.Message };
                        // When CancelBill fails the reply becomes 500, and continue skips removing
                        // this order's fiscalization context.
                        continue;
                    }
                }

                _paymentService.RemoveFiscalizationContext(orderForDelete.Id);
            }
            // A failure set in the loop wins over success; when several orders fail, the reply
            // reflects the last one.
            if (response.headers.status == "failure")
                return;
            response.headers.status = "success";
            response.headers.code = 200;
            // The Select is not materialized, so orders are fetched and converted only when
            // HandleMessageAsync serializes the reply; an exception there is caught by its outer
            // catch and the request gets no reply.
            response.body = new { order = orders.Select(o => OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(o.Id))) };
        }

        private void HandleGetTablesStatus(Models.Response response, string text)
        {
            // filters is read from the top level of the raw message; JValue.ToString gives a
            // string's content and JObject.ToString its JSON, so both an object and a string
            // holding JSON are accepted.
            var filtersJson = JObject.Parse(text)["filters"]?.ToString();

            JObject filters = null;
            if (!string.IsNullOrEmpty(filtersJson))
            {
                filters = JObject.Parse(filtersJson);
            }

            // An absent or empty filters value becomes a default Filter.
            var filter = filters?.ToObject<Filter>() ?? new Filter();
            response.body = _reservationService.FilteredOrders(filter);
        }

        /// <summary>
        /// Cancels the reservation given under data. Missing data returns the default 200 with no
        /// body and cancels nothing; an unknown reservation throws EntityNotFoundException (404),
        /// and a closed reservation or a banquet in COMING status throws InvalidOperationException
        /// (409).
        /// </summary>
        private void HandleRemoveReservation(Models.Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            var request = JObject.Parse(data).ToObject<CancelReservationRequest>();

            // Looked up by reservation id first and, when that yields null, by external id with
            // the same value.
            var reserve = PluginContext.Operations.GetReserveById(request.ReserveId) ?? PluginContext.Operations.TryGetReserveByExternalId(request.ReserveId);

            if (reserve == null)
            {
                throw new EntityNotFoundException(request.ReserveId, "Не найдено бронирование");
            }

            if (reserve.Status == ReserveStatus.CLOSED)
                throw new InvalidOperationException("Бронирование уже закрыто");

            if (reserve.IsBanquet && reserve.Status == ReserveStatus.COMING)
                throw new InvalidOperationException("Банкет уже начался");

            PluginContext.Operations.CancelReserve(reserve, request.CancelReasonCode, CredentialsHelper.GetCredentials());
            // The reply echoes the request's id and reason code, not the id of the reservation
            // object found.
            response.body = new { reserve_id = request.ReserveId, cancel_reason_code = request.CancelReasonCode, status_description = "Бронь успешно отменена" };
        }

        /// <summary>
        /// Updates a reservation through the reservation service, which reports the id of the
        /// resulting reservation; a missing data block throws a plain Exception, answered with 500.
        /// </summary>
        private void HandleUpdateReservation(Models.Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();

            if (string.IsNullOrEmpty(data))
            {
                throw new Exception("блок data не найден");
            }

            var request = JObject.Parse(data).ToObject<EditReservation>();

            var reserve = PluginContext.Operations.GetReserveById(request.Id);
            // Keeps the original id to detect whether the service moved the reservation to a new
            // id.
            Guid? delReserveId = reserve.Id;

            _reservationService.UpdateReservation(reserve, request, out var id);

            // A different id means the old id is passed as removed to the response builder and an
            // update_reservation notification is sent for the new reservation, with its order id
            // when it has one; an unchanged id passes null as the removed id.
            if (delReserveId != id)
            {
                SendNotification("update_reservation", PluginContext.Operations.GetReserveById(id)?.Order?.Id, id);
            }
            else
            {
                delReserveId = null;
            }

            var updatedReserve = PluginContext.Operations.GetReserveById(id);
            response.body = _reservationService.GetUpdateReservationResponse(updatedReserve, delReserveId);
        }

        private void HandleCreateReservation(Models.Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();
            if (string.IsNullOrEmpty(data))
            {
                throw new Exception("блок data не найден");
            }

            // The data block may be an object or a string holding JSON, as in the other data
            // readers.
            var request = JObject.Parse(data).ToObject<Reservation>();

            // A request listing any orders becomes a banquet, with its type set to Banquet first,
            // and otherwise a plain reservation; the id returned through out is discarded in both
            // cases.
            if (request.Orders.Any())
            {
                request.Type = Enums.ReservationType.Banquet;
                response.body = _reservationService.CreateBanquet(request, out _);
                return;
            }

            else
                response.body = _reservationService.CreateReserve(request, out _);



        }

        /// <summary>
        /// Describes every section with its tables and, when the front has a schema for it, the
        /// schema's size and table positions; every projection is materialized with ToArray, so the
        /// front is queried here rather than during serialization.
        /// </summary>
        private void HandleGetHallPlan(Models.Response response)
        {
            var sections = PluginContext.Operations.GetRestaurantSections();

            response.body = new
            {
                sections = sections.Select(restaurantSection =>
                {
                    // A section without a schema gets null, which the serializer omits; a schema
                    // without table elements gets an empty array.
                    var sectionSchema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(restaurantSection);
                    return new
                    {
                        section = new
                        {
                            id = restaurantSection.Id.ToString(),
                            name = restaurantSection.Name,
                            terminalGroupId = restaurantSection.TerminalsGroup.Id
                        },
                        tables = restaurantSection.Tables.Select(table => new
                        {
                            id = table.Id,
                            name = table.Name,
                            number = table.Number,
                            seatingCapacity = table.SeatingCapacity,
                            posId = Settings.Default.pos_id
                        }).ToArray(),
                        schema = sectionSchema == null ? null : new
                        {
                            width = sectionSchema.Width,
                            height = sectionSchema.Height,
                            tableElements = sectionSchema.TableElements?.Select(tableElement => new
                            {
                                tableId = tableElement.Table?.Id,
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

        /// <summary>
        /// Обработчик запроса данных заказа по его идентификатору из блока data (<c>order_uuid</c>).
        /// Возвращает найденный заказ, а если это головной заказ после разделения — его дочерние заказы.
        /// </summary>
        private void HandleGetOrder(Models.Request request, Models.Response response, string text)
        {

            // As with filters, data may be an object or a string holding JSON; both end up parsed
            // into dataObj.
            var dataToken = JObject.Parse(text)["data"]?.ToString();
            JObject dataObj = null;
            if (!string.IsNullOrEmpty(dataToken))
            {
                dataObj = JObject.Parse(dataToken);
            }
            var orderUuidStr = dataObj?["order_uuid"]?.ToString();

            // A missing order_uuid and one that is not a GUID both answer 400 with status failure,
            // unlike pay and fiscalize, where a malformed id throws.
            if (string.IsNullOrEmpty(orderUuidStr))
            {
                response.headers.status = "failure";
                response.headers.code = 400;
                response.body = new { error = "Не заполнен order_uuid" };
                return;
            }

            if (!Guid.TryParse(orderUuidStr, out var orderUuid))
            {
                response.headers.status = "failure";
                response.headers.code = 400;
                response.body = new { error = "Не корректный order_uuid" };
                return;
            }

            var orders = new List<IOrder>();
            Guid? parentOrderUuid = null;
            var order = PluginContext.Operations.TryGetOrderById(orderUuid);
            // The host restaurant's ISO currency code is used, with RUB when none is available.
            var currency = PluginContext.Operations.GetHostRestaurant()?.Currency?.IsoName ?? "RUB";

            if (order == null)
            {
                // When no order has the id it is taken as a split parent: its children are listed
                // and parentOrderUuid marks each of them in the reply.
                var childIds = ExternalDataHelper.GetChildOrders(orderUuid);
                if (!childIds.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { error = "Заказ не найден" };
                    return;
                }

                parentOrderUuid = orderUuid;
                foreach (var childId in childIds)
                {
                    // Children that no longer exist are skipped, so the data list can be empty
                    // even though child ids were found.
                    var childOrder = PluginContext.Operations.TryGetOrderById(childId);
                    if (childOrder != null)
                        orders.Add(childOrder);
                }
                
            }
            else
            {
                orders.Add(order);
            }

            var result = new List<object>();
            foreach (var ord in orders)
            {
                // Closed and deleted orders get no point of sale name; for others OrderConverter
                // resolves it, and BuildOrderData uses it as the fallback key for the INN lookup.
                string pos = ord.Status == OrderStatus.Closed ||
                             ord.Status == OrderStatus.Deleted
                    ? null
                    : OrderConverter.ResolvePosName(ord);

                var reserv = ord.ReserveId.HasValue
                    ? PluginContext.Operations.GetReserveById((Guid)ord.ReserveId)
                    : null;

                result.Add(BuildOrderData(ord, ord.Id.ToString(), reserv, currency, pos, _guestService, parentOrderUuid));
            }

            try
            {
                // The try covers only building the anonymous body; the data list was built above.
                response.body = new
                {
                    method = "get_order",
                    timestamp = OrderItemHelper.GenerateTimestamp(),
                    status = "success",
                    data = result,
                };
            }
            catch (Exception e)
            {
                _log.Error($"Ошибка при формировании ответа get_order для заказа {orderUuidStr}: {e}");
                throw;
            }
        }

        /// <summary>
        /// Собирает data-объект описания заказа (для ответа <c>get_order</c>) из доменного
        /// <see cref="IOrder"/> и соответствующей ему брони.
        /// </summary>
        internal static object BuildOrderData(
            IOrder order,
            string order_uuid,
            IReserve reserv,
            string currency,
            string pos,
            IGuestService guestService,
            Guid? parentOrderUuid = default)
        {
            // An explicit parent id from HandleGetOrder takes precedence over the parent recorded
            // by ExternalDataHelper. Each block below has its own try, so a failing part becomes a
            // logged default, such as zero guests or an empty array, instead of failing the whole
            // order.
            var parentOrderId = parentOrderUuid ?? ExternalDataHelper.GetParentOrderId(order);
            int guestCount;
            object[] client;
            Guid[] tablesIds;
            object[] items;
            // Guest count prefers the reservation's figure, then the count of the order's guest
            // list, then 0.
            try { guestCount = reserv?.GuestsCount ?? order.Guests?.Count ?? 0; }
            catch (Exception ex) { PluginContext.Log.Error($"get_order: guest_count failed: {ex}"); guestCount = 0; }

            try
            {
                // Without a reservation client the guest service maps the order's customer ids,
                // and a null result becomes an empty array; with one, a single entry is built from
                // the reservation client, its birth date formatted as yyyy-MM-dd.
                if (reserv?.Client == null)
                {
                    client = guestService.GetGuests(order.CustomerIds) ?? Array.Empty<object>();
                }
                else
                {
                    client = new object[]
                    {
                        new
                        {
                            name = reserv.Client.Name,
                            phone = reserv.Client.Phones,
                            birthday = reserv.Client.BirthDate?.ToString("yyyy-MM-dd"),
                            gender = reserv.Client.Gender,
                            comment = reserv.Client.Comment
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"get_order: guests failed: {ex}");
                client = Array.Empty<object>();
            }

            // Table ids are de-duplicated, and a null table list gives an empty array.
            try { tablesIds = (order.Tables ?? Array.Empty<ITable>()).Select(t => t.Id).Distinct().ToArray(); }
            catch (Exception ex) { PluginContext.Log.Error($"get_order: tablesIds failed: {ex}"); tablesIds = Array.Empty<Guid>(); }

            try
            {
                // Only product items are listed; other root item types are skipped. An item whose
                // projection throws, for example one with Amount zero making the decimal division
                // throw, is logged and left out while the rest remain.
                items = (order.Items ?? Array.Empty<IOrderRootItem>())
                    .OfType<IOrderProductItem>()
                    .Select(item =>
                    {
                        try
                        {
                            return (object)new
                            {
                                // price is the per-unit amount after discounts and discount the
                                // per-unit reduction: Price 100, Amount 2 and ResultSum 180 give
                                // price 90 and discount 10. inn is looked up by item id first,
                                // then by the point of sale name passed in or taken from the
                                // product.
                                id = item.Id,
                                number = item.Product?.Number,
                                name = item.Product?.Name,
                                type = OrderItemHelper.GetItemType(item.Product),
                                result_sum = item.ResultSum,
                                description = item.Product?.Description,
                                quantity = item.Amount,
                                price = item.ResultSum / item.Amount,
                                base_price = item.Price,
                                discount = item.Price - item.ResultSum / item.Amount,
                                guest_name = item.Guest?.Name,
                                inn = InnHelper.GetInn(item.Id)
                                      ?? InnHelper.GetInn(pos ?? OrderItemHelper.GetPosName(item.Product)),
                            };
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"get_order: item {item?.Id} failed: {ex}");
                            return null;
                        }
                    })
                    .Where(x => x != null)
                    .ToArray();
            }
            catch (Exception ex) { PluginContext.Log.Error($"get_order: items failed: {ex}"); items = Array.Empty<object>(); }

            // discount is FullSum minus ResultSum, so 1000 and 900 give 100; paid_amount is
            // ResultSum only for orders in Bill status and null otherwise.
            return new
            {
                order_uuid = order_uuid,
                parent_order_uuid = parentOrderId?.ToString(),
                order_number = order.Number,
                full_sum = order.FullSum,
                status = order.Status,
                guest_count = guestCount,
                result_sum = order.ResultSum,
                paid_amount = order.Status == OrderStatus.Bill ? (decimal?)order.ResultSum : null,
                payment_currencies = currency ?? "RUB",
                discount = order.FullSum - order.ResultSum,
                waiter_id = order.Waiter?.Id,
                waiter_name = order.Waiter?.Name,
                guests = client,
                created_at = order.OpenTime,
                closed_at = order.CloseTime,
                tablesIds = tablesIds,
                items = items,
            };
        }
        /// <summary>
        /// Sends order_changed when the payment method in a pay_order body differs from the one
        /// stored in the fiscalization context. A field counts as changed only when both values are
        /// non-empty and unequal ignoring case: Card against card matches, card against cash does
        /// not. No context or no body skips the check, and any exception is logged, so the payment
        /// that follows still runs.
        /// </summary>
        private void TrySendOrderChangedIfPaymentTypeMismatch(Guid orderId, string text)
        {
            try
            {
                var fiskalContext = _paymentService.GetFiscalizationContext(orderId);
                if (fiskalContext == null)
                {
                    return;
                }

                var bodyToken = JObject.Parse(text)["body"];
                if (bodyToken == null)
                {
                    return;
                }
                // The body may be an object or a string holding JSON, handled as in
                // FiscalizeOrderInBackgroundAsync.
                var bodyObj = bodyToken as JObject ?? JObject.Parse(bodyToken.ToString());

                var paymentMethodId = bodyObj["payment_method_id"]?.ToString();
                var paymentMethodName = bodyObj["payment_method_name"]?.ToString();

                var idMismatch = !string.IsNullOrEmpty(paymentMethodId) && !string.IsNullOrEmpty(fiskalContext.PaymentMethodId)
                    && !string.Equals(fiskalContext.PaymentMethodId, paymentMethodId, StringComparison.OrdinalIgnoreCase);
                var nameMismatch = !string.IsNullOrEmpty(paymentMethodName) && !string.IsNullOrEmpty(fiskalContext.PaymentMethodName)
                    && !string.Equals(fiskalContext.PaymentMethodName, paymentMethodName, StringComparison.OrdinalIgnoreCase);

                if (idMismatch || nameMismatch)
                {
                    _log.Info($"Тип оплаты изменился для заказа {orderId}: " +
                              $"fiscalize={fiskalContext.PaymentMethodId}/{fiskalContext.PaymentMethodName}, " +
                              $"pay={paymentMethodId}/{paymentMethodName}. Отправляем order_changed.");
                    OrderChangedNotification(orderId);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при проверке типа оплаты для order_changed: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the stored credentials and marks setup as not completed, then persists the
        /// settings; the request gets the default 200 reply with no body.
        /// </summary>
        private static void ForceReinit()
        {
            Settings.Default.setting_completed = false;
            Settings.Default.api_key = null;
            Settings.Default.hash = null;
            Settings.Default.token = null;
            Settings.Default.Save();
        }

        /// <summary>
        /// Sends a reservation notification built by the reservation service. The order's
        /// reservation takes precedence over the reserveId argument, and with neither nothing is
        /// sent; an absent orderId is looked up as Guid.Empty. Errors are logged, not thrown.
        /// </summary>
        public void SendNotification(string methodName, Guid? orderId = default, Guid? reserveId = default)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(orderId.GetValueOrDefault());

                if (order?.ReserveId == null && !reserveId.HasValue) return;

                var reserve = PluginContext.Operations.GetReserveById(order?.ReserveId ?? reserveId.Value);

                var jsonString = _reservationService.CreateResponse(order, reserve, methodName);
                _sendText(jsonString);
            }
            catch (Exception ex)
            {
                _log.Error($"Error in notification {methodName} orderId={orderId} reserveId={reserveId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Wraps CreateOrderChangedRequest and the text callback, logging a failure instead of
        /// throwing it.
        /// </summary>
        public void OrderChangedNotification(Guid orderId)
        {
            try
            {
                var message = CreateOrderChangedRequest(orderId);
                _sendText(message);
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при оповещении  order_changed с orderId: {orderId}: {ex.Message}");
            }
        }



        /// <summary>
        /// Builds a request-type order_changed message with the order id and an empty description;
        /// it carries no message_uuid.
        /// </summary>
        public string CreateOrderChangedRequest(Guid orderId)
        {
            var notification = new
            {
                method = "order_changed",
                type = "request",
                timestamp = OrderItemHelper.GenerateTimestamp(),
                body = new
                {
                    order_uuid = orderId,
                    description = ""
                }
            };

            return JsonConvert.SerializeObject(notification);
        }

        public void SendFiskalizationNotification(Guid orderId)
        {
            try
            {
                var message = CreateOrderChangedRequest(orderId);
                _sendText(message);
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при оповещении  order_changed с orderId: {orderId}: {ex.Message}");
            }
        }
        /// <summary>
        /// Формирует уведомление <c>check_fiscal</c> о результате фискализации заказа:
        /// признак фискализации, текст ошибки, реквизиты платежа и сведения о разделении заказа на чеки.
        /// </summary>
        public string CreateFiskalizationRequest(Guid orderId, FiskalizationResult result,
            FiscalNotificationPaymentInfo paymentInfo, string comment)
        {
            // Only these four payment_info fields are copied into the notification.
            var fiscalPaymentInfo = new
            {
                amount = paymentInfo.Amount,
                payment_method_name = paymentInfo.PaymentMethodName,
                payment_method_id = paymentInfo.PaymentMethodId,
                //валюта платежа по ISO 4217
                currency = paymentInfo.Currency
            };

            object splitInfo;
            // Without split data the notification still carries split_info, with is_split false
            // and no children.
            if (result.split_info == null)
            {
                splitInfo = new { is_split = false, children = Array.Empty<object>() };
            }
            else
            {
                splitInfo = new
                {
                    is_split = result.split_info.IsSplit,
                    children = result.split_info.Children.Select(co => new
                    {
                        order_uuid = co.OrderUuid,
                        amount = co.Amount,
                        fiscalized = co.Fiscalized
                    }).ToArray()
                };
            }

            // A comment from the fiscalization result takes precedence over the error text passed
            // in; fiscalized comes only from the result.
            var data = new
            {
                order_uuid = orderId.ToString(),
                fiscalized = result.fiscalized,
                comment = result.comment ?? comment,
                payment_info = fiscalPaymentInfo,
                split_info = splitInfo,
            };

            // Sent as a request-type message with its own timestamp, not as a reply to the
            // fiscalize_order request.
            var fiskalizationNotification = new
            {
                method = "check_fiscal",
                type = "request",
                timestamp = OrderItemHelper.GenerateTimestamp(),
                body = data
            };

            return JsonConvert.SerializeObject(fiskalizationNotification);
        }
    }
}
