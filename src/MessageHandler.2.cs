/*
 * Handles JSON request messages from a remote connection inside a front-office plugin. Each
 * message is deserialized into a Request, routed by its version header and method name to a
 * handler that fills in a Response (a status code in the headers and an anonymous body), and the
 * response is sent back through the injected callback. Handlers read and change orders, payments,
 * bills and reservations through PluginContext.Operations, and hand payment, reservation and guest
 * work to the injected services. Exceptions from any handler are turned into status codes in one
 * place, so handlers often throw instead of setting errors themselves. Fiscalization is
 * acknowledged at once and finished on a background task, whose outcome is pushed later as a
 * separate check_fiscal message through the text callback, as are the reservation and
 * order_changed notifications.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Exceptions;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.MineNor
{
    internal class MessageHandler : IMessageHandler
    {
        private readonly ILog _log;
        private readonly IReservationService _reservationService;
        private readonly IPaymentService _paymentService;
        private readonly IGuestService _guestService;
        /// <summary>
        /// Delivers the reply to a request; it is awaited only once, in the finally block of
        /// HandleMessageAsync, so each handled request produces at most one reply.
        /// </summary>
        private readonly Func<Response, Task> _sendResponse;
        /// <summary>
        /// Sends messages that answer no particular request: fiscalization results, reservation
        /// notifications and order_changed. It is also called from the background fiscalization
        /// task, so it can run off the message-handling flow.
        /// </summary>
        private readonly Action<string> _sendText;
        /// <summary>
        /// Used when a request carries no version header, so a message without a version is handled
        /// as version 2.0 while this value stays at its initial setting.
        /// </summary>
        private string _lastVersion = "2.0";

        public MessageHandler(
            ILog log,
            IReservationService reservationService,
            IPaymentService paymentService,
            IGuestService guestService,
            Func<Response, Task> sendResponse,
            Action<string> sendText)
        {
            // Every dependency is checked once here, so the handlers below use them without null
            // checks.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _reservationService = reservationService ?? throw new ArgumentNullException(nameof(reservationService));
            _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
            _guestService = guestService ?? throw new ArgumentNullException(nameof(guestService));
            _sendResponse = sendResponse ?? throw new ArgumentNullException(nameof(sendResponse));
            _sendText = sendText ?? throw new ArgumentNullException(nameof(sendText));
        }

        /// <summary>
        /// Runs the whole request cycle: deserialize, build a default reply, route by version, map
        /// exceptions to codes, then send. The inner try maps handler failures to a reply. The
        /// outer try catches what happens before a reply exists (bad JSON, a null request) and
        /// failures of the send itself, and only logs them.
        /// </summary>
        public async Task HandleMessageAsync(string text)
        {
            try
            {
                // The full raw text is logged, because several handlers re-parse this same text
                // and their input is not fully visible in the typed Request.
                _log.Info("Handle message: " + text);
                // Malformed JSON throws here, before any response exists, so it reaches the outer
                // catch and no reply is sent.
                var request = JsonConvert.DeserializeObject<Request>(text);
                // The reply starts as code 200 carrying the request's message_uuid, so handlers
                // only change what differs; a handler that sets nothing still produces a 200
                // reply.
                var response = CreateDefaultResponse(request);
                // Worked values: a header of "1" becomes "1.0", a missing header becomes the
                // default "2.0", and "2" stays "2" and so falls to the 406 branch below.
                var version = NormalizeVersion(request.headers.XAPIVersion);
                _log.Info("Version: " + version);

                try
                {
                    // Only the exact strings "1.0" and "2.0" are routed; any other version gets
                    // 406 with no handler run.
                    switch (version)
                    {
                        case "1.0":
                            await HandleV1Async(request, response, text);
                            break;

                        case "2.0":
                            await HandleV2Async(request, response, text);
                            break;

                        default:
                            response.headers.code = 406;
                            response.body = new { message = "Некорректно указан номер версии" };
                            break;
                    }
                }
                catch (EntityNotFoundException ex)
                {
                    // Lookup failures a handler throws deliberately, such as a reservation id that
                    // matches nothing, become 404 with the exception text as the message.
                    response.headers.code = 404;
                    response.body = new { message = ex.Message };
                }

                catch (InvalidOperationException ex)
                {
                    // Rule violations a handler throws as InvalidOperationException, such as
                    // cancelling a closed reservation, become 409.
                    response.headers.code = 409;
                    response.body = new { message = ex.Message };
                }

                catch (OperationCanceledException)
                {
                    _log.Info("Task canceled");
                    // A canceled request is not answered.
                    response = null;
                    // Returning from a catch still runs the finally block; setting response to
                    // null just before is what stops the finally from sending a reply for a
                    // canceled operation.
                    return;
                }
                catch (EntityAlreadyInUseException)
                {
                    // A locked order gets a fixed message, code 400, and also an error shown to
                    // the operator on the terminal so the person holding the order can leave it.
                    _log.Error("Заказ заблокирован");
                    response.headers.code = 400;
                    response.body = new { message = "Заказ заблокирован" };
                    PluginContext.Operations.AddErrorMessage("Yandex Eda - заказ заблокирован. Необходимо выйти из заказа.", "YandexEda");
                }
                catch (Exception ex)
                {
                    // Any other failure, including a malformed order_uuid that Guid.Parse rejects,
                    // is logged with its stack trace and answered with 500 and the exception
                    // message.
                    _log.Error(ex.ToString());
                    response.headers.code = 500;
                    response.body = new { message = ex.Message };
                }
                finally
                {
                    // Sends the reply for every path of the inner try, success or mapped error,
                    // except the canceled path that nulled it; an exception thrown while sending
                    // goes to the outer catch.
                    if (response != null)
                    {
                        await _sendResponse(response);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the inner try end here and are only logged, so the remote side
                // gets no reply for them.
                _log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Copies message_uuid from the request so the remote side can pair this reply with its
        /// request; a null request throws here and ends in the outer catch.
        /// </summary>
        private static Response CreateDefaultResponse(Request request)
        {
            return new Response
            {
                message_uuid = request.message_uuid,
                type = "response",
                headers = new Headers { code = 200 }
            };
        }

        /// <summary>
        /// Returns the header as given except for two cases: a null header takes the stored default
        /// and the bare "1" is widened to "1.0".
        /// </summary>
        private string NormalizeVersion(string version)
        {
            var normalized = version ?? _lastVersion;
            return normalized == "1" ? "1.0" : normalized;
        }

        /// <summary>
        /// Handles version 1.0 with three methods only; any other method name leaves the default
        /// 200 reply with no body. The called handlers are synchronous, so this task completes
        /// without waiting.
        /// </summary>
        private async Task HandleV1Async(Request request, Response response, string text)
        {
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
        /// Routes version 2.0 method names; an unknown name leaves the default 200 reply with no
        /// body. force_reinit clears stored connection settings and also replies with that default.
        /// </summary>
        private async Task HandleV2Async(Request request, Response response, string text)
        {
            var method = request.headers.method;
            _log.Info(method);

            switch (method)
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
        /// Returns the open orders of a table in the version 1.0 format, with a special case for
        /// the configured fast-food table, which is answered from the in-memory fast-food order
        /// instead of from open orders.
        /// </summary>
        private void HandleV1GetTable(Request request, Response response)
        {
            // A missing table_id becomes an empty string; it is only rejected after the fast-food
            // check below.
            var table_number = request.headers.args.ContainsKey("table_id") ? request.headers.args["table_id"] : "";
            // The fast-food check runs before any table validation, so the configured fast-food
            // number is answered even though it may match no table in the sections.
            if (Settings.Default.ff_table == table_number)
            {
                _log.Info("FastFood");

                if (FastFood.CurrentOrder == null)
                {
                    response.body = new { orders = new List<Order>() };
                }
                else
                {
                    response.body = new { orders = new List<Order> { OrderConverter.ConvertToYandexOrder(FastFood.CurrentOrder) } };
                }
                return;
            }

            // Table numbers are compared as strings, so a table_id of "5" matches table number 5
            // while "05" matches nothing.
            var availableTables = PluginContext.Operations.GetRestaurantSections()
                .SelectMany(x => x.Tables)
                .Select(x => x.Number.ToString() ?? "")
                .ToList();

            if (string.IsNullOrEmpty(table_number))
            {
                throw new Exception("Не указан стол");
            }

            // An unknown table gets 404 without a body or message.
            if (!availableTables.Contains(table_number))
            {
                response.headers.code = 404;
                return;
            }

            // Keeps orders that are New or Bill and list the requested table among their tables;
            // an order on several tables is returned for each of them.
            var orders = PluginContext.Operations.GetOrders(false).Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                .Where(a => a.Tables.FirstOrDefault(b => b.Number.ToString() == table_number) != null).ToList();
            var yandexOrders = new List<Order>();

            // Orders whose ResultSum is zero or less are left out of the reply.
            foreach (var order in orders.Where(a => a.ResultSum > 0))
            {
                var yandexOrder = OrderConverter.ConvertToYandexOrder(order);
                // When any converted item has no inn, the order is converted again with a
                // point-of-sale name so the converter can fill the inn from it.
                if (yandexOrder.items.Any(a => string.IsNullOrEmpty(a.inn)))
                {
                    string pointOfSale = null;
                    try
                    {
                        // The point of sale comes first from the split check; if that throws, the
                        // first payment's point of sale is used, and the exception is logged only
                        // when neither gives a name.
                        pointOfSale = PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name;
                    }
                    catch (Exception ex)
                    {
                        pointOfSale = order.Payments.FirstOrDefault()?.PointOfSale?.Name;
                        if (pointOfSale == null)
                            _log.Error(ex.ToString());
                    }

                    _log.Info("No inn for each currentOrder");
                    yandexOrder = OrderConverter.ConvertToYandexOrder(order, null, pointOfSale);
                }
                yandexOrders.Add(yandexOrder);
            }

            response.body = new { orders = yandexOrders };
        }

        /// <summary>
        /// Handles a version 1.0 payment result. Whatever the outcome, the reply is 200; an order
        /// that is missing, closed or already paid gets an empty body. On success it pays either
        /// the fast-food order, a set of child orders split between cash registers, or the order
        /// itself with a single payment of the plugin's payment type.
        /// </summary>
        private void HandleV1PayOrder(Request request, Response response)
        {
            // A missing order_uuid yields Guid.Empty, which then finds no order and ends in the
            // empty 200 reply.
            var orderId = GetOrderIdFromRequest(request);

            // Проверяем, не делим ли мы этот заказ на части (fast pay с несколькими М-Сервер)
            if (order_id_mapping.ContainsKey(orderId))
            {
                // Получаем уникальный идентификатор исходного заказа, если он найден
                orderId = order_id_mapping[orderId];
            }

            // TryGetOrderById is used so that a missing order yields null and the empty reply
            // instead of an exception.
            var originalOrder = PluginContext.Operations.TryGetOrderById(orderId);

            // Отвечаем 200 OK только когда наш заказ уже оплачен
            // Иначе Яндекс повторяет запросы на оплату в логе будет повторение “response to ... already sent”
            response.body = new { };

            if (originalOrder == null)
            {
                return;
            }

            if (originalOrder.Status == OrderStatus.Closed)
            {
                return;
            }

            // Any processed payment counts as already paid, so an order with a partial payment is
            // not touched here.
            if (originalOrder.ProcessedPaymentsSum > 0)
            {
                return;
            }

            // A missing body or success false changes nothing: the empty 200 reply goes back and
            // the order keeps its payments.
            if (request.body?.success ?? false)
            {
                // Fastfood, нету смысла разбивать этот заказ, сразу производим оплату
                if (FastFood.CurrentOrder?.Id == originalOrder.Id)
                {
                    _log.Info("Pay fastfood");
                    FastFood.Paid = true;
                    response.body = new { order = OrderConverter.ConvertToYandexOrder(originalOrder) };
                    return;
                }

                var splitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(originalOrder);
                // ReferenceLoopHandling.Ignore lets the split result be logged even though API
                // objects can refer back to each other.
                _log.Info(JsonConvert.SerializeObject(splitResult, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

                // Обработка сложного случая, при котором требуется разбить передаваемый к оплате заказ на несколько дочерних 
                // между разными официантами или точками продаж.
                if (splitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.SplitOrderRequired ||
                    splitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.NeedSplitByCashRegistrator)
                {
                    // В этом случае требуется произвести разделение и последующую оплату группы дочерних заказов
                    var yandexOrder = OrderConverter.ConvertToYandexOrder(originalOrder);
                    // Splits the order into child orders, each of which is then paid on its own.
                    var childOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(originalOrder, CredentialsHelper.GetCredentials());

                    // The item list is emptied so the reply holds only the items of the child
                    // orders appended in the loop, not those of the original order.
                    yandexOrder.items.Clear();

                    // Формируем группу дочерних заказов и автоматически оплачиваем каждый из них
                    foreach (var order in childOrders)
                    {
                        _log.Info("AddExternalPaymentItem " + order.ResultSum);
                        // Для каждого дочернего заказа добавляется новый external-платеж
                        if (!order.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                        {
                            PluginContext.Operations.AddPaymentItem(order.ResultSum, YandexSocket.AdditionalData, MineNor.PaymentType, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(), additionalCurrency: null);
                        }

                        // The fiscal receipt before payment is printed only when the order is not
                        // fiscalized yet and the helper says it is needed; a print error is logged
                        // as a warning and the payment still goes ahead.
                        if (!order.IsFiscalizedBeforePayment && OrderItemHelper.NeedFiscalCheckBeforePayment(order))
                        {
                            try
                            {
                                _log.Info("PrintFiskalCheck " + order.Id);
                                PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), fiscalizeOnline: false, credentials: CredentialsHelper.GetCredentials());
                            }
                            catch (PaymentActionFailedException ex)
                            {
                                _log.Warn("При печати фискального чека возникала ошибка:" + ex.Details);
                            }
                            catch (Exception ex)
                            {
                                _log.Warn("При печати фискального чека возникала ошибка:" + ex.Message);
                            }
                        }

                        _log.Info("PayOrder " + order.Id);
                        // Each front API call takes an order freshly read by id, so it works on
                        // the order after the previous call changed it.
                        PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), needPrintCheque: true, CredentialsHelper.GetCredentials());
                        // Every child is converted with the point-of-sale name of the split
                        // result, not a name per child.
                        var yandexOrders = OrderConverter.ConvertToYandexOrder(order, pointOfSaleName: splitResult.PointOfSale.Name);
                        yandexOrder.items.AddRange(yandexOrders.items);
                    }

                    response.body = new { order = yandexOrder };
                    return;
                }

                // Подгружаем список PaymentItem для заказа - это метод вернет все платежи и их состояние,
                // позволит удалить только созданные YandexSocket, ожидающие оплаты, но не экранные и иные (в BillServer)
                foreach (var payment in originalOrder.Payments.Where(a => a.Status == PaymentStatus.Proceed && !a.IsProcessedExternally))
                {
                    try
                    {
                        _log.Info("Delete: " + payment.Type.Name);
                        PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(originalOrder.Id), CredentialsHelper.GetCredentials());
                        // Skips the external-deletion attempt once the regular deletion succeeds.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex.ToString());
                    }

                    try
                    {
                        _log.Info("Delete external: " + payment.Type.Name);
                        PluginContext.Operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetOrderById(originalOrder.Id), CredentialsHelper.GetCredentials());
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex.ToString());
                    }
                }

                // The order is read again after the deletions, so the payment check below works on
                // the order as it now stands.
                originalOrder = PluginContext.Operations.GetOrderById(originalOrder.Id);

                // Добавляем платеж в заказ - все внешние платежи
                if (!originalOrder.Payments.Any(x => x.Type.Id == MineNor.PaymentType.Id))
                {
                    PluginContext.Operations.AddPaymentItem(originalOrder.ResultSum, YandexSocket.AdditionalData, MineNor.PaymentType, originalOrder, CredentialsHelper.GetCredentials(), additionalCurrency: null);
                }

                // Same receipt rule as for child orders, but a print error is logged at info level
                // and the payment still goes ahead.
                if (!originalOrder.IsFiscalizedBeforePayment && OrderItemHelper.NeedFiscalCheckBeforePayment(originalOrder))
                {
                    try
                    {
                        _log.Info("PrintFiskalCheck " + originalOrder.Id);
                        PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(originalOrder.Id), false, CredentialsHelper.GetCredentials());
                    }
                    catch (Exception ex)
                    {
                        _log.Info("При печати фискального чека возникала ошибка:" + ex.Message);
                    }
                }

                _log.Info("PayOrder");
                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(originalOrder.Id), true, CredentialsHelper.GetCredentials());

                response.body = new { order = OrderConverter.ConvertToYandexOrder(originalOrder) };
            }
        }

        /// <summary>
        /// Reads order_uuid from the header arguments; a missing key gives Guid.Empty, while a
        /// present but malformed value makes Guid.Parse throw, which the caller answers with 500.
        /// </summary>
        private static Guid GetOrderIdFromRequest(Request request)
        {
            var guid = request.headers.args.ContainsKey("order_uuid")
                ? request.headers.args["order_uuid"]
                : Guid.Empty.ToString();

            return Guid.Parse(guid);
        }

        /// <summary>
        /// Puts an order into the bill state for version 1.0 and returns it. An order already in
        /// Bill is only returned, so repeating the request does not bill again.
        /// </summary>
        private void HandleV1FreezeOrder(Request request, Response response)
        {
            var orderId = GetOrderIdFromRequest(request);
            var originalOrder = PluginContext.Operations.TryGetOrderById(orderId);

            // A missing order is answered with failure and 404 here instead of by throwing.
            if (originalOrder == null)
            {
                response.headers.status = "failure";
                response.headers.code = 404;
                response.body = new { message = "Заказ не найден" };
                return;
            }

            if (originalOrder.Status != OrderStatus.Bill)
            {
                try
                {

                    // Cooking items with no PrintTime have not reached the kitchen yet; they are
                    // printed before billing so nothing is billed that the kitchen never got.
                    var cookingItems = originalOrder.Items.OfType<IOrderCookingItem>().Where(a => !a.PrintTime.HasValue).ToList();
                    if (cookingItems.Count > 0)
                    {
                        PluginContext.Operations.PrintOrderItems(originalOrder, cookingItems, CredentialsHelper.GetCredentials());
                    }

                    // The bill is printed with BILL_TEXT_LINES_NUMBER as its line count.
                    PluginContext.Operations.BillOrder(originalOrder, BILL_TEXT_LINES_NUMBER, CredentialsHelper.GetCredentials());
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                    // The error is logged and rethrown, so HandleMessageAsync still picks the
                    // status code for it.
                    throw;
                }
            }

            // The body is the converted order itself, not wrapped in an object, and it is read
            // again so it shows the order after billing.
            response.body = OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(originalOrder.Id));
        }

        /// <summary>
        /// Returns the open orders of a table in the version 2.0 format; unlike version 1.0 there
        /// is no fast-food case, no zero-sum filter and no inn fallback.
        /// </summary>
        private void HandleV2GetTable(Request request, Response response)
        {
            var table_id = string.Empty;
            // TryGetValue leaves table_id null when the key is missing, and that null is rejected
            // just below.
            request.headers.args.TryGetValue("table_id", out table_id);

            if (string.IsNullOrEmpty(table_id))
            {
                // A missing table throws a plain Exception, which HandleMessageAsync answers with
                // 500.
                throw new Exception("Не указан стол");
            }

            var availableTables = PluginContext.Operations.GetRestaurantSections().SelectMany(x => x.Tables);

            if (!availableTables.Any(x => x.Number.ToString() == table_id))
            {
                response.headers.code = 404;
                return;
            }

            // Delivery orders are excluded; only New or Bill orders on the requested table are
            // returned.
            var orders = PluginContext.Operations.GetOrders(false)
                .Where(a => !(a is IDeliveryOrder) &&
                    (a.Status == OrderStatus.New || a.Status == OrderStatus.Bill) &&
                    a.Tables.Any(b => b.Number.ToString() == table_id)).ToList();

            response.body = new { orders = orders.ConvertAll(a => OrderConverter.ConvertToYandexOrder(a)) };
        }

        /// <summary>
        /// Version 2.0 freeze: the same steps as HandleV1FreezeOrder, but errors from printing or
        /// billing go straight to HandleMessageAsync without being logged here first.
        /// </summary>
        private void HandleFreezeOrder(Request request, Response response)
        {
            var orderId = GetOrderIdFromRequest(request);
            var originalOrder = PluginContext.Operations.TryGetOrderById(orderId);

            if (originalOrder == null)
            {
                response.headers.status = "failure";
                response.headers.code = 404;
                response.body = new { message = "Заказ не найден" };
                return;
            }

            if (originalOrder.Status != OrderStatus.Bill)
            {
                var cookingItems = originalOrder.Items.OfType<IOrderCookingItem>().Where(a => !a.PrintTime.HasValue).ToList();
                if (cookingItems.Count > 0)
                {
                    PluginContext.Operations.PrintOrderItems(originalOrder, cookingItems, CredentialsHelper.GetCredentials());
                }

                PluginContext.Operations.BillOrder(originalOrder, BILL_TEXT_LINES_NUMBER, CredentialsHelper.GetCredentials());
            }

            response.body = OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(originalOrder.Id));
        }

        /// <summary>
        /// Handles a version 2.0 payment result for a single order or, when the id names no order,
        /// for its child orders. The payment service does the paying on success; otherwise the
        /// fiscalization is cancelled. In both cases the fiscalization context saved for the orders
        /// is removed afterwards.
        /// </summary>
        private void HandleV2PayOrder(Request request, Response response, string text)
        {
            var initialOrderId = GetOrderIdFromRequest(request);
            var originalOrder = PluginContext.Operations.TryGetOrderById(initialOrderId);

            response.body = new { }; // Возвращяем пустое тело при любом исходе оплаты

            if (originalOrder == null)
            {
                // An id that is not an order may be the parent of orders split earlier; those
                // child ids are looked up through ExternalDataHelper.
                var childOrders = ExternalDataHelper.GetChildOrders(initialOrderId);
                if (!childOrders.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { message = "Заказ не найден" };
                    return;
                }

                if (request.body?.success ?? false)
                {
                    _paymentService.HandlePaySplittedOrder(childOrders, initialOrderId, request, response);
                }
                else
                {
                    // The cancel path sets its own status, code and body, replacing the empty body
                    // set above.
                    HandleCancelFiscalization(request, response);
                }

                // The context of every child is removed whatever the outcome, including when the
                // cancel path reported a failure.
                foreach (var id in childOrders)
                {
                    _paymentService.RemoveFiscalizationContext(id);
                }

                return;
            }

            // Closed or already paid orders return before the context removal at the end, so their
            // fiscalization context is kept.
            if (originalOrder.Status == OrderStatus.Closed)
            {
                return;
            }

            if (originalOrder.ProcessedPaymentsSum > 0)
            {
                return;
            }

            if (request.body?.success ?? false)
            {
                // Runs before paying, so an order_changed message goes out when the payment method
                // differs from the one recorded at fiscalization.
                TrySendOrderChangedIfPaymentTypeMismatch(initialOrderId, text);
                _paymentService.HandlePayOrder(originalOrder, request, response);
            }
            else
            {
                HandleCancelFiscalization(request, response);
            }

            _paymentService.RemoveFiscalizationContext(initialOrderId);
        }

        /// <summary>
        /// Starts fiscalization of an order or of its child orders. Checks that can fail fast are
        /// answered at once with failure and 400 or 404; otherwise the reply is "received" and the
        /// real work runs in the background, its result arriving later as a separate check_fiscal
        /// message.
        /// </summary>
        private void HandleV2FiscalizeOrder(Request request, Response response, string text)
        {
            // Fails the request at once while any cafe session is closed, before any order lookup.
            if (!PluginContext.Operations.IsAllCafeSessionsOpen())
            {
                response.headers.status = "failure";
                response.headers.code = 400;
                response.body = new { message = "CashRegisterSessionIsClosed" };
                return;
            }

            var orderId = GetOrderIdFromRequest(request);
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            var childOrders = new List<Guid>();

            if (order != null)
            {
                if (order.Status == OrderStatus.Closed)
                {
                    response.headers.status = "failure";
                    response.headers.code = 400;
                    response.body = new { message = "Заказ уже закрыт" };
                    return;
                }

                // An order currently being edited, as marked by MineNor.editingOrderId, is refused
                // with 400 instead of being fiscalized.
                if (order.Id == MineNor.editingOrderId)
                {
                    response.headers.status = "failure";
                    response.headers.code = 400;
                    response.body = new { message = "Заказ заблокирован другой операцией" };
                    return;
                }
            }
            else
            {
                // Only when the id is not an order itself are child orders looked up; the list is
                // then passed on to the background task.
                childOrders = ExternalDataHelper.GetChildOrders(orderId);
                if (!childOrders.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { message = "Заказ не найден" };
                    return;
                }
            }

            response.headers.status = "received";
            response.headers.code = 200;
            response.body = new { status = "received" };

            // The task is not awaited: the reply is sent as soon as this method returns, and the
            // background work reads the raw text, the request and the child list captured here.
            Task
                .Run(() => FiscalizeOrderInBackgroundAsync(request, orderId, text, childOrders))
                .LogExceptions();
        }

        /// <summary>
        /// Fiscalizes in the background and always tries to report the outcome. Every way out of
        /// the try, an early return, success or any caught exception, reaches the finally block,
        /// which sends a check_fiscal message whenever payment info was read or an error comment
        /// was set.
        /// </summary>
        private async Task FiscalizeOrderInBackgroundAsync(Request request, Guid orderId, string text, List<Guid> childOrders)
        {
            string backgroundComment = null;
            FiscalNotificationPaymentInfo paymentInfoForNotification = null;
            FiskalizationResult fiscalizedResult = new FiskalizationResult();

            try
            {
                // The raw text is parsed again instead of using the typed request body, so that
                // payment_info is read as sent.
                var bodyToken = JObject.Parse(text)["body"];
                if (bodyToken == null)
                {
                    _log.Warn($"Фискализация заказа {orderId}: body не заполнено");
                    backgroundComment = "body не заполнено";
                    // This return happens inside the try, so the finally block still sends a
                    // notification that carries this comment.
                    return;
                }

                // The body may arrive as a JSON string instead of an object; in that case its text
                // is parsed into an object.
                var bodyObject = bodyToken as JObject ?? JObject.Parse(bodyToken.ToString());
                var paymentInfoToken = bodyObject["payment_info"];
                if (paymentInfoToken == null)
                {
                    _log.Warn($"Фискализация заказа {orderId}: payment_info не заполнено");
                    backgroundComment = "payment_info не заполнено";
                    return;
                }

                paymentInfoForNotification = paymentInfoToken.ToObject<FiscalNotificationPaymentInfo>();
                // For a split order this lookup gives null, and the payment service works from the
                // child list instead.
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                // fiscalizedResult is passed by ref so the service can fill in the fiscalized
                // flag, comment and split info even when it throws partway.
                _paymentService.FiscalizeOrder(request, order, paymentInfoForNotification, childOrders, ref fiscalizedResult);
            }
            catch (PaymentActionFailedException ex)
            {
                _log.Error($"Ошибка при фоновой фискализации заказа {orderId}: [{ex.GetType().Name}] {ex.Details} {ex.Message}");
                backgroundComment = ex.Message;
            }
            catch (ConstraintViolationException ex)
            {
                _log.Error($"Ошибка ограничений при фоновой фискализации заказа {orderId}: {ex.Message}");
                // A closed-session constraint error is reported with the same code word,
                // CashRegisterSessionIsClosed, as the up-front check; any other constraint error
                // passes its own message on.
                backgroundComment = ex.Message.Contains("Cafe session is closed")
                    ? "CashRegisterSessionIsClosed"
                    : ex.Message;
            }
            catch (PaymentNotFoundException ex)
            {
                _log.Error($"Платёж не найден при фоновой фискализации заказа {orderId}: {ex.Message}");
                backgroundComment = ex.Message;
            }
            catch (EntityAlreadyInUseException ex)
            {
                // A locked order is reported in the notification without being logged.
                backgroundComment = ex.Message;
            }
            catch (Exception ex)
            {
                _log.Error($"Неизвестная ошибка при фоновой фискализации заказа {orderId}: [{ex.GetType().Name}] {ex.Message} {ex.StackTrace}");
                backgroundComment = "Произошла неизвестная ошибка";
            }
            finally
            {
                // When neither payment info nor a comment exists there is nothing to report and no
                // message is sent.
                if (paymentInfoForNotification != null || backgroundComment != null)
                {
                    try
                    {
                        // When payment_info was never read, an empty info object stands in so the
                        // message still has its payment_info section.
                        var notificationText = CreateFiskalizationRequest(
                            orderId,
                            fiscalizedResult,
                            paymentInfoForNotification ?? new FiscalNotificationPaymentInfo(),
                            backgroundComment);

                        _sendText(notificationText);
                    }
                    catch (Exception ex)
                    {
                        // A failure to build or send the notification is only logged; the remote
                        // side then receives no check_fiscal message for this order.
                        _log.Error($"Ошибка при отправке уведомления о фискализации заказа {orderId}: [{ex.GetType().Name}] {ex.Message} {ex.StackTrace}");
                    }
                }
            }
        }


        /// <summary>
        /// Undoes fiscalization for an order or its child orders: removes the plugin's pending
        /// payments, cancels the bill and drops the saved context. Failures in one order do not
        /// stop the others; the reply reports success only when no order set a failure.
        /// </summary>
        private void HandleCancelFiscalization(Request request, Response response)
        {
            var orderId = GetOrderIdFromRequest(request);
            var ordersList = new List<IOrder>();
            var order = PluginContext.Operations.TryGetOrderById(orderId);

            if (order == null)
            {
                var childOrders = ExternalDataHelper.GetChildOrders(orderId);
                if (!childOrders.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { message = "Заказ не найден" };
                    return;
                }

                // Child ids that no longer resolve to an order are dropped; if none resolves, the
                // list is empty and the reply is success with an empty order list.
                ordersList.AddRange(childOrders.Select(x => PluginContext.Operations.TryGetOrderById(x)).Where(x => x != null));
            }
            else
            {
                ordersList.Add(order);
            }

            foreach (var item in ordersList)
            {
                // A closed order marks the reply as failure with 400, but the loop goes on with
                // the remaining orders.
                if (item != null && item.Status == OrderStatus.Closed)
                {
                    response.headers.status = "failure";
                    response.headers.code = 400;
                    response.body = new { message = "Заказ уже закрыт" };
                }
                else
                {
                    // Only payments of the plugin's own type that are still in progress are
                    // removed; the list is copied first because deleting changes the order's
                    // payments.
                    var paymentItems = item.Payments
                        .Where(p => p.Type.Id == MineNor.PaymentType.Id && p.Status == PaymentStatus.Proceed)
                        .ToList();

                    foreach (var payment in paymentItems)
                    {
                        try
                        {
                            // Удаляем платеж с локального заказа
                            if (payment.IsProcessedExternally)
                            {
                                PluginContext.Operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetOrderById(item.Id), CredentialsHelper.GetCredentials());
                            }
                            else
                            {
                                PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(item.Id), CredentialsHelper.GetCredentials());
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed deletion is only logged, so the bill cancel below is still
                            // tried.
                            _log.Error($"Ошибка при удалении платежа {payment.Id}: {ex.Message}");
                        }

                    }
                    // refresh
                    order = PluginContext.Operations.GetOrderById(item.Id);
                    // The order was read again just above, so the status check sees the order
                    // after the deletions; the order variable is reused for each item.
                    if (order.Status == OrderStatus.Bill)
                    {
                        try
                        {
                            // Cancelling the bill takes the order out of the Bill state.
                            PluginContext.Operations.CancelBill(order, CredentialsHelper.GetCredentials());
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"Ошибка при отмене счёта для заказа {order.Id}: {ex.Message}");
                            response.headers.status = "failure";
                            response.headers.code = 500;
                            response.body = new { message = ex.Message };
                            // After a failed bill cancel the context removal below is skipped, so
                            // that order keeps its fiscalization context.
                            continue;
                        }
                    }
                    // Удаляем информацию о чеке, привязанную к этому платежу
                    _paymentService.RemoveFiscalizationContext(item.Id);
                }
            }

            // If any order failed, the status, code and body of the last failure are what the
            // reply carries.
            if (response.headers.status == "failure")
                return;
            response.headers.status = "success";
            response.headers.code = 200;
            // Select is deferred, so each order is read and converted when the body is serialized,
            // after all cancels have been made.
            response.body = new { order = ordersList.Select(o => OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(o.Id))) };
        }

        /// <summary>
        /// Reads the top-level "filters" object of the raw message and returns the reservation
        /// service's filtered orders; without filters an empty Filter is used.
        /// </summary>
        private void HandleGetTablesStatus(Response response, string text)
        {
            var data = JObject.Parse(text)["filters"]?.ToString();
            JObject jObject = null;
            if (!string.IsNullOrEmpty(data))
            {
                jObject = JObject.Parse(data);
            }

            var filter = jObject?.ToObject<Filter>() ?? new Filter();

            response.body = _reservationService.FilteredOrders(filter);
        }

        /// <summary>
        /// Cancels a reservation named in the top-level "data" block. A message without data gets
        /// the default 200 reply with no body; a missing reservation becomes 404 and a closed
        /// reservation or a started banquet becomes 409, through the exception mapping in
        /// HandleMessageAsync.
        /// </summary>
        private void HandleRemoveReservation(Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            var cancelReservation = JObject
                .Parse(data)
                .ToObject<CancelReservationRequest>();

            // The id is tried as an internal reservation id first and then as an external one, so
            // either kind is accepted in ReserveId.
            var reserve = PluginContext.Operations.GetReserveById(cancelReservation.ReserveId)
                ?? PluginContext.Operations.TryGetReserveByExternalId(cancelReservation.ReserveId);

            if (reserve == null)
            {
                throw new EntityNotFoundException(cancelReservation.ReserveId, "Не найдено бронирование");
            }

            if (reserve.Status == ReserveStatus.Closed)
            {
                throw new InvalidOperationException("Бронирование уже закрыто");
            }

            if (reserve.IsBanquet && reserve.Status == ReserveStatus.Started)
            {
                throw new InvalidOperationException("Банкет уже начался");
            }

            // The cancel reason code from the request is passed to the front API and echoed back
            // as the comment.
            PluginContext.Operations.CancelReserve(reserve, cancelReservation.CancelReasonCode, CredentialsHelper.GetCredentials());

            response.body = new
            {
                id = cancelReservation.ReserveId,
                comment = cancelReservation.CancelReasonCode,
                message = "Бронь успешно отменена"
            };
        }

        /// <summary>
        /// Updates a reservation from the "data" block. The service may give the reservation a new
        /// id; in that case a notification about the new reservation is sent and the old id is
        /// passed to the response builder, otherwise that value is null.
        /// </summary>
        private void HandleUpdateReservation(Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();
            if (string.IsNullOrEmpty(data))
            {
                // Unlike removal, a missing data block is an error here and is answered with 500.
                throw new Exception("блок data не найден");
            }

            var editReservation = JObject
                .Parse(data)
                .ToObject<EditReservation>();
            var reserve = PluginContext.Operations.GetReserveById(editReservation.Id);
            // The id is kept before updating; a reservation that does not exist fails on this line
            // and is answered with 500.
            Guid? exId = reserve.Id;

            _reservationService.UpdateReservation(reserve, editReservation, out var newId);

            //Если габаритный заказ отвалился, то сообщяем о новом бронировании при попыте создания с кухни, иначе при оплате будет сбой. ПД Яндекса должны нормально обработать oreder_changed вместо bd_status при создании
            if (exId != newId)
            {
                var newReserv = PluginContext.Operations.GetReserveById(newId);
                SendNotification("update_reservation", newReserv?.Order?.Id, newId);
            }
            else
                exId = null;

            // The reservation is read again under its current id so the reply shows its state
            // after the update.
            var updatedReserve = PluginContext.Operations.GetReserveById(newId);
            response.body = _reservationService.GetUpdateReservationResponse(updatedReserve, exId);
        }

        /// <summary>
        /// Creates a reservation from the "data" block; a request that carries orders is turned
        /// into a banquet, anything else into a plain reservation.
        /// </summary>
        private void HandleCreateReservation(Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();
            if (string.IsNullOrEmpty(data))
            {
                throw new Exception("блок data не найден");
            }
            var reservation = JObject
                .Parse(data)
                .ToObject<Reservation>();

            if (reservation.Orders.Any())
            {
                // The type is forced to Banquet before the service call, whatever type the request
                // stated.
                reservation.Type = ReservationType.Banquet;
                response.body = _reservationService.CreateBanquet(reservation, out var reserve);
                return;
            }

            response.body = _reservationService.CreateReserve(reservation, out var newReserve);
        }

        /// <summary>
        /// Returns every restaurant section with its tables and, where a schema exists, the
        /// section's size and table positions.
        /// </summary>
        private void HandleGetHallPlan(Response response)
        {
            var restaurantSections = PluginContext.Operations.GetRestaurantSections();
            response.body = new { sections = restaurantSections.Select(restaurantSection =>
            {
                var sectionSchema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(restaurantSection);

                var section = new
                {
                    id = restaurantSection.Id.ToString(),
                    name = restaurantSection.Name,
                    terminal_id = restaurantSection.TerminalsGroup.Id
                };
                // Every table in the reply carries the same pos_id, taken from the plugin
                // settings.
                var tables = restaurantSection.Tables.Select(table => new
                {
                    id = table.Id,
                    name = table.Name,
                    order = table.Number,
                    capacity = table.SeatingCapacity,
                    pos_id = Settings.Default.pos_id
                }).ToArray();
                // A section without a schema gets a null plan; a schema without table elements
                // gets an empty position list.
                var plan = sectionSchema != null
                    ? new
                    {
                        width = sectionSchema.Width,
                        height = sectionSchema.Height,
                        tables_positions = sectionSchema.TableElements?.Select(tableElement => new
                        {
                            id = tableElement?.Table?.Id,
                            x = tableElement.X,
                            y = tableElement.Y,
                            z = tableElement.Z,
                            rotation_angle = tableElement.Angle,
                            width = tableElement.Width,
                            height = tableElement.Height,
                        })?.ToArray() ?? Array.Empty<object>()
                    }
                    : null;
                return new
                {
                    Section = section,
                    Tables = tables,
                    Plan = plan
                };
            }).ToArray() };
        }

        /// <summary>
        /// Returns one order, or all child orders of a split order, with guests, tables and items.
        /// Unlike most handlers, the order id is read from the top-level "data" block of the raw
        /// text and not from the header arguments.
        /// </summary>
        private void HandleGetOrder(Request request, Response response, string text)
        {
            var data = JObject.Parse(text)["data"]?.ToString();
            JObject jObject = null;
            if (!string.IsNullOrEmpty(data))
            {
                jObject = JObject.Parse(data);
            }

            var orderUuid = jObject?["order_uuid"]?.ToString();
            // A missing order_uuid and one that is not a GUID are both answered with 400, each
            // with its own message.
            if (string.IsNullOrEmpty(orderUuid))
            {
                response.headers.status = "failure";
                response.headers.code = 400;
                response.body = new { message = "Не заполнен order_uuid" };
                return;
            }
            if (!Guid.TryParse(orderUuid, out var orderId))
            {
                response.headers.status = "failure";
                response.headers.code = 400;
                response.body = new { message = "Не корректный order_uuid" };
                return;
            }

            var ordersList = new List<IOrder>();
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            // The currency comes from the host restaurant and falls back to RUB when it cannot be
            // read.
            var currencyProd = PluginContext.Operations.GetHostRestaurant()?.Currency?.IsoName ?? "RUB";

            if (order == null)
            {
                var childOrders = ExternalDataHelper.GetChildOrders(orderId);
                if (!childOrders.Any())
                {
                    response.headers.status = "failure";
                    response.headers.code = 404;
                    response.body = new { message = "Заказ не найден" };
                    return;
                }

                foreach (var childOrderId in childOrders)
                {
                    var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);
                    if (childOrder != null)
                    {
                        ordersList.Add(childOrder);
                    }
                }
            }
            else
            {
                ordersList.Add(order);
            }

            var ordersData = new List<object>();
            foreach (var itemOrder in ordersList)
            {
                // The split check is skipped for closed or deleted orders, so their items get
                // their inn without a point-of-sale name.
                string pointOfSale = itemOrder.Status == OrderStatus.Closed || itemOrder.Status == OrderStatus.Deleted
                    ? null
                    : PluginContext.Operations.NeedToSplitOrderBeforePayment(itemOrder)?.PointOfSale?.Name;

                // The reservation is loaded only when the order is linked to one; its client and
                // guest count then take priority in BuildOrderData.
                var reserv = itemOrder.ReserveId.HasValue ? PluginContext.Operations.GetReserveById(itemOrder.ReserveId.Value) : null;

                ordersData.Add(BuildOrderData(itemOrder, itemOrder.Id.ToString(), reserv, currencyProd, pointOfSale, _guestService));
            }

            try
            {
                response.body = new
                {
                    type = "get_order",
                    timestamp = OrderItemHelper.GenerateTimestamp(),
                    status = "success",
                    data = ordersData,
                };
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при формировании ответа get_order для заказа {orderUuid}: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Builds the reply data for one order. Each part (guest count, guests, tables, items) has
        /// its own try, so a failure in one part is logged and replaced by an empty value instead
        /// of failing the whole reply.
        /// </summary>
        private static object BuildOrderData(IOrder order, string order_uuid, IReserve reserv, string currency, string pos, IGuestService guestService)
        {
            int guest_count;
            try
            {
                // The guest count of the reservation wins; without a reservation the order's guest
                // list is counted, and with neither the count is 0.
                guest_count = reserv?.GuestsCount ?? order.Guests?.Count ?? 0;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"get_order: guest_count failed: {ex}");
                guest_count = 0;
            }

            object[] guests;
            try
            {
                // A reservation with a client yields that single client as the only guest;
                // otherwise guests come from the guest service using the order's customer ids.
                if (reserv?.Client == null)
                {
                    guests = guestService.GetGuests(order.CustomerIds) ?? Array.Empty<object>();
                }
                else
                {
                    guests = new[]
                    {
                        new
                        {
                            name = reserv.Client.Name,
                            phones = reserv.Client.Phones,
                            birthdate = reserv.Client.BirthDate?.ToString("yyyy-MM-dd"),
                            gender = reserv.Client.Gender,
                            comment = reserv.Client.Comment
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"get_order: guests failed: {ex}");
                guests = Array.Empty<object>();
            }

            Guid[] tablesIds;
            try
            {
                // Distinct keeps each table once even if the order lists it more than once.
                tablesIds = order.Tables?.Select(t => t.Id).Distinct().ToArray() ?? Array.Empty<Guid>();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"get_order: tablesIds failed: {ex}");
                tablesIds = Array.Empty<Guid>();
            }

            object[] items;
            try
            {
                // Only product items are reported; other root item types are skipped.
                items = (order.Items ?? Array.Empty<IOrderRootItem>())
                    .OfType<IOrderProductItem>()
                    .Select(item =>
                    {
                        try
                        {
                            return new
                            {
                                id = item.Id,
                                plu = item.Product?.Number,
                                name = item.Product?.Name,
                                type = OrderItemHelper.GetItemType(item.Product),
                                nds = item.TaxPercent,
                                description = item.Product?.Description,
                                count = item.Amount,
                                result_sum = item.ResultSum,
                                price = item.Price,
                                discount = (item.Price - (item.ResultSum / item.Amount)),
                                comment = item.Guest?.Name,

                                inn = InnHelper.GetInn(item.Id) ?? InnHelper.GetInn(pos ?? OrderItemHelper.GetPosName(item.Product))
                            };
                        }
                        catch (Exception ex)
                        {
                            // An item whose mapping throws is logged and dropped, and the other
                            // items are still returned.
                            PluginContext.Log.Error($"get_order: item {item?.Id} failed: {ex}");
                            return null;
                        }
                    })
                    .Where(x => x != null)
                    .ToArray();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"get_order: items failed: {ex}");
                items = Array.Empty<object>();
            }

            return new
            {
                order_uuid = order_uuid,
                number = order.Number,
                total = order.FullSum,
                status = order.Status,
                guest_count = guest_count,
                result_sum = order.ResultSum,
                total_bill = (order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill) ? (decimal?)order.ResultSum : null,
                currency = currency ?? "RUB",
                discount = order.FullSum - order.ResultSum,
                waiter_id = order.Waiter?.Id,
                waiter_name = order.Waiter?.Name,
                guests = guests,
                open_time = order.OpenTime,
                close_time = order.CloseTime,
                tables = tablesIds,
                items = items ?? Array.Empty<object>(),
            };
        }
        /// <summary>
        /// Sends order_changed when the payment method in the pay request differs from the one
        /// saved in the fiscalization context. Any error is only logged, so the payment that
        /// follows always goes ahead.
        /// </summary>
        private void TrySendOrderChangedIfPaymentTypeMismatch(Guid orderId, string text)
        {
            try
            {
                var contextPayment = _paymentService.GetFiscalizationContext(orderId);
                if (contextPayment == null)
                {
                    // Without a saved context there is nothing to compare and nothing is sent.
                    return;
                }

                var bodyToken = JObject.Parse(text)["body"];
                if (bodyToken == null)
                {
                    return;
                }

                var bodyObject = bodyToken as JObject ?? JObject.Parse(bodyToken.ToString());
                var paymentMethodIdFromPay = bodyObject["payment_method_id"]?.ToString();
                var paymentMethodNameFromPay = bodyObject["payment_method_name"]?.ToString();

                var contextMethodId = contextPayment.PaymentMethodId;
                var contextMethodName = contextPayment.PaymentMethodName;

                // A side that is empty never counts as a mismatch, and case is ignored: "card"
                // against "CARD" is equal, "card" against "cash" is a mismatch.
                var idMismatch = !string.IsNullOrEmpty(paymentMethodIdFromPay) &&
                                 !string.IsNullOrEmpty(contextMethodId) &&
                                 !string.Equals(contextMethodId, paymentMethodIdFromPay, StringComparison.OrdinalIgnoreCase);

                var nameMismatch = !string.IsNullOrEmpty(paymentMethodNameFromPay) &&
                                   !string.IsNullOrEmpty(contextMethodName) &&
                                   !string.Equals(contextMethodName, paymentMethodNameFromPay, StringComparison.OrdinalIgnoreCase);

                if (idMismatch || nameMismatch)
                {
                    _log.Info($"Тип оплаты изменился для заказа {orderId}: " +
                              $"fiscalize={contextMethodId}/{contextMethodName}, pay={paymentMethodIdFromPay}/{paymentMethodNameFromPay}. Отправляем order_changed.");

                    OrderChangedNotification(orderId);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Ошибка при проверке типа оплаты для order_changed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the stored connection data and the completed flag and saves the settings, so the
        /// connection has to be set up again.
        /// </summary>
        private static void ForceReinit()
        {
            PluginContext.Log.Info("Очищаем ранее полученные данные для соединения");
            Properties.Settings.Default.setting_completed = false;
            Properties.Settings.Default.api_key = null;
            Properties.Settings.Default.hash = null;
            Properties.Settings.Default.token = null;
            Properties.Settings.Default.Save();
        }

        #region Notification

        /// <summary>
        /// Отправляет методы, requst, type, timestamp и данные по запросу.
        /// </summary>
        /// <param name="methodName">Ендпоинт для уведомления.</param>
        /// <param name="orderId">Рекомендуется передавать ID заказа для отправки.</param>
        /// <param name="reserveId">При создании/изменении брони/банкета отправляем reserveId. Если reserveId null, то просим orderId.</param>
        public void SendNotification(string methodName, Guid? orderId = null, Guid? reserveId = null)
        {
            try
            {
                // A missing orderId is looked up as the default Guid.
                var order = PluginContext.Operations.TryGetOrderById(orderId ?? default);
                // Nothing is sent when neither the order nor the caller gives a reservation id.
                if (order?.ReserveId == null && reserveId == null) return;
                // The order's own reservation id wins over the reserveId argument; reserveId.Value
                // is used only when the order has none.
                var reserv = PluginContext.Operations.GetReserveById(order?.ReserveId ?? reserveId.Value);
                var text = _reservationService.CreateResponse(order, reserv, methodName);
                _sendText(text);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers such as HandleUpdateReservation
                // still send their own reply.
                _log.Error($"Ошибка при оповещении  {methodName} с {nameof(orderId)}: {orderId} и {nameof(reserveId)}: {reserveId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Отправляет уведомление об изменении заказа.
        /// </summary>
        public void OrderChangedNotification(Guid orderId)
        {
            try
            {
                // Building and sending are in one try, so any failure is logged and the caller
                // goes on.
                var text = CreateOrderChangedRequest(orderId);
                _sendText(text);
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при оповещении  order_changed с {nameof(orderId)}: {orderId}: {ex.Message}");
            }
        }
        /// <summary>
        /// Создает тело ответа для api/connection/receive.
        /// </summary>
        public string CreateOrderChangedRequest(Guid orderId)
        {
            // The message carries only the order id and an empty message; the receiver has to
            // fetch the order's details itself.
            var request = new
            {
                type = "order_changed",
                request = "request",
                timestamp = OrderItemHelper.GenerateTimestamp(),
                data = new
                {
                    order_uuid = orderId,
                    message = ""
                }
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(request);
        }

        /// <summary>
        /// Отправляет уведомление о фискализации.
        /// </summary>
        public void SendFiskalizationNotification(Guid orderId)
        {
            // Builds the same order_changed payload through CreateOrderChangedRequest and logs
            // failures under the same text as OrderChangedNotification; it does not build a
            // check_fiscal message.
            try
            {
                var text = CreateOrderChangedRequest(orderId);
                _sendText(text);
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка при оповещении  order_changed с {nameof(orderId)}: {orderId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Создает тело ответа для api/connection/receive.
        /// </summary>
        public string CreateFiskalizationRequest(Guid orderId, FiskalizationResult result, FiscalNotificationPaymentInfo paymentInfo, string comment)
        {
            // The comment set by the fiscalization result wins; the caller's comment is used only
            // when the result has none. Without split info the message reports is_split false with
            // no children.
            var request = new
            {
                type = "check_fiscal",
                request = "request",
                timestamp = OrderItemHelper.GenerateTimestamp(),
                data = new
                {
                    order_uuid = orderId.ToString(),
                    fiscalized = result.fiscalized,
                    comment = result.comment ?? comment,
                    payment_info = new
                    {
                        amount = paymentInfo.Amount,
                        payment_method_name = paymentInfo.PaymentMethodName,
                        payment_method_id = paymentInfo.PaymentMethodId,
                        currency = paymentInfo.Currency
                    },
                    split_info = result.split_info == null ? (object)new
                    {
                        // The cast to object is needed because the two branches build different
                        // anonymous types and the conditional operator needs one type for both.
                        is_split = false,
                        children = new object[] { }
                    } : new
                    {
                        is_split = result.split_info.IsSplit,
                        children = result.split_info.Children.Select(co => new
                        {
                            order_uuid = co.OrderUuid,
                            amount = co.Amount,
                            fiscalized = co.Fiscalized
                        }).ToArray()
                    }
                }
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(request);
        }
        #endregion
        /// <summary>
        /// Number of text lines passed to BillOrder by both freeze handlers.
        /// </summary>
        private const int BILL_TEXT_LINES_NUMBER = 30;

        // Статический словарь ("оригинальный заказ" -> "заказ для оплаты")
        private static readonly ConcurrentDictionary<Guid, Guid> order_id_mapping = new ConcurrentDictionary<Guid, Guid>();
    }
}
