/*
 * Builds the JSON messages the plugin sends back over its websocket for reservations and banquets,
 * plus the helpers behind them. ConvertToResponse and CreateResponse shape anonymous objects from
 * front API reserve, client and order data, and the status helpers map a reserve's state to a
 * banquet or reservation status code. GetOrCreateClient finds a client by phone or creates one,
 * then submits only the changed fields through a single edit session. Validate rejects a booking
 * that overlaps another live reserve on a shared table or spans several halls. Notification looks
 * up the order and reserve, builds the message and hands it to SendText, which writes to whichever
 * socket the settings select.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Settings;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using Resto.Front.Api.MineNor.Requests;
using Resto.Front.Api.MineNor.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using TimeoutException = System.TimeoutException;

namespace Resto.Front.Api.MineNor
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Builds the create_reservation success reply. Reservation id, guest count, duration and
        /// comment come from the created reserve, while server time, type and table ids are echoed
        /// from the incoming request, and orders is always empty. The object is logged as JSON with
        /// reference loops ignored, then returned unserialized for the caller to send.
        /// </summary>
        private object ConvertToResponse(Reservation data, IReserve newReserve, IClient newClient)
        {
            // The status comes back as a plain Enum: status_code carries the enum value and status
            // carries its text from the GetDescription extension.
            var status = GetReservationStatus(newReserve);
            var response = new
            {
                method = "create_reservation",
                ts = GenerateTimestamp(),
                status = "success",
                payload = new
                {
                    reservation_id = newReserve.Id,
                    server_time = data.ServerTime,
                    reservation_type = data.Type,
                    table_ids = data.TablesIds,
                    creator_guests_count = newReserve.GuestsCount,
                    duration = newReserve.Duration,
                    comment = newReserve.Comment,
                    client = new
                    {
                        phones = newClient.Phones,
                        name = newClient.Name,
                        birthdate = newClient.BirthDate,
                        gender = newClient.Gender,
                        receives_promo_notifications = newClient.ReceivesPromotionalNotifications
                    },
                    orders = Array.Empty<object>(),
                    status_code = status,
                    status = status.GetDescription()
                }
            };
            PluginContext.Log.Info(JsonConvert.SerializeObject(response, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            return response;
        }
        /// <summary>
        /// Banquets and ordinary reserves use separate status enums, so the return type is Enum to
        /// let either flow into the response.
        /// </summary>
        private Enum GetReservationStatus(IReserve reserve)
        {
            if (reserve.IsBanquet)
            {
                return GetBanquetStatus(reserve);
            }

            return GetReservStatus(reserve);
        }
        /// <summary>
        /// Maps an Active reserve to Late once its estimated start has passed with no guests-coming
        /// time recorded, otherwise to Active. InProgress maps to Start, and Close with no cancel
        /// reason maps to Completed. Every other case falls through to Canceled, including Close
        /// with a cancel reason and any other status.
        /// </summary>
        private BanquetStatusCode GetBanquetStatus(IReserve reserve)
        {
            if (reserve.Status == ReserveStatus.Active)
            {
                // Compares against local clock time. Example: start 18:00, now 18:05, no arrival
                // time set gives Late. Once GuestsComingTime is set, the reserve stays Active
                // however late it is.
                if (!reserve.GuestsComingTime.HasValue && reserve.EstimatedStartTime <= DateTime.Now)
                {
                    return BanquetStatusCode.Late;
                }
                else
                {
                    return BanquetStatusCode.Active;
                }
            }
            else if (reserve.Status == ReserveStatus.InProgress)
            {
                return BanquetStatusCode.Start;
            }
            else if (reserve.Status == ReserveStatus.Close)
            {
                if (!reserve.CancelReason.HasValue)
                {

                    return BanquetStatusCode.Completed;
                }
            }
            return BanquetStatusCode.Canceled;
        }
        /// <summary>
        /// Follows the same mapping as GetBanquetStatus but has no InProgress branch. An InProgress
        /// reserve therefore reaches the final return and reports Canceled.
        /// </summary>
        private ReservStatusCode GetReservStatus(IReserve reserve)
        {
            if (reserve.Status == ReserveStatus.Active)
            {
                if (!reserve.GuestsComingTime.HasValue && reserve.EstimatedStartTime <= DateTime.Now)
                {
                    return ReservStatusCode.Late;
                }
                else
                {
                    return ReservStatusCode.Active;
                }
            }
            else if (reserve.Status == ReserveStatus.Close)
            {
                if (!reserve.CancelReason.HasValue)
                {

                    return ReservStatusCode.Completed;
                }
            }
            return ReservStatusCode.Canceled;
        }
        /// <summary>
        /// Looks the client up by phone and creates one if none is found. The new client gets a
        /// fresh Guid, the given name, that phone as its single main number, and serverTime or the
        /// current time as its creation moment. It then syncs the profile fields and returns a
        /// fresh lookup.
        /// </summary>
        private IClient GetOrCreateClient(Client clientInfo, DateTime? serverTime = null)
        {
            try
            {
                PluginContext.Log.Info($"GetOrCreateClient start. ClientPhone: {clientInfo.Phone}, ClientName: {clientInfo.Name}");
                var client = PluginContext.Operations.TryGetClientByPhone(clientInfo.Phone, GetCredentials());
                if (client == null)
                {
                    client = PluginContext.Operations.CreateClient(Guid.NewGuid(), clientInfo.Name, new List<PhoneDto>() { new PhoneDto() { PhoneValue = clientInfo.Phone, IsMain = true } }, (string)null, serverTime ?? DateTime.Now, GetCredentials());
                }
                var editSession = PluginContext.Operations.CreateEditSession();
                // Renames only when the incoming name is not blank and differs under a
                // case-sensitive ordinal comparison, so a missing name never wipes the stored one.
                if (!string.IsNullOrWhiteSpace(clientInfo.Name) && !string.Equals(client.Name, clientInfo.Name, StringComparison.Ordinal))
                {
                    PluginContext.Log.Info($"Сменилось имя гостя с {client.Name} на {clientInfo.Name}");
                    editSession.ChangeClientName(clientInfo.Name, client);
                }
                // A null birthday or gender in the request means leave the value as is, not clear
                // it.
                if (clientInfo.Birthday is not null && client.BirthDate != clientInfo.Birthday)
                {
                    PluginContext.Log.Info($"Сменился день рождения гостя с {client.BirthDate} на {clientInfo.Birthday}");
                    editSession.ChangeClientBirthDate(clientInfo.Birthday, client);
                }
                if (clientInfo.Gender is not null && client.Gender != clientInfo.Gender)
                {
                    PluginContext.Log.Info($"Сменился пол гостя с {client.Gender} на {clientInfo.Gender}");
                    editSession.ChangeClientGender((Gender)clientInfo.Gender, client);
                }
                // One consent flag drives both the promotional and the loyalty notification
                // settings. Both are rewritten if either one differs from the flag.
                if (clientInfo.Consent_pd is not null && (client.ReceivesPromotionalNotifications != clientInfo.Consent_pd.Value || client.ReceivesLoyaltySystemNotifications != clientInfo.Consent_pd.Value))
                {
                    PluginContext.Log.Info($"Сменилось согласие на рассылки гостя с ReceivesPromotionalNotifications {client.ReceivesPromotionalNotifications} на {clientInfo.Consent_pd.Value} и ReceivesLoyaltySystemNotifications {client.ReceivesLoyaltySystemNotifications} на {clientInfo.Consent_pd.Value}");
                    editSession.ChangeClientReceivesPromotionalNotifications(clientInfo.Consent_pd.Value, client);
                    editSession.ChangeClientReceivesLoyaltySystemNotifications(clientInfo.Consent_pd.Value, client);
                }
                // Submits only when at least one field changed, so an unchanged profile causes no
                // write.
                if (editSession.HasChanges)
                {
                    PluginContext.Operations.SubmitChanges(editSession, GetCredentials());
                }
                // Reads the client by phone again after the submit, so the returned object is
                // fetched after any changes were applied.
                return PluginContext.Operations.TryGetClientByPhone(clientInfo.Phone, GetCredentials());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Ошибка при получении или создании клиента с телефоном " + clientInfo.Phone + " и именем " + clientInfo.Name + ": " + e.Message);
                // Logs the phone and name for context, then rethrows so the caller still sees the
                // failure.
                throw;
            }
        }
        /// <summary>
        /// Counts existing reserves that block the slot. A reserve blocks it when it is not the
        /// excluded one (used when editing), is not a cancelled Close, shares at least one table,
        /// and overlaps [startDate, endDate). Any such reserve aborts the booking with an
        /// exception.
        /// </summary>
        private void Validate(bool isBanquet, Guid[] tablesIds, DateTime startDate, DateTime endDate, Guid? excludeReserveId = null)
        {

            // There are three overlap cases: the existing reserve contains the new start, contains
            // the new end, or lies inside the new range. Example: existing 18:00 for 2h against
            // new 19:00–21:00 hits the first case. New 20:00–22:00 hits none, so back-to-back
            // bookings are allowed.
            int cnt = PluginContext.Operations.GetReserves().ToList().Count(x =>
            !(excludeReserveId != null && x.Id == excludeReserveId.Value)
                    && !(x.CancelReason != null && x.Status == ReserveStatus.Close)
                    && x.Tables.Select(y => y.Id).Intersect(tablesIds).Count() > 0
                    && (
                            (x.EstimatedStartTime <= startDate && startDate < x.EstimatedStartTime.Add(x.Duration))
                            || (x.EstimatedStartTime < endDate && endDate < x.EstimatedStartTime.Add(x.Duration))
                            || (x.EstimatedStartTime > startDate && x.EstimatedStartTime.Add(x.Duration) <= endDate)
                        )
            );
            if (cnt > 0)
            {
                throw new Exception("Невозможно создать " + (isBanquet ? "банкет" : "резерв") + " на указанное время");
            }
            // Only active tables among the requested ids are grouped by section, and more than one
            // group is rejected. Inactive or unknown ids do not count toward this check.
            if (PluginContext.Operations.GetTables(false).Where(x => tablesIds.Contains(x.Id) && x.IsActive).GroupBy(x => x.RestaurantSection).Count() > 1)
            {
                throw new Exception("Невозможно создать " + (isBanquet ? "банкет" : "резерв") + ". Все столы должны быть из одного зала.");
            }
        }
        /// <summary>
        /// Pushes a status message for an order or reserve event. Failures are logged and
        /// swallowed, so callers are never interrupted by a send error.
        /// </summary>
        public void Notification(string methodName, Guid? orderId = null, Guid? reserveId = null)
        {
            try
            {
                PluginContext.Log.Info($"Получено уведомление {methodName} с orderId: {orderId} и reserveId: {reserveId}");
                // With no orderId this looks up Guid.Empty, which is expected to find nothing.
                var order = PluginContext.Operations.TryGetOrderById(orderId ?? default);
                // Returns silently when there is no reserve to report, that is, neither the
                // order's reserve nor an explicit reserveId.
                if (order?.ReserveId == null && reserveId == null)
                {
                    return;
                }
                // The order's own reserve takes precedence over the passed reserveId.
                var reserve = PluginContext.Operations.GetReserveById(order?.ReserveId ?? reserveId.Value);
                var response = CreateResponse(order, reserve, methodName);
                SendText(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка при оповещении  {methodName} с orderId: {orderId} и reserveId: {reserveId}: {ex.Message}");
            }
        }
        /// <summary>
        /// Serializes a notification for the given method. Table ids come from the order when there
        /// is one, otherwise from the reserve. Status is the cancel reason's description and stays
        /// null for a reserve without one, and reservation_type is always 0.
        /// </summary>
        private string CreateResponse(IOrder order, IReserve reserve, string methodName)
        {
            PluginContext.Log.Info($"Создание ответа для {methodName} с orderId: {order?.Id} и reserveId: {reserve?.Id}");
            var response = new
            {
                method = methodName,
                ts = GenerateTimestamp(),
                payload = new
                {
                    table_ids = order?.Tables.Select(t => t.Id).ToArray() ?? reserve?.Tables.Select(t => t.Id).ToArray(),
                    reservation_type = 0,
                    reservation_date = reserve?.EstimatedStartTime.ToString("yyyy-MM-dd"),
                    from_time = reserve?.EstimatedStartTime.ToString("HH:mm:ss"),
                    reservation_id = reserve.Id,
                    status = reserve?.CancelReason?.GetDescription(),
                    guests_coming_time = reserve?.GuestsComingTime?.ToString("HH:mm:ss"),
                    server_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    creator_guests_count = reserve?.GuestsCount,
                    duration = reserve?.Duration,
                    comment = reserve?.Comment,
                    orders = new[]
                    {
                        new
                        {
                            // The orders array always holds exactly one entry, which has null
                            // fields when no order was found. Only product items are listed; the
                            // item prod_id is the product Number, while modifier prod_id is the
                            // product Id.
                            number = order?.Number,
                            order_id = order?.Id,
                            waiter_id = order?.Waiter?.Id,
                            items = order?.Items.OfType<IOrderProductItem>().Select(i =>
                            new
                            {
                                prod_id = i.Product.Number,
                                amount = i.Amount,
                                modifiers = i.AssignedModifiers
                                .Select(mod => new
                                {
                                    prod_id = mod.Product.Id,
                                    amount = mod.Amount
                                }).ToArray()
                            }).ToArray()
                        }
                    },
                    client = new
                    {
                        phones = reserve?.Client?.Phones,
                        name = reserve?.Client?.Name,
                        birthdate = reserve?.Client?.BirthDate?.ToString("yyyy-MM-dd"),
                        gender = reserve?.Client?.Gender,
                        receives_promo_notifications = reserve?.Client?.ReceivesPromotionalNotifications
                    }
                }
            };
            return JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Unix time in whole seconds, taken from UTC.
        /// </summary>
        private long GenerateTimestamp()
        {
            return new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
        }
        /// <summary>
        /// The setting selects between the native socket and the other client. If the chosen socket
        /// is not Open, the message is dropped without notice. The send is not awaited: its task
        /// goes to LogExceptions and uses the shared cancellation token.
        /// </summary>
        private void SendText(string response_string)
        {


            if (Settings.Default.use_native_websocket)
            {
                if (ws_native.State == WebSocketState.Open)
                {
                    ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                }
            }
            else
            {
                if (ws.State == WebSocketState.Open)
                {
                    ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                }
            }

        }
        /// <summary>
        /// Authenticates with the configured pin on every call, so each operation that passes
        /// credentials triggers a fresh authentication.
        /// </summary>
        public static ICredentials GetCredentials()
        {

            return PluginContext.Operations.AuthenticateByPin(Settings.Default.pin);
        }
        /// <summary>
        /// Maps a front order to the outgoing model. order_uuid uses the reverse id mapping when
        /// the order id is in it, otherwise the order id itself. Waiter id and name fall back to
        /// the cashier, and the tips link is the waiter's cell phone.
        /// </summary>
        public static Models.Order ConvertToYandexOrder(IOrder order, string posName = null)
        {
            return new Models.Order
            {
                table_id = order.Tables.FirstOrDefault()?.Id.ToString(),
                order_uuid = (!order_reverse_id_mapping.ContainsKey(order.Id) ? order.Id : order_reverse_id_mapping[order.Id]).ToString(),
                inner_order_id = order.Number.ToString(),
                status = order.Status switch
                {
                    OrderStatus.NotPrinted => State.created,
                    OrderStatus.Bill => State.closed,
                    _ => State.deleted,
                },
                amount = order.ResultSum,
                amount_total = order.FullSum,
                discount_val = order.FullSum - order.ResultSum,
                items = GetOrderItems(order.Items, posName),
                waiter_id = order.Waiter?.Id.ToString() ?? order.Cashier?.Id.ToString(),
                waiter_name = (order.Waiter?.Name ?? order.Cashier?.Name)?.ToString(),
                pos_order_type = GetOrderType(order),
                tips_link = order.Waiter?.CellPhone,
            };
        }
        /// <summary>
        /// The delivery check runs first, so an order that is a delivery order reports delivery
        /// even if its banquet flag is also set.
        /// </summary>
        private static string GetOrderType(IOrder order)
        {
            if (order is IDeliveryOrder)
            {
                return "delivery";
            }
            if (order.IsBanquetOrder)
            {
                return "banquet";
            }
            return "table-order";
        }
    }
}
