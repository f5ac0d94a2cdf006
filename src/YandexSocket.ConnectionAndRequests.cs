/*
 * Keeps one WebSocket connection to the server, authorised by a header token, and turns the JSON
 * messages it receives into reservation and banquet operations in the front API. InitAsync reads a
 * setting to choose between the managed client in ws and the native client in ws_native. It
 * connects, then starts the matching receive loop without awaiting it. Each loop joins text frames
 * until the end of a message and hands the text to HandleMessageAsync. When its socket is not
 * open, a loop waits, starts InitAsync again and ends, so the new loop takes over. The shared
 * source token stops the loops and is cancelled in Dispose. UpdateReservation applies an edit to
 * an existing reserve through one edit session and may cancel the reserve and create a
 * replacement.
 */
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Resto.Front.Api;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Models;
using System.Linq;
using Newtonsoft.Json.Linq;
using System;
using Resto.Front.Api.MineNor.Properties;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Enums;
using System.Collections;
using System.Collections.Generic;
using System.Net.WebSockets;
using Resto.Front.Api.Data.Organization.Sections;
using System.Net.WebSockets.Managed;
using Resto.Front.Api.MineNor.CustomExtensions;

namespace Resto.Front.Api.MineNor
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Created once and never recreated, so once Dispose cancels it, its token stays cancelled
        /// for this object's lifetime. The token is passed to ConnectAsync, CloseAsync, SendAsync
        /// and both receive loops.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();

        /// <summary>
        /// InitAsync fills only the client selected by Settings.Default.use_native_websocket at the
        /// time of that call, so the other field can stay null.
        /// </summary>
        private System.Net.WebSockets.Managed.ClientWebSocket ws;
        private System.Net.WebSockets.ClientWebSocket ws_native;
        /// <summary>
        /// Sent back as ApiVersion and compared with "1.0" in HandleMessageAsync to choose the
        /// older payload handling. Nothing in this file changes it from "2.0".
        /// </summary>
        private string last_version = "2.0";
        private string server;
        private string pos_id;

        private string token;
        private string license_id;

        /// <summary>
        /// Closes whichever clients exist, disposes them and nulls the fields, then cancels the
        /// shared token. CloseAsync is started before source.Cancel, so the close request receives
        /// a token that is not yet cancelled.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (ws != null)
                {
                    // A close frame can only be sent in these states; in any other state the
                    // client goes straight to Dispose.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        try
                        {
                            ws.CloseAsync(WebSocketCloseStatus.Empty, "", source.Token).LogExceptions();
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"Ошибка при закрытии сокета: {ex.Message}");
                        }
                    }
                    ws.Dispose();
                    // Nulling the field makes a second Dispose call skip this block, and makes the
                    // ?.Dispose in InitAsync a no-op.
                    ws = null;
                }
                
                if (ws_native != null)
                {
                    if (ws_native.State == WebSocketState.Open || ws_native.State == WebSocketState.CloseReceived)
                        ws_native.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.Empty, "", source.Token).LogExceptions();
                    ws_native.Dispose();
                    ws_native = null;
                }
                // Cancelling last ends the receive loops at their next
                // ThrowIfCancellationRequested or pending ReceiveAsync. Their token comes from
                // this source through InitAsync.
                source.Cancel();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Only stores the connection parameters; nothing connects until InitAsync is called.
        /// </summary>
        public YandexSocket(string server, string pos_id, string license_id, string token)
        {
            PluginContext.Log.Info($"Start socket");
            this.server = server;
            this.pos_id = pos_id;
            this.token = token;
            this.license_id = license_id;
        }

        /// <summary>
        /// Returns true on every path, even when the connect fails; failure is only logged and
        /// shown to the operator. The receive loop starts anyway, sees a socket that is not open,
        /// sleeps 30 s plus the 1 s in its finally, and calls InitAsync again. This gives a retry
        /// roughly every 31 s.
        /// </summary>
        internal async Task<bool> InitAsync()
        {
            PluginContext.Log.Info($"Init start");
            if (Settings.Default.use_native_websocket)
            {
                try
                {
                    // A ClientWebSocket instance can be connected only once, so every attempt
                    // disposes the previous instance and builds a fresh one.
                    ws_native?.Dispose();
                    ws_native = new System.Net.WebSockets.ClientWebSocket();

                    ws_native.Options.SetRequestHeader("Authorization", token);
                    // 1024 * 64 = 65536 bytes, the same size as the receive buffer in
                    // ReceiveNativeTaskAsync. Longer messages arrive as several receives.
                    ws_native.Options.SetBuffer(1024 * 64, 1024 * 64);
                    ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                    // The values go into the query unescaped. For a server S, pos_id 7 and license
                    // L, the URI is S?pos_id=7&license_uid=L.
                    var uri = new Uri(string.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id));
                    PluginContext.Log.Info(uri.ToString());
                    // Awaited, so the success notification appears only after a completed
                    // handshake; a failure jumps to the catch below.
                    await ws_native.ConnectAsync(uri, source.Token);
                    PluginContext.Operations.AddNotificationMessage("Яндекс.Еда: Соединение установлено", "YandexEda",
                        new TimeSpan?());
                    PluginContext.Log.Info("State: " + ws_native.State.ToString());
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Соединение не установлено. Обратитесь к администратору", "YandexEda",
                        new TimeSpan?());
                }

                try
                {
                    // Not awaited, so InitAsync returns as soon as the loop is started.
                    // LogExceptions handles a later fault of the task. The surrounding catch only
                    // sees exceptions thrown synchronously before the loop's first await.
                    ReceiveNativeTaskAsync(source.Token).LogExceptions();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }

                return true;
            }
            // Same sequence as the native branch, but using the managed client and a larger
            // buffer.
            try
            {
                ws?.Dispose();
                ws = new System.Net.WebSockets.Managed.ClientWebSocket();
                
                ws.Options.SetRequestHeader("Authorization", token);
                // 4096000 bytes, matching the per-iteration receive buffer in ReceiveTaskAsync, so
                // most messages fit in one receive.
                ws.Options.SetBuffer(4096000, 4096000);
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                var uri = new Uri(string.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id));
                PluginContext.Log.Info(uri.ToString());
                await ws.ConnectAsync(uri, source.Token);
                PluginContext.Operations.AddNotificationMessage("Яндекс.Еда: Соединение установлено", "YandexEda",
                    new TimeSpan?());
                PluginContext.Log.Info("State: " + ws.State.ToString());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Соединение не установлено. Обратитесь к администратору", "YandexEda",
                    new TimeSpan?());
            }

            try
            {
                ReceiveTaskAsync(source.Token).LogExceptions();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            return true;
        }

        /// <summary>
        /// Every 30 s, checks the managed client and starts ConnectAsync when it is not open,
        /// without waiting for the result. The empty catch swallows synchronous errors, including a
        /// null ws, and the loop keeps going. It ends only through the OperationCanceledException
        /// thrown for the passed token. Because Thread.Sleep blocks the calling thread,
        /// cancellation can take up to 30 s to be noticed.
        /// </summary>
        public void Ping(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (ws.State != WebSocketState.Open)
                        ws.ConnectAsync(new Uri(string.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id)),
                            source.Token);
                }
                catch
                {
                }

                Thread.Sleep(30000);
            }
        }
        
        /// <summary>
        /// Same loop as Ping, applied to the native client.
        /// </summary>
        public void PingNative(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (ws_native.State != System.Net.WebSockets.WebSocketState.Open)
                        ws_native.ConnectAsync(
                            new Uri(string.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id)),
                            source.Token);
                }
                catch
                {
                }

                Thread.Sleep(30000);
            }
        }

        /// <summary>
        /// text lives outside the loop so that fragments of one message accumulate across
        /// iterations. For example, a frame {"ty with EndOfMessage false followed by pe":"ping"}
        /// with EndOfMessage true yields the whole JSON, which then goes to HandleMessageAsync.
        /// Each iteration reads at most one frame.
        /// </summary>
        public async Task ReceiveTaskAsync(CancellationToken token)
        {
            var text = "";
            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    PluginContext.Log.Info("Socket state: " + ws.State.ToString());
                    // continue still runs the finally block, so a connecting socket is polled
                    // about once a second.
                    if (ws.State == WebSocketState.Connecting) continue;
                    var buffer = new ArraySegment<byte>(new byte[4096000]);
                    // Starts InitAsync, which replaces the client and starts a new receive loop,
                    // then breaks so that this loop ends instead of running alongside the new one.
                    if (ws.State != WebSocketState.Open)
                    {
                        Thread.Sleep(30000);
                        PluginContext.Log.Info("Reconnect");
                        InitAsync().LogExceptions();
                        break;
                    }

                    if (ws.State == WebSocketState.Open)
                    {
                        // Waits for the next frame. Cancelling the token surfaces as an
                        // OperationCanceledException, which is caught below and ends the loop.
                        var result = await ws.ReceiveAsync(buffer, token);
                        PluginContext.Log.Info("Result type: " + result.MessageType.ToString());
                        // Binary and close frames are only logged. After a close frame the state
                        // is no longer Open, so the next iteration takes the reconnect path.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // Only the first result.Count bytes hold the frame, so only those are
                            // decoded and appended.
                            text += Encoding.UTF8.GetString(buffer.Take(result.Count).ToArray());
                            PluginContext.Log.Info("Receive: (" + result.EndOfMessage.ToString() + "): " + text);
                            if (result.EndOfMessage)
                            {
                                await HandleMessageAsync(text);
                                // The buffer is cleared after handling the message; if handling
                                // throws, the catch below clears it.
                                text = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception ex)
                {
                    // Socket errors and exceptions from HandleMessageAsync, such as a bad Msg_id,
                    // log only their message. The partial text is dropped and the loop keeps
                    // receiving.
                    PluginContext.Log.Error(ex.Message);
                    text = "";
                }
                finally
                {
                    // Runs after every iteration, including on break and continue, so a successful
                    // receive is also followed by a 1 s pause.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Mirrors ReceiveTaskAsync for the native client with a 65536-byte buffer. A 100 000-byte
        /// message therefore arrives in at least two receives, and all but the last have
        /// EndOfMessage false.
        /// </summary>
        public async Task ReceiveNativeTaskAsync(CancellationToken token)
        {
            var text = "";
            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    PluginContext.Log.Info("Socket state: " + ws_native.State.ToString());
                    if (ws_native.State == System.Net.WebSockets.WebSocketState.Connecting) continue;
                    var buffer = new ArraySegment<byte>(new byte[1024 * 64]);
                    if (ws_native.State != System.Net.WebSockets.WebSocketState.Open)
                    {
                        Thread.Sleep(30000);
                        PluginContext.Log.Info("Reconnect");
                        InitAsync().LogExceptions();
                        break;
                    }

                    if (ws_native.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        var result = await ws_native.ReceiveAsync(buffer, token);
                        PluginContext.Log.Info("Result type: " + result.MessageType.ToString());
                        if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Text)
                        {
                            text += Encoding.UTF8.GetString(buffer.Take(result.Count).ToArray());
                            PluginContext.Log.Info("Receive: (" + result.EndOfMessage.ToString() + "): " + text);
                            if (result.EndOfMessage)
                            {
                                await HandleMessageAsync(text);
                                text = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    text = "";
                }
                finally
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Parses the envelope and chooses a branch by Type. Reserve branches read the Payload,
        /// converting it back to a JSON string and deserialising it again into the payload type.
        /// Exceptions not caught here propagate to the receive loop, which logs them.
        /// </summary>
        public async Task HandleMessageAsync(string text)
        {
            var message = JsonConvert.DeserializeObject<WebsocketMessage>(text);
            switch (message.Type)
            {
                // Replies with a fixed pong JSON as a single complete text frame; no other state
                // changes.
                case "ping":
                {
                    // The pong goes out on the socket in use, chosen by the same setting as in InitAsync.
                    await (Settings.Default.use_native_websocket ? (WebSocket)ws_native : ws).SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"type\": \"pong\"}")), WebSocketMessageType.Text,
                        true, source.Token);
                    break;
                }
                // Yandex.Eda send reserv
                case "alter_reserve_orders":
                {
                    // Guid.Parse throws a FormatException for a Msg_id that is not a GUID, and
                    // handling stops before the payload is read.
                    var _answer = new Answer
                    {
                        msg_id = Guid.Parse(message.Msg_id),
                        Payload = new AnswerPayload
                        {
                            Result = "Success",
                            ApiVersion = last_version
                        }
                    };

                    var o = JsonConvert.DeserializeObject<AlterReserveOrdersPayload>(message.Payload.ToString());
                    // Only under API version "1.0" are Create actions with a status other than
                    // Confirmed ignored; with last_version at "2.0" this return is not taken.
                    if (last_version == "1.0" && o.ActionType == CrudType.Create &&
                        o.Fields.Status != ReserveStatus.Confirmed) return;             
                    // Create alter_reserve_orders
                    if (o.ActionType == CrudType.Create)
                    {
                        // Create passes the order id, public reference and status as an int.
                        YandexEdaFront.AlterReserveOrders(o.Fields.OrderId, o.Fields.PublicReference,
                            (int)o.Fields.Status);
                        break;
                    }

                    // Delete alter_reserve_orders

                    if (o.ActionType == CrudType.Delete)
                    {
                        // Delete is recorded as a status change to Cancelled rather than a
                        // removal.
                        YandexEdaFront.UpdateReserveOrderStatus(o.Fields.OrderId,
                            (int)ReserveStatus.Cancelled);
                        break;
                    }

                    // Update alter_reserve_orders
                    YandexEdaFront.UpdateReserveOrderStatus(o.Fields.OrderId,
                        (int)o.Fields.Status);

                    break;
                }
                // The checks run in order: Create with Confirmed status creates, then Delete,
                // Cancelled or Failed changes the owner status, and anything else edits. A Create
                // whose status is not Confirmed therefore falls through to the later checks and,
                // unless it is Cancelled or Failed, to the edit path.
                case "alter_reserve":
                {
                    var _answer = new Answer
                    {
                        msg_id = Guid.Parse(message.Msg_id),
                        Payload = new AnswerPayload
                        {
                            Result = "Success",
                            ApiVersion = last_version
                        }
                    };
                    try
                    {
                        // ActionType and Status are read with .Value, so a payload missing either
                        // throws InvalidOperationException. The catch below does not handle that
                        // exception, so it reaches the receive loop.
                        var o = JsonConvert.DeserializeObject<AlterReservePayload>(message.Payload.ToString());
                        // Create alter_reserve
                        if (o.ActionType.Value == CrudType.Create && o.Fields.Status.Value == ReserveStatus.Confirmed)
                        {
                            ArrayList arrayList;
                            // Version 1.0 or an empty customer list leads to an empty list;
                            // otherwise the clients are looked up by id.
                            if (last_version == "1.0" ||
                                o.Fields.CustomerIds == null ||
                                o.Fields.CustomerIds.Count == 0) arrayList = new ArrayList();
                            else
                                arrayList = (ArrayList)PluginContext.Operations.GetClientsById(o.Fields.CustomerIds);

                            // For version 1.0, the guest is a single object[] of name, phones and
                            // three nulls; later versions use GetGuests. Time is parsed with
                            // TimeSpan.Parse, so "19:30" becomes 19 h 30 min. Table numbers are
                            // turned into strings and matched against front tables, and a missing
                            // WaiterId gives null.
                            await CreateReservationAsync(new Resto.Front.Api.MineNor.Models.Reservation
                            {
                                Duration = o.Fields.Duration,
                                Comment = o.Fields.Comment,
                                ExternalGuests = last_version == "1.0" ? new[]
                                        {
                                            new object[] {o.Fields.Customer.Name, o.Fields.Customer.PhonesArr, null, null, null}
                                        }
                                        :
                            // Если версия 2.0 и больше, то берем полную информацию
                                GetGuests(o.Fields.CustomerIds),
                                GuestCount = o.Fields.GuestCount.Value,
                                PublicReference = o.Fields.PublicReference,
                                Date = o.Fields.Date.Value,
                                Time = TimeSpan.Parse(o.Fields.Time),
                                Orders = GetReservationOrders(null, o),
                                TablesIds = o.Fields.TableNumbers == null
                                    ? new Guid[0]
                                    : GetTablesIds(o.Fields.TableNumbers.Select(p => p.ToString())),
                                ServerTime = DateTime.Parse(o.Fields.ServerTime),
                                Type = GetReservationType(o),
                                WaiterId = o.Fields.WaiterId == null ? (Guid?)null : new Guid(o.Fields.WaiterId)
                            }).LogExceptions();

                            break;
                        }

                        // Delete alter_reserve

                        if (o.ActionType.Value == CrudType.Delete || o.Fields.Status.Value == ReserveStatus.Cancelled ||
                            o.Fields.Status.Value == ReserveStatus.Failed)
                        {
                            // Only the reserve Id from the payload is passed, together with the
                            // fixed code 2.
                            YandexEdaFront.UpdateReserveOwnerStatus(o.Fields.Id, 2);
                            break;
                        }

                        // Update alter_reserve
                        var order = GetReservationOrders(o.Fields.Id, o).FirstOrDefault();

                        // Fields absent from the payload stay null, so the edit changes only what
                        // the payload carries. A missing Date or Time gives null, a missing
                        // Customer gives a null name and phone, missing table numbers give an
                        // empty array, and at most one order is passed. new Guid(o.Fields.Id)
                        // throws for an Id that is not a GUID.
                        await UpdateReservationAsync(new Resto.Front.Api.MineNor.Models.EditReservation
                        {
                            Client = new Models.Client
                            {
                                Name = o.Fields.Customer?.Name,
                                Phone = o.Fields.Customer?.PhonesArr?.Join()
                            },
                            Comment = o.Fields.Comment,
                            Date = string.IsNullOrWhiteSpace(o.Fields.Date?.ToString()) != false
                                ? new DateTime?()
                                : o.Fields.Date.Value,
                            Duration = o.Fields.Duration,
                            ExternalReserveId = new Guid(o.Fields.Id),
                            GuestCount = o.Fields.GuestCount,
                            Time = o.Fields.Time == null ? (TimeSpan?)null : TimeSpan.Parse(o.Fields.Time),
                            PublicReference = o.Fields.PublicReference,
                            TablesIds = o.Fields.TableNumbers == null
                                ? new Guid[0]
                                : GetTablesIds(o.Fields.TableNumbers.Select(p => p.ToString())),
                            Type = GetReservationType(o),
                            Orders = order == null
                                ? Array.Empty<EditOrder>()
                                : new[]
                                {
                                    order
                                }
                        }).LogExceptions();

                        break;
                    }
                    catch (NeedCancelException)
                    {
                        // Ends handling without logging and without running the remaining steps.
                        return;
                    }
                }

                default:
                {
                    // Unknown types are logged along with the full message text and are otherwise
                    // ignored.
                    PluginContext.Log.Error($"Неизвестный тип данных {message.Type} {text}");
                    break;
                }
            }
        }

        /// <summary>
        /// Matches on the string form of each table number, so numbers with no matching table are
        /// dropped. For example, ["3","12"] with tables 3 and 5 gives one id. Empty input gives an
        /// empty array.
        /// </summary>
        private static Guid[] GetTablesIds(IEnumerable<string> tableNumbers)
        {
            var numbers = tableNumbers.ToList();
            return PluginContext.Operations.GetTables(false)
                .Where(t => numbers.Contains(t.Number.ToString()))
                .Select(t => t.Id)
                .ToArray();
        }

        //дополняем информацию о госте (необходимо для >= 2.0)
        private object[] GetGuests(IReadOnlyList<Guid> customerIds)
        {
            // Each guest becomes an anonymous object with name, phones, birthday as yyyy-MM-dd,
            // sex and comment. A null client yields an object whose fields are all null.
            var guests = new List<object>();
            if (customerIds == null || !customerIds.Any())
                return guests.ToArray();
            foreach (var customerId in customerIds)
                try
                {
                    var client = PluginContext.Operations.GetClientById(customerId);
                    guests.Add(new
                        { name = client?.Name, phones = client?.Phones, birthday = client?.BirthDate?.ToString("yyyy-MM-dd"), sex = client?.Gender, comment = client?.Comment});

                }
                catch (Exception e)
                {
                    // A failed lookup skips only that id, so the result can hold fewer guests than
                    // there are ids.
                    PluginContext.Log.Error($"Не удалось найти гостя {customerId} ошибка {e.ToString()}");
                }

            return guests.ToArray();
        }

        /// <summary>
        /// The order of steps matters. The banquet status is checked first, then a
        /// banquet-to-reserve conversion is refused, the client is updated, and the reserve is
        /// re-read. After that the orders are handled, field changes are collected in one edit
        /// session and submitted, and a flagged conflict finally cancels the reserve and recreates
        /// it. reserveId returns the original id, or the replacement's id when the reserve was
        /// recreated.
        /// </summary>
        public void UpdateReservation(IReserve reserve, Resto.Front.Api.MineNor.Models.EditReservation data,
            out Guid reserveId)
        {
            var operations = PluginContext.Operations;
            var log = PluginContext.Log;
            var haveToCancelReserve = false;
            reserveId = reserve.Id;
            if (reserve.IsBanquet)
                CheckStatus(reserve);
            if (reserve.IsBanquet && data.Type == ReservationType.Reserve)
                throw new Exception("Не допускается преобразование, Банкета в Резерв");

            // A NeedCancelReserveException does not stop the edit; every change below is still
            // applied to the current reserve before it is cancelled at the end.
            if (data.Client != null)
                try
                {
                    CheckAndUpdateClient(reserve, data.Client);
                }
                catch (NeedCancelReserveException e)
                {
                    log.Warn(e.Message);
                    haveToCancelReserve = true;
                }

            // Re-read by id so that the following steps work on the reserve's current state rather
            // than the object passed in.
            reserve = operations.GetReserveById(reserve.Id);
            // A plain reserve goes to UpdateReserve when the request makes it a banquet or carries
            // orders. A banquet with orders goes to UpdateBanquet. Otherwise neither is called.
            if (!reserve.IsBanquet && (data.Type == ReservationType.Banquet ||
                data.Orders.Any()))
                UpdateReserve(reserve, data);
            else if (data.Orders.Any()) UpdateBanquet(reserve, data);
            // Changes are only collected here; nothing reaches the reserve until SubmitChanges.
            var editSession = operations.CreateEditSession();
            if (data.GuestCount.HasValue)
            {
                // The new guest count is applied to the reserve and also to the estimated guest
                // count of its order, when one exists.
                editSession.ChangeReserveGuestsCount(data.GuestCount.Value, reserve);
                if (reserve.Order != null)
                {
                    var order = operations.GetOrderById(reserve.Order.Id);
                    editSession.ChangeEstimatedOrderGuestsCount(data.GuestCount.Value, order);
                }
            }

            var dateTime = reserve.EstimatedStartTime;
            var flag1 = false;
            var flag2 = false;
            var timeSpan2 = reserve.Duration;
            var totalMinutes = (int)timeSpan2.TotalMinutes;
            DateTime? date;
            TimeSpan? time;

            // Missing parts come from the current start. For a reserve on day D at 18:00, a
            // request with Time 19:30 and no Date gives D at 19:30, and flag1 becomes true.
            if (data.Date.HasValue || data.Time.HasValue)
            {
                date = data.Date;
                var str = date.HasValue ? date.GetValueOrDefault() : reserve.EstimatedStartTime.Date;
                time = data.Time;
                var timeOfDay = time.HasValue ? time.GetValueOrDefault() : reserve.EstimatedStartTime.TimeOfDay;
                dateTime = str.Add(timeOfDay);
                flag1 = reserve.EstimatedStartTime != dateTime;
            }

            // Inside this branch Duration has a value, so flag2 is true exactly when the minutes
            // differ. A current duration of 120 with a requested 90 gives true, and totalMinutes
            // becomes 90.
            if (data.Duration.HasValue)
            {
                timeSpan2 = TimeSpan.FromMinutes((double)data.Duration.Value);
                var num = totalMinutes;
                var nullable1 = data.Duration;
                var valueOrDefault = nullable1.GetValueOrDefault();
                flag2 = !(num == valueOrDefault & nullable1.HasValue);
                totalMinutes = (int)timeSpan2.TotalMinutes;
            }

            // End of the reserve: 19:30 plus 90 minutes gives 21:00.
            var date1 = dateTime.AddMinutes(totalMinutes);
            // Validation and the time changes run only when the start or the duration changed. The
            // requested tables are checked if given, otherwise the reserve's current tables.
            if (flag1 | flag2)
            {
                var tablesIds = data.TablesIds.Any()
                    ? data.TablesIds
                    : reserve.Tables.Select(t => t.Id).ToArray();

                Validate(reserve.IsBanquet, tablesIds, dateTime, date1, new Guid?());
                editSession.ChangeReserveEstimatedStartTime(dateTime, reserve);
                editSession.ChangeReserveDuration(timeSpan2, reserve);
            }

            // A null or empty comment leaves the existing comment unchanged.
            if (!string.IsNullOrEmpty(data.Comment))
                editSession.ChangeReserveComment(data.Comment, reserve);
            if (data.TablesIds.Any())
            {
                // Only ids that match a front table are kept; unknown ids are ignored.
                var list = operations.GetTables(false).Where(t => data.TablesIds.Contains(t.Id)).ToList();
                editSession.ChangeReserveTables(list, reserve);
            }

            if (editSession.HasChanges)
            {
                log.Info("Submitting changes for reserve edit");
                operations.SubmitChanges(editSession, GetCredentials());
                // Re-read after submitting so the replacement below copies the saved values.
                reserve = operations.GetReserveById(reserve.Id);
            }

            if (!haveToCancelReserve) return;
            reserve = operations.GetReserveById(reserve.Id);
            log.Info("Пытаемся создать новое бронирование взамен существующего из-за конфликта по телефону");
            // The replacement copies the saved reserve: the main phone, start, duration, guests,
            // tables, waiter and type. When the reserve has no comment, a default comment naming
            // the old reserve id is used.
            var reservation = new Resto.Front.Api.MineNor.Models.Reservation
            {
                Client = new Models.Client
                {
                    Name = reserve.Client.Name,
                    Phone = reserve.Client.Phones.FirstOrDefault(x => x.IsMain)?.Value
                },
                ServerTime = DateTime.UtcNow,
                Date = reserve.EstimatedStartTime.Date,
                Time = reserve.EstimatedStartTime.TimeOfDay,
                Duration = (int)reserve.Duration.TotalMinutes,
                GuestCount = reserve.GuestsCount,
                TablesIds = reserve.Tables.Select(t => t.Id).ToArray(),
                Comment = reserve.Comment ?? $"Создано новое бронирование на основании брони {reserveId}",
                WaiterId = reserve.Order?.Waiter?.Id,
                Type = reserve.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve,
                Orders = reserve.Order != null
                    ? new[]
                    {
                        new Resto.Front.Api.MineNor.Models.ReservationOrder
                        {
                            // Only product items are copied, and amounts are truncated to int, so
                            // 1.5 becomes 1.
                            Items = reserve.Order.Items.OfType<IOrderProductItem>().Select(x =>
                                new Resto.Front.Api.MineNor.Models.OrderItem
                                {
                                    Number = x.Product.Number,
                                    Quantity = (int)x.Amount,
                                    Modificators = x.AssignedModifiers.Select(m => new Models.Modificator
                                    {
                                        Id = m?.Id.ToString(),
                                        Quantity = (int)m.Amount
                                    }).ToArray()
                                }).ToArray()
                        }
                    }
                    : new Resto.Front.Api.MineNor.Models.ReservationOrder[0]
            };
            // The old reserve is cancelled before the replacement is created. Orders holds one
            // entry whenever the old reserve had an order, even an empty one, and in that case a
            // banquet is created instead of a reserve.
            operations.CancelReserve(reserve, ReserveCancelReason.Other, GetCredentials());
            IReserve createdReserve;
            if (reservation.Orders.Any())
            {
                CreateBanquet(reservation, out createdReserve);
                reserveId = createdReserve.Id;
            }
            else
            {
                CreateReserve(reservation, out createdReserve);
                reserveId = createdReserve.Id;
            }
        }
    }
}
