/*
 * Creates, edits, cancels and lists restaurant reservations and banquets through the Front API,
 * and builds the anonymous response objects or JSON strings returned for each call. Create
 * requests go through Validate and GetOrCreateClient, then one edit session that is submitted.
 * Updates go through UpdateReservation, which may hand off to UpdateReserve or UpdateBanquet, then
 * CheckAndUpdateClient, then a session of its own. When the guest's phone changes, the reservation
 * is cancelled and rebuilt with CreateBanquet or CreateReserve. Listing goes through GetReserves
 * and FilteredOrders. Every submit and client lookup takes credentials from GetCredentials, which
 * authenticates again on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Exceptions;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;
using Response = Resto.Front.Api.MineNor.Models.Response;

namespace Resto.Front.Api.MineNor.Services
{
    internal class ReservationService : IReservationService
    {
        /// <summary>
        /// Used for most lookups, edit sessions and submits; Validate, CreateBanquet and
        /// CreateReserve call PluginContext.Operations instead.
        /// </summary>
        private readonly IOperationService _operations;
        private readonly ILog _log;
        /// <summary>
        /// Used only by FilteredOrders, to describe the guests of orders that have no reserve
        /// client.
        /// </summary>
        private readonly IGuestService _guestService;

        public ReservationService(IOperationService operations, ILog log, IGuestService guestService)
        {
            _operations = operations;
            _log = log;
            _guestService = guestService;
        }

        /// <summary>
        /// Maps a reserve's API status to the banquet status code. For example, a New reserve due
        /// at 18:00 with no guest arrival time, read at 18:10, gives Late. If guests have arrived
        /// or the start is still ahead, it gives Active. Started gives Start. Closed with no cancel
        /// reason gives Completed. Closed with a reason, and any other status, fall to Canceled.
        /// </summary>
        private BanquetStatusCode GetBanquetStatus(IReserve reserve)
        {
            switch (reserve.Status)
            {
                // The guarded New case must stay above the plain New case, or Late could never be
                // returned.
                case ReserveStatus.New
                    when reserve.GuestsComingTime == null && reserve.EstimatedStartTime <= DateTime.Now:
                    return BanquetStatusCode.Late;
                case ReserveStatus.New:
                    return BanquetStatusCode.Active;
                case ReserveStatus.Started:
                    return BanquetStatusCode.Start;
                case ReserveStatus.Closed when reserve.CancelReason == null:
                    return BanquetStatusCode.Completed;
                default:
                    return BanquetStatusCode.Canceled;
            }
        }

        /// <summary>
        /// Same mapping as GetBanquetStatus but with no Started case, so a started plain reserve
        /// falls through to Canceled.
        /// </summary>
        private ReservStatusCode GetReservStatus(IReserve reserve)
        {
            switch (reserve.Status)
            {
                case ReserveStatus.New
                    when reserve.GuestsComingTime == null && reserve.EstimatedStartTime <= DateTime.Now:
                    return ReservStatusCode.Late;
                case ReserveStatus.New:
                    return ReservStatusCode.Active;
                case ReserveStatus.Closed when reserve.CancelReason == null:
                    return ReservStatusCode.Completed;
                default:
                    return ReservStatusCode.Canceled;
            }
        }

        /// <summary>
        /// Uses the phone number as the client's identity. It finds or creates the client, writes
        /// only the fields that differ from the request, submits them, and then looks the client up
        /// by phone again so the caller gets the saved state. Any failure is logged with the phone
        /// and name, then rethrown.
        /// </summary>
        private IClient GetOrCreateClient(Client clientInfo, DateTime? serverTime = null)
        {
            try
            {
                var client = _operations.TryGetClientByPhone(clientInfo.Phone, GetCredentials());

                if (client == null)
                {
                    // A new client gets a fresh id, the request phone as its only main phone, and
                    // serverTime as the creation time, or local now if serverTime is absent.
                    client = _operations.CreateClient(
                        Guid.NewGuid(),
                        clientInfo.Name,
                        new List<PhoneDto> {new PhoneDto {PhoneValue = clientInfo.Phone, IsMain = true}},
                        null,
                        serverTime ?? DateTime.Now,
                        GetCredentials());
                }

                // The session only collects the fields below that are non-empty in the request and
                // differ from the stored client.
                var editSession = _operations.CreateEditSession();

                if (!string.IsNullOrWhiteSpace(clientInfo.Name) && clientInfo.Name != client.Name)
                    editSession.ChangeClientName(clientInfo.Name, client);

                if (clientInfo.Birthday != null && client.BirthDate != clientInfo.Birthday)
                    editSession.ChangeClientBirthDate(clientInfo.Birthday, client);

                if (clientInfo.Gender != null && client.Gender != clientInfo.Gender)
                    editSession.ChangeClientGender(clientInfo.Gender.Value, client);

                // One consent value drives both notification flags. If either flag differs, both
                // are rewritten.
                if (clientInfo.Consent_pd != null)
                {
                    if (client.ReceivesPromotionalNotifications != clientInfo.Consent_pd
                        || client.ReceivesLoyaltySystemNotifications != clientInfo.Consent_pd)
                    {
                        editSession.ChangeClientReceivesPromotionalNotifications(
                            clientInfo.Consent_pd.Value,
                            client);
                        editSession.ChangeClientReceivesLoyaltySystemNotifications(
                            clientInfo.Consent_pd.Value,
                            client);
                    }
                }

                // Submits only when something changed, so an unchanged client costs no submit.
                if (editSession.HasChanges)
                    _operations.SubmitChanges(editSession, GetCredentials());

                return _operations.TryGetClientByPhone(clientInfo.Phone, GetCredentials());
            }
            catch (Exception ex)
            {
                _log.Error(
                    $"Ошибка при получении или создании клиента с телефоном {clientInfo.Phone} и именем {clientInfo.Name}: {ex.Message}");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }


        /// <summary>
        /// Builds the update_reservation reply. parentReservationId carries the id of the reserve
        /// this one replaced, if any, and status is the banquet or reserve code from
        /// GetReservationStatus. The orders array always holds exactly one entry; without a bound
        /// order its order fields are null and items is empty.
        /// </summary>
        public object GetUpdateReservationResponse(IReserve updatedReservation, Guid? oldReserveId)
        {
            var statusCode = GetReservationStatus(updatedReservation);

            return new
            {
                headers = new
                {
                    method = "update_reservation",
                    timestamp = OrderItemHelper.GenerateTimestamp(),
                    status = "success"
                },
                response = new
                {
                    reservationId = updatedReservation.Id,
                    parentReservationId = oldReserveId,
                    changeTime = DateTimeOffset.Now,
                    status = statusCode,
                    message = statusCode.GetDescription(),
                    type = updatedReservation.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve,
                    tableIds = updatedReservation.Tables.Select(t => t.Id).ToArray(),
                    guestCount = updatedReservation.GuestsCount,
                    duration = updatedReservation.Duration.TotalMinutes,
                    comment = updatedReservation.Comment,
                    client = new
                    {
                        phones = updatedReservation.Client.Phones,
                        name = updatedReservation.Client.Name,
                        birthday = updatedReservation.Client.BirthDate,
                        gender = updatedReservation.Client.Gender,
                        consent_pd = updatedReservation.Client.ReceivesPromotionalNotifications
                    },
                    orders = new[]
                    {
                        new
                        {
                            // The discount is the full sum minus the result sum, with a missing
                            // order counted as 0: 1200 and 1000 give 200.
                            orderId = updatedReservation.Order?.Id,
                            orderNumber = updatedReservation.Order?.Number,
                            waiterId = updatedReservation.Order?.Waiter?.Id,
                            status = updatedReservation.Status,
                            fullSum = updatedReservation.Order?.FullSum,
                            resultSum = updatedReservation.Order?.ResultSum,
                            discountsSum = (updatedReservation.Order?.FullSum ?? 0) -
                                           (updatedReservation.Order?.ResultSum ?? 0),
                            items = updatedReservation.Order?.Items
                                .OfType<IOrderProductItem>()
                                .Select(x => new
                                {
                                    number = x.Product.Number,
                                    quantity = x.Amount,
                                    modificators = x.AssignedModifiers?.Select(m => new
                                    {
                                        id = m.Id,
                                        quantity = m.Amount
                                    }).ToArray() ?? Array.Empty<object>()
                                }).ToArray() ?? Array.Empty<object>(),
                            guests = updatedReservation.Client?.Name,
                            customer = updatedReservation.Client?.Phones?.FirstOrDefault(x => x.IsMain)?.Value
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Serializes to a JSON string a reply built from an order, a reserve or both, where either
        /// may be null. Table ids come from the order if one is given, otherwise from the reserve.
        /// status holds the cancel reason's description only for a cancelled reserve, otherwise
        /// null. Date and time are formatted separately from the estimated start, and dceTime is
        /// the guests' arrival time. Modifier ids here are the modifier product ids.
        /// </summary>
        public string CreateResponse(IOrder order, IReserve reserve, string methodName)
        {
            var outputData = new
            {
                method = methodName,
                timestamp = OrderItemHelper.GenerateTimestamp(),
                response = new
                {
                    tableIds = order?.Tables.Select(t => t.Id).ToArray() ??
                               reserve?.Tables.Select(t => t.Id).ToArray(),
                    type = reserve != null && reserve.IsBanquet
                        ? ReservationType.Banquet
                        : ReservationType.Reserve,
                    date = reserve?.EstimatedStartTime.ToString("yyyy-MM-dd"),
                    time = reserve?.EstimatedStartTime.ToString("HH:mm:ss"),
                    reservationId = reserve?.Id,
                    status = reserve?.CancelReason.HasValue == true
                        ? reserve.CancelReason.Value.GetDescription()
                        : null,
                    dceTime = reserve?.GuestsComingTime?.ToString("HH:mm:ss"),
                    serverTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    guestCount = reserve?.GuestsCount,
                    duration = reserve?.Duration,
                    comment = reserve?.Comment,
                    orders = new[]
                    {
                        new
                        {
                            orderId = order?.Id,
                            orderNumber = order?.Number,
                            waiterId = order?.Waiter?.Id,
                            items = order?.Items
                                .OfType<IOrderProductItem>()
                                .Select(i => new
                                {
                                    number = i.Product.Number,
                                    quantity = i.Amount,
                                    modificators = i.AssignedModifiers
                                        .Select(mod => new
                                        {
                                            id = mod.Product.Id,
                                            quantity = mod.Amount
                                        }).ToArray()
                                }).ToArray()
                        }
                    },
                    client = new
                    {
                        phones = reserve?.Client?.Phones,
                        name = reserve?.Client?.Name,
                        birthday = reserve?.Client?.BirthDate?.ToString("yyyy-MM-dd"),
                        gender = reserve?.Client?.Gender,
                        consent_pd = reserve?.Client?.ReceivesPromotionalNotifications
                    }
                }
            };

            // Uses Newtonsoft's default settings, so null members are written as JSON null.
            return JsonConvert.SerializeObject(outputData);
        }

        /// <summary>
        /// Returns the status as a boxed Enum so one call covers both kinds. Callers either
        /// type-switch on it, as CheckStatus does, or read its description.
        /// </summary>
        public Enum GetReservationStatus(IReserve reserve) =>
            reserve.IsBanquet
                ? (Enum) GetBanquetStatus(reserve)
                : GetReservStatus(reserve);

        /// <summary>
        /// Throws if the time window clashes with another reservation on any of the same tables, or
        /// if the active tables span more than one section. isBanquet only changes the wording of
        /// the error.
        /// </summary>
        private void Validate(
            bool isBanquet,
            Guid[] tablesIds,
            DateTime startDate,
            DateTime endDate,
            Guid? excludeReserveId = null)
        {
            // A reserve counts unless it is excluded by id or is both Closed and has a cancel
            // reason. It clashes if it shares a table and the windows overlap. Against an existing
            // 18:00–20:00: a new 19:00–21:00 clashes on its start, 17:00–18:30 clashes on its end,
            // and 17:00–21:00 clashes by enclosing it. 20:00–22:00 passes all three tests, so
            // back-to-back bookings are allowed.
            var any = PluginContext.Operations.GetReserves()
                .Where(x =>
                    (excludeReserveId == null || x.Id != excludeReserveId.Value)
                    && (x.CancelReason == null || x.Status != ReserveStatus.Closed)
                    && x.Tables.Select(y => y.Id).Intersect(tablesIds).Count() > 0
                    && (x.EstimatedStartTime <= startDate && startDate < x.EstimatedStartTime + x.Duration
                        || x.EstimatedStartTime < endDate && endDate < x.EstimatedStartTime + x.Duration
                        || x.EstimatedStartTime > startDate && x.EstimatedStartTime + x.Duration <= endDate))
                .ToList()
                .Any();

            if (any)
                throw new Exception($"Невозможно создать {(isBanquet ? "банкет" : "резерв")} на указанное время");

            // Counts the distinct sections among the active tables in the list. Unknown or
            // inactive ids are ignored, so an empty match gives 0 and passes.
            var diffSection = PluginContext.Operations.GetTables()
                .Where(x => tablesIds.Contains(x.Id) && x.IsActive)
                .GroupBy(x => x.RestaurantSection)
                .Count();

            if (diffSection > 1)
                throw new Exception(
                    $"Невозможно создать {(isBanquet ? "банкет" : "резерв")}. Все столы должны быть из одного зала.");
        }

        /// <summary>
        /// Builds the create_reservation reply. changeTime, type and tableIds are echoed from the
        /// request; count, duration, comment and client come from the saved reserve. orders is
        /// always empty. The reply is logged before it is returned.
        /// </summary>
        private object ConvertToResponse(Models.Reservation data, IReserve newReserve, IClient newClient)
        {
            var status = GetReservationStatus(newReserve);
            var response = new
            {
                method = "create_reservation",
                timestamp = OrderItemHelper.GenerateTimestamp(),
                status = "success",
                response = new
                {
                    reservationId = newReserve.Id,
                    changeTime = data.ServerTime,
                    type = data.Type,
                    tableIds = data.TablesIds,
                    guestCount = newReserve.GuestsCount,
                    duration = newReserve.Duration,
                    comment = newReserve.Comment,
                    client = new
                    {
                        phones = newClient.Phones,
                        name = newClient.Name,
                        birthday = newClient.BirthDate,
                        gender = newClient.Gender,
                        consent_pd = newClient.ReceivesPromotionalNotifications
                    },
                    orders = Array.Empty<object>(),
                    status,
                    message = status.GetDescription()
                }
            };

            // Loop handling is set to Ignore because Newtonsoft throws on self-referencing object
            // graphs by default; here such a reference is simply left out of the log line.
            _log.Info(JsonConvert.SerializeObject(response,
                new JsonSerializerSettings {ReferenceLoopHandling = ReferenceLoopHandling.Ignore}));
            return response;
        }

        /// <summary>
        /// Applies incoming guest data to a reserve along one of two paths. If the phone differs
        /// from the client's main phone, it updates the client and moves the order to it, then
        /// always throws NeedCancelReserveException so the caller rebuilds the reserve. If the
        /// phone matches, it detaches the client from the order, updates it, and attaches it again.
        /// </summary>
        private void CheckAndUpdateClient(IReserve reserve, Client client)
        {
            _log.Info($"CheckAndUpdateClient start. ReserveId: {reserve?.Id}, " +
                      $"ReserveClientId: {reserve?.Client?.Id}, " +
                      $"ReserveOrderId: {reserve?.Order?.Id}, " +
                      $"IncomingClientName: {client?.Name}, IncomingClientPhone: {client?.Phone}");

            // Null if the client has no main phone. The ordinal comparison below then treats any
            // non-null incoming phone as a change.
            var phone = reserve.Client.Phones.FirstOrDefault(x => x.IsMain)?.Value;

            //Смена гостя резерва
            if (!string.Equals(client.Phone, phone, StringComparison.Ordinal))
            {
                //создали ли мы такого гостя
                var existingClient = _operations.TryGetClientByPhone(client.Phone, GetCredentials());
                // A conflict needs another client that has this phone, a different name and a
                // different id. A client with the same name is reused without error.
                if (existingClient != null &&
                    existingClient.Name != reserve.Client.Name &&
                    existingClient.Id != reserve.Client.Id)
                {
                    _log.Warn(
                        $"Phone conflict detected. Phone: " +
                        $"{reserve.Client.Phones.FirstOrDefault(x => x.IsMain)?.Value}, " +
                        $"ExistingClientId: {existingClient.Id}, " +
                        $"ExistingClientName: {existingClient.Name}, " +
                        $"IncomingClientName: {reserve.Client.Name}, " +
                        $"ReserveClientId: {reserve.Client.Id}");

                    // Thrown before anything has been written.
                    throw new NeedCancelReserveException(
                        $"Невозможно сменить гостя, так как номер телефона {client.Phone} уже привязан к другому гостю");
                }

                // UpdateClient submits on its own, so the reserve is read again afterwards.
                UpdateClient(reserve.Id, client);

                reserve = _operations.GetReserveById(reserve.Id);
                if (reserve.Order != null)
                {
                    // Removes the reserve's client from the order, then adds the client found
                    // under the new phone.
                    _operations.RemoveOrderClient(reserve.Order, reserve.Client, GetCredentials());
                    var newClient = _operations.TryGetClientByPhone(client.Phone, GetCredentials());
                    _operations.AddClientToOrder(reserve.Order, newClient, GetCredentials());
                }

                // Thrown even on success. UpdateReservation catches it and recreates the
                // reservation.
                throw new NeedCancelReserveException("Обновили номер гостя, но необходимо пересоздать резерв");
            }

            //Смена гостя в заказе
            if (reserve.Order != null)
            {
                // On the same-phone path the client is detached from the order before the edit and
                // attached again once the reserve has been re-read.
                _operations.RemoveOrderClient(reserve.Order, reserve.Client, GetCredentials());
                _log.Info($"Client removed from order. OrderId: {reserve.Order?.Id}, ClientId: {reserve.Client.Id}");
            }

            UpdateClient(reserve.Id, client);

            reserve = _operations.GetReserveById(reserve.Id);
            if (reserve.Order != null)
            {
                _operations.AddClientToOrder(reserve.Order, reserve.Client, GetCredentials());
                _log.Info($"Client added back to order. OrderId: {reserve.Order?.Id}, ClientId: {reserve.Client.Id}");
            }

            _log.Info($"CheckAndUpdateClient completed. ReserveId: {reserve?.Id}, ClientId: {reserve?.Client?.Id}");
        }

        /// <summary>
        /// Updates the reserve's client in two submits. The phone goes first, replacing the whole
        /// list with one main phone. Then a fresh session compares the other fields against the
        /// re-read client. Empty or null incoming fields are left unchanged.
        /// </summary>
        private void UpdateClient(Guid reserveId, Client newClientInfo)
        {
            var reserve = _operations.GetReserveById(reserveId);

            var editSession = _operations.CreateEditSession();

            editSession.ChangeClientPhones(
                new List<PhoneDto> {new PhoneDto {PhoneValue = newClientInfo.Phone, IsMain = true}}, reserve.Client);
            if (editSession.HasChanges)
            {
                _operations.SubmitChanges(editSession, GetCredentials());
                // A new session and a fresh reserve after the phone submit, so the comparisons
                // below use the saved values.
                editSession = _operations.CreateEditSession();
                reserve = _operations.GetReserveById(reserveId);
            }

            if (!string.IsNullOrWhiteSpace(newClientInfo.Name) && !string.Equals(newClientInfo.Name, reserve.Client.Name, StringComparison.Ordinal))
                editSession.ChangeClientName(newClientInfo.Name, reserve.Client);
            // Unlike GetOrCreateClient, each notification flag is checked and changed on its own.
            if (newClientInfo.Consent_pd != null && newClientInfo.Consent_pd != reserve.Client.ReceivesPromotionalNotifications)
                editSession.ChangeClientReceivesPromotionalNotifications(newClientInfo.Consent_pd.Value, reserve.Client);

            if (newClientInfo.Consent_pd != null && newClientInfo.Consent_pd != reserve.Client.ReceivesLoyaltySystemNotifications)
                editSession.ChangeClientReceivesLoyaltySystemNotifications(newClientInfo.Consent_pd.Value, reserve.Client);

            if (newClientInfo.Birthday != null && newClientInfo.Birthday != reserve.Client.BirthDate)
                editSession.ChangeClientBirthDate(newClientInfo.Birthday, reserve.Client);

            if (newClientInfo.Gender != null && newClientInfo.Gender != reserve.Client.Gender)
                editSession.ChangeClientGender(newClientInfo.Gender.Value, reserve.Client);

            if (editSession.HasChanges)
                _operations.SubmitChanges(editSession, GetCredentials());
        }


        /// <summary>
        /// Blocks edits by throwing: plain reserves in Completed or Canceled, and banquets in
        /// Completed, Canceled or Start. Active and Late pass for both.
        /// </summary>
        private void CheckStatus(IReserve reserve)
        {
            var status = GetReservationStatus(reserve);
            switch (status)
            {
                case ReservStatusCode statusCode
                    when statusCode == ReservStatusCode.Completed || statusCode == ReservStatusCode.Canceled:
                    throw new Exception("Невозможно отредактировать резерв в статусе " + statusCode.GetDescription());
                case BanquetStatusCode statusCode
                    when statusCode == BanquetStatusCode.Completed || statusCode == BanquetStatusCode.Canceled ||
                         statusCode == BanquetStatusCode.Start:
                    throw new Exception("Невозможно отредактировать банкет в статусе " + statusCode.GetDescription());
            }
        }

        /// <summary>
        /// Returns reserves and standalone orders, narrowed in turn by tables, date range, fiscal
        /// state, the reserve switch and status codes. Both lists are materialized on return. Table
        /// ids and status codes must be non-null collections; an empty one means no filter.
        /// </summary>
        public (IEnumerable<IReserve>, IEnumerable<IOrder>) GetReserves(Filter filter)
        {
            // Orders bound to a reserve are left out here; they are reached through their reserve
            // instead.
            IEnumerable<IOrder> orders = _operations.GetOrders().Where(x => x.ReserveId == null).AsEnumerable();
            IEnumerable<IReserve> reserves = _operations.GetReserves().AsEnumerable();

            // Keeps anything with at least one requested table.
            if (filter.TablesIds.Any())
            {
                var tableIds = filter.TablesIds;
                reserves = reserves
                    .Where(r => r.Tables.Any(t => tableIds.Contains(t.Id)))
                    .ToList();

                orders = orders
                    .Where(o => o.Tables.Any(t => tableIds.Contains(t.Id)))
                    .ToList();
            }

            // Inclusive on both ends. Reserves are compared by estimated start, orders by open
            // time.
            reserves = reserves
                .Where(x => !filter.DateFrom.HasValue || x.EstimatedStartTime >= filter.DateFrom.Value)
                .Where(x => !filter.DateTo.HasValue || x.EstimatedStartTime <= filter.DateTo.Value)
                .ToList();
            orders = orders
                .Where(x => (!filter.DateFrom.HasValue || x.OpenTime >= filter.DateFrom.Value) &&
                            (!filter.DateTo.HasValue || x.OpenTime <= filter.DateTo.Value))
                .ToList();

            if (filter.Fiscale != null)
            {
                var hasFiscal = filter.Fiscale.Value;

                // Reserves without an order are kept whatever fiscal value is asked for.
                reserves = reserves.Where(x => x.Order == null || x.Order.FiscalChequeNumbers.Any() == hasFiscal)
                    .ToList();

                orders = orders.Where(x => x.FiscalChequeNumbers.Any() == hasFiscal);
            }

            // Only an explicit false drops every reserve, leaving orders only. True or null has no
            // effect.
            if (filter.Reserve != null)
            {
                if (filter.Reserve.Value == false)
                    reserves = Enumerable.Empty<IReserve>();
            }

            // Each code filters the same base set, and the results are joined and de-duplicated by
            // default equality, so the codes act as OR. A reserve starting exactly now matches
            // both Active and Late but appears once. A code with no case here adds the whole base
            // set. Orders are not affected by status codes.
            if (filter.StatusCode.Any())
            {
                var allReserves = new List<IReserve>();

                foreach (var code in filter.StatusCode)
                {
                    // Starts from the same set on every iteration, not from the previous code's
                    // result.
                    IEnumerable<IReserve> filteredReserves = reserves;

                    switch (code)
                    {
                        case ReservationFilterStatusCode.Active:
                            filteredReserves = filteredReserves.Where(reserve =>
                                reserve.Status == ReserveStatus.New && reserve.EstimatedStartTime >= DateTime.Now);
                            break;

                        case ReservationFilterStatusCode.Late:
                            filteredReserves = filteredReserves.Where(reserve =>
                                reserve.Status == ReserveStatus.New && reserve.GuestsComingTime == null &&
                                reserve.EstimatedStartTime <= DateTime.Now);
                            break;

                        case ReservationFilterStatusCode.Start:
                            filteredReserves = filteredReserves.Where(reserve =>
                                reserve.Status == ReserveStatus.Started);
                            break;

                        case ReservationFilterStatusCode.Canceled:
                            filteredReserves = filteredReserves.Where(reserve =>
                                reserve.Status == ReserveStatus.Closed && reserve.CancelReason != null);
                            break;

                        case ReservationFilterStatusCode.Completed:
                            filteredReserves = filteredReserves.Where(reserve =>
                                reserve.Status == ReserveStatus.Closed && reserve.CancelReason == null);
                            break;
                    }

                    allReserves.AddRange(filteredReserves);
                }

                reserves = allReserves.Distinct().ToList();
            }

            return (reserves.ToList(), orders.ToList());
        }

        /// <summary>
        /// Creates a banquet in one edit session: an order on the requested tables with one guest
        /// named after the client, then the requested items and modifiers, then the banquet reserve
        /// bound to that order. Any exception is turned into a failure Response with code 400 and a
        /// null out reserve, so callers must check that reserve.
        /// </summary>
        public object CreateBanquet(Models.Reservation data, out IReserve newReserve)
        {
            try
            {
                OrderItemHelper.ValidateData(data);

                // For a time of 19:30 and a duration of 120, the window is 19:30–21:30 on the
                // requested date.
                var startDate = data.Date.Value.Date + data.Time.Value;
                var endDate = startDate.AddMinutes(data.Duration.Value);
                var duration = TimeSpan.FromMinutes(data.Duration.Value);

                // Orders.Any() is passed as the banquet flag, which only changes the error
                // wording.
                Validate(data.Orders.Any(), data.TablesIds, startDate, endDate);

                var editSession = PluginContext.Operations.CreateEditSession();
                var tables = PluginContext.Operations.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList();

                var cookingOrder = editSession.CreateOrder(tables);
                var cookingOrderGuest = editSession.AddOrderGuest(data.Client.Name, cookingOrder);

                foreach (var item in data.Orders.SelectMany(o => o.Items))
                {
                    // Each item is looked up by number among active menu products. An unknown
                    // number is logged and skipped rather than failing the whole banquet.
                    var product = PluginContext.Operations.GetHierarchicalMenu().Products
                        .FirstOrDefault(p => item.Number == p.Number && p.IsActive);
                    if (product == null)
                    {
                        _log.Warn($"Не удалось определить продукт {item.Number}");
                        continue;
                    }

                    // Quantity must have a value; if it is null, Value throws and the call returns
                    // the failure object.
                    var orderedItem = editSession.AddOrderProductItem(item.Quantity.Value, product, cookingOrder,
                        cookingOrderGuest);

                    foreach (var modificator in item.Modificators)
                    {
                        // The modifier id must parse as a Guid; a bad format throws and ends in
                        // the failure object.
                        var modificatorItem =
                            PluginContext.Operations.GetProductById(new Guid(modificator.Id));
                        editSession.AddOrderModifierItem(modificator.Quantity, modificatorItem, null, cookingOrder,
                            orderedItem);
                    }
                }

                editSession.ChangeEstimatedOrderGuestsCount(data.GuestCount.Value, cookingOrder);

                // GetOrCreateClient submits its own changes, so the client is saved even if the
                // banquet submit below fails.
                var banquetClient = GetOrCreateClient(data.Client, data.ServerTime);
                var reserve = editSession.CreateBanquet(startDate,
                    "Eda", banquetClient, tables);

                editSession.ChangeReserveDuration(duration, reserve);
                editSession.ChangeReserveGuestsCount(data.GuestCount.Value, reserve);

                if (data.WaiterId != null)
                    editSession.ChangeOrderWaiter(cookingOrder,
                        PluginContext.Operations.GetUserById(data.WaiterId.Value));
                if (!string.IsNullOrEmpty(data.Comment))
                    editSession.ChangeReserveComment(data.Comment, reserve);

                editSession.BindReserveToOrder(reserve, cookingOrder);

                // The submit result maps the session's draft order and reserve to their saved
                // versions.
                var submitResult = PluginContext.Operations.SubmitChanges(editSession, GetCredentials());

                submitResult.Get(cookingOrder);
                newReserve = submitResult.Get(reserve);

                return ConvertToResponse(data, newReserve, newReserve.Client);
            }
            catch (Exception ex)
            {
                newReserve = null;
                return new Response
                {
                    headers = new Headers()
                    {
                        method = "reservationCreated",
                        status = "failure",
                        Error = new Error
                        {
                            Code = 400,
                            Message = ex.Message
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Creates a plain reserve with no order. It fails early if none of the requested tables
        /// exist, then validates the window and ensures the client. Comment and guest count are set
        /// only when they are present. Errors give an anonymous failure object with a null out
        /// reserve; it has the same headers.Error shape as CreateBanquet's.
        /// </summary>
        public object CreateReserve(Models.Reservation data, out IReserve newReserve)
        {
            try
            {
                OrderItemHelper.ValidateData(data);

                var tables = PluginContext.Operations.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList();
                // The message lists every requested id, including those that were found.
                if (!tables.Any())
                    throw new Exception("Не найдены столы " + string.Join(", ", data.TablesIds));

                var startDate = data.Date.Value.Date + data.Time.Value;
                var endDate = startDate.AddMinutes(data.Duration.Value);
                var duration = TimeSpan.FromMinutes(data.Duration.Value);

                // Orders.Any() only affects the error wording; requested order items are not used
                // here.
                Validate(data.Orders.Any(), data.TablesIds, startDate, endDate);

                var editSession = PluginContext.Operations.CreateEditSession();

                var client = GetOrCreateClient(data.Client, data.ServerTime);
                var reserve = editSession.CreateReserve(startDate, "Eda", client, tables);

                if (!string.IsNullOrEmpty(data.Comment))
                    editSession.ChangeReserveComment(data.Comment, reserve);

                editSession.ChangeReserveDuration(duration, reserve);

                if (data.GuestCount.HasValue)
                    editSession.ChangeReserveGuestsCount(data.GuestCount.Value, reserve);

                var submitResult = PluginContext.Operations.SubmitChanges(editSession, GetCredentials());

                newReserve = submitResult.Get(reserve);

                return ConvertToResponse(data, newReserve, newReserve.Client);
            }
            catch (Exception ex)
            {
                newReserve = null;
                return new
                {
                    headers = new Headers()
                    {
                        method = "reservationCreated",
                        status = "failure",
                        Error = new Error
                        {
                            Code = 400,
                            Message = ex.Message
                        },
                        code = 400
                    }
                };
            }
        }

        /// <summary>
        /// Updates a reservation in a fixed order: status and type checks, order changes, client
        /// changes, then guest count, time, duration, comment and tables in one session. reserveId
        /// stays the original id unless the phone change forces a cancel and recreate, and then it
        /// points at the new reserve.
        /// </summary>
        public void UpdateReservation(IReserve reserve, EditReservation data, out Guid reserveId)
        {
            var clientUpdateNeedCancel = false;
            reserveId = reserve.Id;

            CheckStatus(reserve);
            if (reserve.IsBanquet)
            {
                if (data.Type == ReservationType.Reserve)
                {
                    throw new Exception("Не допускается преобразование, Банкета в Резерв");
                }
            }

            // A plain reserve turned into a banquet, or given items, gets a new order from
            // UpdateReserve. A banquet with items has its existing order edited by UpdateBanquet.
            // In any other case the order is left alone.
            if (!reserve.IsBanquet && (data.Type == ReservationType.Banquet || data.Orders.Any()))
                UpdateReserve(reserve, data);
            else if (data.Orders.Any())
                UpdateBanquet(reserve, data);

            // Re-read because UpdateReserve and UpdateBanquet submit their own sessions.
            reserve = _operations.GetReserveById(reserve.Id);

            if (data.Client != null)
            {
                try
                {
                    // Only the cancel signal is caught and remembered; any other exception leaves
                    // this method.
                    CheckAndUpdateClient(reserve, data.Client);
                }
                catch (NeedCancelReserveException ex)
                {
                    _log.Warn(ex.Message);
                    clientUpdateNeedCancel = true;
                }
            }

            var editSession = _operations.CreateEditSession();

            // Обновляем к-во гостей
            if (data.GuestCount != null)
            {
                // The count goes both to the reserve and, when one is bound, to its order's
                // estimated guest count.
                editSession.ChangeReserveGuestsCount(data.GuestCount.Value, reserve);
                if (reserve.Order != null)
                {
                    var order = _operations.GetOrderById(reserve.Order.Id);
                    editSession.ChangeEstimatedOrderGuestsCount(data.GuestCount.Value, order);
                }
            }

            // Обновляем время и продолжительность
            var estimationStartDate = reserve.EstimatedStartTime;
            var isTimeDiff = false;
            var isDurationDiff = false;
            var duration = reserve.Duration;
            var durationMinutes = (int) reserve.Duration.TotalMinutes;

            // Only the parts given are replaced. Moving an 18:00 reserve to Time 20:00 keeps its
            // date and sets isTimeDiff.
            if (data.Date != null || data.Time != null)
            {
                estimationStartDate = (data.Date ?? reserve.EstimatedStartTime.Date)
                                      + (data.Time ?? reserve.EstimatedStartTime.TimeOfDay);
                isTimeDiff = reserve.EstimatedStartTime != estimationStartDate;
            }

            if (data.Duration != null)
            {
                duration = TimeSpan.FromMinutes(data.Duration.Value);
                // Compared in whole minutes: a stored 90 with a requested 120 marks a change.
                isDurationDiff = durationMinutes != data.Duration.Value;
                durationMinutes = (int) duration.TotalMinutes;
            }

            var estimationEndDate = estimationStartDate.AddMinutes(durationMinutes);

            // Валидируем обновленные данные
            if (isTimeDiff || isDurationDiff || data.TablesIds.Any())
            {
                // Validation runs only when time, duration or tables change. It checks the new
                // tables, or the current ones if none were sent, and excludes this reserve's own
                // id so it cannot clash with itself.
                var tablesIds = data.TablesIds.Any()
                    ? data.TablesIds
                    : reserve.Tables.Select(t => t.Id).ToArray();

                Validate(reserve.IsBanquet, tablesIds, estimationStartDate, estimationEndDate, reserve.Id);

                // Start time and duration are always written together once validation passes.
                editSession.ChangeReserveEstimatedStartTime(estimationStartDate, reserve);
                editSession.ChangeReserveDuration(duration, reserve);
            }

            // Обновляем комментарий
            if (!string.IsNullOrEmpty(data.Comment))
                editSession.ChangeReserveComment(data.Comment, reserve);

            // Обновляем столики
            if (data.TablesIds.Any())
            {
                var tables = _operations.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList();
                editSession.ChangeReserveTables(tables, reserve);
            }

            // Re-read after submit so the recreate path below copies the saved state.
            if (editSession.HasChanges)
            {
                _operations.SubmitChanges(editSession, GetCredentials());
                reserve = _operations.GetReserveById(reserve.Id);
            }

            if (clientUpdateNeedCancel)
            {
                //Из-за того, что нельзя менять номер телефона гостя зарезервированного стола.
                reserve = _operations.GetReserveById(reserve.Id);
                // Snapshots the current reserve as a create request: client name and main phone,
                // start, duration, count, tables, waiter and bound order items. A missing comment
                // is replaced with a note that mentions the old reserve id.
                var reservation = new Models.Reservation
                {
                    Client = new Client
                    {
                        Name = reserve.Client.Name,
                        Phone = reserve.Client.Phones.FirstOrDefault(x => x.IsMain)?.Value
                    },
                    ServerTime = DateTime.UtcNow,
                    Date = reserve.EstimatedStartTime.Date,
                    Time = reserve.EstimatedStartTime.TimeOfDay,
                    Duration = (int) reserve.Duration.TotalMinutes,
                    GuestCount = reserve.GuestsCount,
                    TablesIds = reserve.Tables.Select(t => t.Id).ToArray(),
                    Comment = reserve.Comment ??
                              $"Создано новое бронирование на основании брони {reserveId}",
                    WaiterId = reserve.Order?.Waiter?.Id,
                    Type = reserve.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve,
                    Orders = reserve.Order != null
                        ? new[]
                        {
                            new ReservationOrder
                            {
                                // Amounts are cast to int, so a fractional amount such as 1.5
                                // becomes 1.
                                Items = reserve.Order.Items.OfType<IOrderProductItem>().Select(x =>
                                    new OrderItem
                                    {
                                        Number = x.Product.Number,
                                        Quantity = (int) x.Amount,
                                        Modificators = x.AssignedModifiers.Select(m => new Modificator
                                        {
                                            Id = m?.Product.Id.ToString(),
                                            Quantity = (int) m.Amount
                                        }).ToArray()
                                    }).ToArray()
                            }
                        }
                        : Array.Empty<ReservationOrder>()
                };

                // The cancel happens before the replacement is created, so if the create fails the
                // old reserve stays cancelled. CreateBanquet and CreateReserve return a failure
                // object instead of throwing, and leave the out reserve null in that case: the
                // update then fails with that object's error.
                _operations.CancelReserve(reserve, ReserveCancelReason.Other, GetCredentials());

                object created;
                IReserve recreated;
                // The path is chosen by whether any order items were copied, not by Type.
                if (reservation.Orders.Any())
                {
                    created = CreateBanquet(reservation, out recreated);
                }
                else
                {
                    created = CreateReserve(reservation, out recreated);
                }
                // The message is read from the failure object by the JSON path
                // headers.Error.Message, which both failure shapes contain.
                reserveId = recreated?.Id ?? throw new Exception(JObject.FromObject(created).SelectToken("headers.Error.Message")?.ToString());
            }
        }

        /// <summary>
        /// Gives a reserve an order and binds them. The order uses the requested tables, or the
        /// reserve's own if none were sent, and one guest named after the incoming client or,
        /// failing that, the current one. Every item not marked Delete is added. The order's
        /// estimated guest count is taken from the reserve's current count.
        /// </summary>
        private void UpdateReserve(IReserve reserve, EditReservation data)
        {
            var editSession = _operations.CreateEditSession();
            var tables = _operations.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList();
            if (!data.TablesIds.Any())
                tables = reserve.Tables.ToList();

            var cookingOrder = editSession.CreateOrder(tables);
            var client = reserve.Client;

            var cookingOrderGuest = editSession.AddOrderGuest(data.Client?.Name ?? client.Name, cookingOrder);

            foreach (var item in data.Orders.SelectMany(o => o.Items))
            {
                // A new order has nothing to delete, so Delete items are skipped.
                if (item.Delete)
                    continue;

                var product = _operations.GetHierarchicalMenu().Products.FirstOrDefault(p => item.Number == p.Number && p.IsActive);
                if (product == null)
                {
                    _log.Warn($"Не удалось определить продукт {item.Number}");
                    continue;
                }

                var orderedItem = editSession.AddOrderProductItem(item.Quantity, product, cookingOrder,
                    cookingOrderGuest);

                foreach (var modificator in item.Modificators)
                {
                    var modificatorItem = _operations.GetProductById(new Guid(modificator.Id));
                    editSession.AddOrderModifierItem(modificator.Quantity, modificatorItem, null, cookingOrder,
                        orderedItem);
                }
            }

            if (!string.IsNullOrEmpty(data.Comment))
                editSession.ChangeReserveComment(data.Comment, reserve);

            editSession.BindReserveToOrder(reserve, cookingOrder);

            if (data.WaiterId != null)
                editSession.ChangeOrderWaiter(cookingOrder,
                    _operations.GetUserById(data.WaiterId.Value));

            editSession.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, cookingOrder);

            var submitResult = _operations.SubmitChanges(editSession, GetCredentials());

            submitResult.Get(cookingOrder);
        }

        /// <summary>
        /// Edits the banquet's existing order in one session. Items that are not deleted are
        /// matched by product number. A match gets its amount and positive modifier amounts
        /// changed; no match adds the product to the guest named after the reserve's client. Items
        /// marked Delete remove the first item with that number. It submits only when something
        /// changed.
        /// </summary>
        private void UpdateBanquet(IReserve reserve, EditReservation data)
        {
            var order = _operations.GetOrderById(reserve.Order.Id);
            var editSession = _operations.CreateEditSession();

            if (data.WaiterId != null)
                editSession.ChangeOrderWaiter(order,
                    _operations.GetUserById(data.WaiterId.Value));

            foreach (var item in data.Orders.SelectMany(o => o.Items))
            {
                if (!item.Delete)
                {
                    // Only the first item with that product number is matched.
                    var existItem = order.Items.OfType<IOrderProductItem>()
                        .FirstOrDefault(x => x.Product.Number == item.Number);
                    if (existItem != null)
                    {
                        // A quantity of zero or less leaves the amount unchanged.
                        if (item.Quantity > 0)
                            editSession.ChangeOrderCookingItemAmount(item.Quantity,
                                existItem, order);

                        foreach (var mod in item.Modificators)
                        {
                            if (mod.Quantity > 0)
                            {
                                // Modifiers are matched by product id, parsed from the request
                                // string.
                                var existMod = existItem.AssignedModifiers.FirstOrDefault(x => x.Product.Id == new Guid(mod.Id));
                                editSession.ChangeOrderModifierItemAmount(mod.Quantity, order,
                                    existItem, existMod);
                            }
                        }
                    }
                    else
                    {
                        var client = reserve.Client;
                        var product = _operations.GetHierarchicalMenu().Products.FirstOrDefault(p => item.Number == p.Number && p.IsActive);
                        if (product == null)
                        {
                            _log.Warn($"Не удалось определить продукт {item.Number}");
                            continue;
                        }

                        // Picks the order guest whose name equals the client's; null if there is
                        // none.
                        var cookingOrderGuest = order.Guests.FirstOrDefault(x => x.Name == client.Name);
                        var orderedItem =
                            editSession.AddOrderProductItem(item.Quantity, product, order, cookingOrderGuest);
                        foreach (var modificator in item.Modificators)
                        {
                            var modificatorItem =
                                _operations.GetProductById(new Guid(modificator.Id));
                            editSession.AddOrderModifierItem(modificator.Quantity,
                                modificatorItem, null, order, orderedItem);
                        }
                    }
                }
                else
                {
                    var existItem = order.Items.OfType<IOrderProductItem>()
                        .FirstOrDefault(x => x.Product.Number == item.Number);
                    editSession.DeleteOrderItem(order, existItem);
                }
            }

            if (editSession.HasChanges)
                _operations.SubmitChanges(editSession, GetCredentials());
        }

        /// <summary>
        /// Authenticates with the PIN on every call, so each operation gets a new credentials
        /// object.
        /// </summary>
        private ICredentials GetCredentials()
        {
            return _operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
        }

        /// <summary>
        /// Builds the get_tables_status reply: one row per table for each reserve and each
        /// standalone order, grouped by section name. A reserve on two tables gives two rows.
        /// Reserve rows carry the reserve's bound order, and order rows have a null reserve.
        /// </summary>
        public object FilteredOrders(Filter filter)
        {
            var (reserves, orders) = GetReserves(filter);

            // Rows are grouped by section name, so sections sharing a name are merged into one
            // group.
            var result = reserves.SelectMany(r => r.Tables.Select(t => new {table = t, order = r.Order, reserve = r}))
                .Concat(orders.SelectMany(o => o.Tables.Select(t => new {table = t, order = o, reserve = default(IReserve)})))
                .GroupBy(x => x.table.RestaurantSection.Name)
                .Select((section) =>
                    new
                    {
                        SectionName = section.Key,
                        tables = section.Select(x => new
                        {
                            tableId = x.table?.Id,
                            tableNumber = x.table?.Number,
                            reservationId = x.reserve?.Id,
                            type = x.reserve == null
                                ? (ReservationType?) null
                                : x.reserve.IsBanquet
                                    ? ReservationType.Banquet
                                    : ReservationType.Reserve,
                            dateTime = x.reserve?.EstimatedStartTime
                                .FormatIsoDateTimeWithOffset(MineNor.offset),
                            date = x.reserve?.EstimatedStartTime.ToString("yyyy-MM-dd"),
                            time = x.reserve?.EstimatedStartTime.FormatIsoTimeWithOffset(MineNor.offset),
                            status = x.reserve?.CancelReason,
                            openTime = x.order?.OpenTime,
                            openTimeClient = x.order?.OpenTime.FormatIsoTimeWithOffset(MineNor.offset),
                            openTimeClientDay = x.order?.OpenTime.ToString("yyyy-MM-dd"),
                            closeTimeDay = x.order?.CloseTime,
                            orderStatus = x.order?.Status,
                            orderId = x.order?.Id,
                            printed = x.order?.FiscalChequeNumbers?.Any() ?? false,
                            waiterId = x.order?.Waiter?.Id,
                            waiter = x.order?.Waiter?.Name,
                            orderPayments = x.order?.WasPrepaid == true
                                ? x.order?.Payments.Where(p => p.IsPrepay)
                                    .Select(p => new {sum = p.Sum, paytypeCode = p.OrganizationDetailsInfo?.Code})
                                    .ToArray()
                                : null,
                            cashierId = x.order?.Waiter?.Id,
                            cashierName = x.order?.Waiter?.Name,
                            fullSum = x.order?.FullSum ?? 0,
                            resultSum = x.order?.ResultSum ?? 0,
                            discountsSum = (x.order?.FullSum ?? 0) - (x.order?.ResultSum ?? 0),
                            guestCount = x.reserve?.GuestsCount ?? x.order?.Guests?.Count,
                            reservationStatus = x.reserve?.Status.ToString(),
                            guests =
                                x.reserve?.Client != null
                                    ? new
                                    {
                                        name = x.reserve.Client?.Name,
                                        phones = x.reserve.Client?.Phones,
                                        birthday = x.reserve.Client?.BirthDate?.ToString("yyyy-MM-dd"),
                                        gender = x.reserve.Client?.Gender,
                                        notes = x.reserve.Client?.Comment
                                    }
                                    : (object) (_guestService.GetGuests(x.order?.CustomerIds)
                                             ?? Array.Empty<object>())
                        }).ToArray()
                    })
                .ToArray();

            // Rows show prepay payments only when the order was prepaid. The cashier fields repeat
            // the waiter. guestCount takes the reserve's count, then the order's guest count.
            // guests shows the reserve's client, or otherwise the guests looked up by the order's
            // customer ids, or an empty array.
            return new
            {
                headers = new
                {
                    method = "get_tables_status",
                    timestamp = OrderItemHelper.GenerateTimestamp(),
                    status = "success"
                },
                response = result
            };
        }
    }
}
