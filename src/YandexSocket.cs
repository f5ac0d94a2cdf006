/*
 * Keeps a WebSocket connection to the server given in the constructor and routes its text messages
 * to a MessageHandler built over guest, reservation and payment services.
 * Settings.Default.use_native_websocket picks between the managed and the System.Net client, and
 * the same flag is read again to pick the socket used for sending. InitAsync connects and starts a
 * receive loop; when that loop finds the socket not open, it waits 30 s, calls InitAsync again to
 * build a fresh socket and loop, and then exits. Dispose closes the sockets and cancels the shared
 * token that the loops and connects use.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using Settings = Resto.Front.Api.MineNor.Properties.Settings;
using Resto.Front.Api.MineNor.Services;
using WebSocket = System.Net.WebSockets.WebSocket;

namespace Resto.Front.Api.MineNor
{
    public class YandexSocket : IDisposable
    {
        #region Private fields
        /// <summary>
        /// Each InitAsync call creates only the socket picked by use_native_websocket.
        /// </summary>
        private System.Net.WebSockets.Managed.ClientWebSocket ws;
        private System.Net.WebSockets.ClientWebSocket ws_native;
        private readonly ILog _log;
        private readonly IMessageHandler _messageHandler;
        
        #endregion

        #region Public properties
        private string server;
        private string pos_id;
        private string token;
        private string license_id;

        /// <summary>
        /// Builds a new object on every read, with CustomData set to Yandex.
        /// </summary>
        public static ExternalPaymentItemAdditionalData AdditionalData => new ExternalPaymentItemAdditionalData { CustomData = "Yandex" };
        #endregion

        #region Init        
        /// <summary>
        /// One source for the object's whole life: its token is passed to connects, receives, sends
        /// and delays, and Dispose cancels and disposes it.
        /// </summary>
        CancellationTokenSource source = new CancellationTokenSource();
        public YandexSocket(string server, string pos_id, string license_id, string token, ILog log = null)
        {
            _log = log ?? PluginContext.Log;
            _log.Info("Start socket");
            this.server = server;
            this.pos_id = pos_id;
            this.token = token;
            this.license_id = license_id;

            // The handler gets SendResponseAsync and SendText, so its replies go out through
            // whichever socket ActiveSocket picks at send time.
            var guestService = new GuestService(PluginContext.Operations, _log);
            var reservationService = new ReservationService(PluginContext.Operations, _log, guestService);
            var paymentService = new Resto.Front.Api.MineNor.Services.PaymentService(PluginContext.Operations, _log);
            _messageHandler = new MessageHandler(_log, reservationService, paymentService, guestService, SendResponseAsync, SendText);
        }

        public void Dispose()
        {
            try
            {
                // CloseAsync is started only while a close can still be sent; it is not awaited,
                // so Dispose follows at once and any fault in the close goes to LogExceptions.
                if (this.ws != null)
                {
                    if (this.ws.State == WebSocketState.Open || this.ws.State == WebSocketState.CloseReceived)
                    {
                        try
                        {
                            this.ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                                .LogExceptions();
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("Error closing socket: " + ex.Message);
                        }
                    }
                    this.ws.Dispose();
                    this.ws = null;
                }

                if (this.ws_native != null)
                {
                    if (this.ws_native.State == WebSocketState.Open || this.ws_native.State == WebSocketState.CloseReceived)
                    {
                        try
                        {
                            this.ws_native.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                                .LogExceptions();
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("Ошибка при закрытии нативного сокета: " + ex.Message);
                        }
                    }
                    this.ws_native.Dispose();
                    this.ws_native = null;
                }

                // Cancelling the shared source ends the receive loops started by InitAsync, which
                // were given its token.
                source.Cancel();
                source.Dispose();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns true whether or not the connection succeeded; a failure shows only as an error
        /// message to the user and a log entry.
        /// </summary>
        internal async Task<bool> InitAsync()
        {
            PluginContext.Log.Info("Init start");

            if (Settings.Default.use_native_websocket)
            {
                // Закрываем и обнуляем старый сокет
                if (this.ws_native != null)
                {
                    // Errors from disposing the old socket are ignored so that a fresh one can
                    // always be built.
                    try { this.ws_native.Dispose(); } catch { }
                    this.ws_native = null;
                }
                try
                {                   
                    this.ws_native = new ClientWebSocket();
                    this.ws_native.Options.SetRequestHeader("Authorization", this.token);
                    // Receive and send buffers are 64 KiB here, against about 4 MB for the managed
                    // client; ReceiveNativeTaskAsync uses a matching 65536-byte array.
                    ws_native.Options.SetBuffer(65536, 65536);
                    ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                    // The token goes in the Authorization header, and pos_id and license_uid go in
                    // the query string.
                    var uri = new Uri($"{this.server}?pos_id={this.pos_id}&license_uid={this.license_id}");
                    
                    PluginContext.Log.Info(uri.ToString());
                    await this.ws_native.ConnectAsync(uri, source.Token);
                    
                    PluginContext.Operations.AddNotificationMessage("Яндекс.Еда: Соединение установлено", "YandexEda");
                   
                    PluginContext.Log.Info($"State: {this.ws_native.State}");
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Соединение не установлено. Обратитесь к администратору",
                        "YandexEda");
                }
                try
                {
                    // The loop starts even after a failed connect; it then finds the socket not
                    // open and takes the 30 s reconnect path. It is not awaited, so InitAsync
                    // returns while it runs.
                    ReceiveNativeTaskAsync(source.Token).LogExceptions();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }                
                return true;
            }
            else
            {
                // Закрываем и обнуляем старый сокет
                if (this.ws != null)
                {
                    try { this.ws.Dispose(); } catch { }
                    this.ws = null;
                }

                try
                {
                    this.ws = new System.Net.WebSockets.Managed.ClientWebSocket();
                    this.ws.Options.SetRequestHeader("Authorization", this.token);
                    // About 4 MB buffers; ReceiveTaskAsync allocates its own 4096000-byte array to
                    // match.
                    ws.Options.SetBuffer(4096000, 4096000);
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                    var uri = new Uri($"{this.server}?pos_id={this.pos_id}&license_uid={this.license_id}");

                    PluginContext.Log.Info(uri.ToString());
                    await this.ws.ConnectAsync(uri, source.Token);
                    
                    PluginContext.Operations.AddNotificationMessage("Яндекс.Еда: Соединение установлено", "YandexEda");
                   
                    PluginContext.Log.Info($"State: {this.ws.State}");
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Соединение не установлено. Обратитесь к администратору",
                        "YandexEda");
                }
                try
                {
                    // Not awaited: InitAsync returns while the loop runs, and any fault that ends
                    // it goes to LogExceptions.
                    ReceiveTaskAsync(source.Token).LogExceptions();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                
                return true;
            }
            
        }

        /// <summary>
        /// Blocks the calling thread. Cancellation is checked once per 30 s pass, so stopping can
        /// take up to 30 s and surfaces as OperationCanceledException. All other errors are
        /// swallowed, and the pass still waits its 30 s.
        /// </summary>
        public void Ping(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Reconnects only the managed socket; the connect task is discarded, so its
                    // own failures are not seen here, and the next check comes 30 s later.
                    if (this.ws.State != WebSocketState.Open)
                    {
                        _ = this.ws.ConnectAsync(new Uri($"{this.server}?pos_id={this.pos_id}&license_uid={this.license_id}"),
                            source.Token);
                    }
                }
                catch
                {
                }
                Thread.Sleep(30000);
            }
        }

        /// <summary>
        /// Same 30 s watchdog as Ping, but for ws_native, with the same blocking, cancellation and
        /// error behaviour.
        /// </summary>
        public void PingNative(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (this.ws_native.State != WebSocketState.Open)
                    {
                        _ = this.ws_native.ConnectAsync(new Uri($"{this.server}?pos_id={this.pos_id}&license_uid={this.license_id}"),
                            source.Token);
                    }
                }
                catch
                {
                }
                Thread.Sleep(30000);
            }
        }

        public async Task ReceiveTaskAsync(CancellationToken token)
        {
            var buffer = new ArraySegment<byte>(new byte[4096000]);
            var messageBuilder = new StringBuilder();

            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // A socket that is still connecting is rechecked every 100 ms, skipping the 1
                    // s pause at the end of the pass.
                    if (this.ws.State == WebSocketState.Connecting)
                    {
                        await Task.Delay(100, token).ConfigureAwait(false);
                        continue;
                    }

                    // Closed, aborted or never-connected sockets trigger the reconnect: after 30
                    // s, InitAsync replaces the socket and starts a new loop, and this one exits.
                    if (this.ws.State != WebSocketState.Open)
                    {
                        await Task.Delay(30000, token).ConfigureAwait(false);
                        PluginContext.Log.Info("Reconnect");
                        InitAsync().LogExceptions();
                        break;
                    }

                    // Close and binary frames are read and dropped; after a Close frame the state
                    // is no longer Open, so the next pass takes the reconnect path.
                    var result = await this.ws.ReceiveAsync(buffer, token);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Each frame is decoded on its own and appended until EndOfMessage, so a
                        // message sent in three frames is handled once, after the third.
                        var chunk = Encoding.UTF8.GetString(buffer.Array, 0, result.Count);
                        messageBuilder.Append(chunk);

                        if (result.EndOfMessage)
                        {
                            // The handler is awaited, so the next frame is not read until this
                            // message is fully handled.
                            await _messageHandler.HandleMessageAsync(messageBuilder.ToString());
                            messageBuilder.Clear();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                }
                // Every pass, including one that read a frame, waits 1 s here, so a message split
                // into five frames takes at least 5 s to assemble; a cancelled token here throws
                // out of the method instead of reaching the catch above.
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
        }

        public async Task ReceiveNativeTaskAsync(CancellationToken token)
        {
            var buffer = new ArraySegment<byte>(new byte[65536]);
            var messageBuilder = new StringBuilder();

            while (true)
            {
                // Unlike in the managed loop, this check sits outside the try, so a cancelled
                // token ends the task with OperationCanceledException instead of the Task canceled
                // log.
                token.ThrowIfCancellationRequested();
                try
                {
                    if (this.ws_native.State == WebSocketState.Connecting)
                    {
                        await Task.Delay(100, token).ConfigureAwait(false);
                        continue;
                    }

                    if (this.ws_native.State != WebSocketState.Open)
                    {
                        // Same reconnect path as the managed loop: wait 30 s, start a fresh
                        // InitAsync, then leave this loop.
                        await Task.Delay(30000, token).ConfigureAwait(false);
                        PluginContext.Log.Info("Reconnect");
                        InitAsync().LogExceptions();
                        break;
                    }

                    // No pause follows a successful read here; the 1 s delay applies only after an
                    // error.
                    var result = await this.ws_native.ReceiveAsync(buffer, token);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        var chunk = Encoding.UTF8.GetString(buffer.Array, 0, result.Count);
                        messageBuilder.Append(chunk);

                        if (result.EndOfMessage)
                        {
                            await _messageHandler.HandleMessageAsync(messageBuilder.ToString());
                            messageBuilder.Clear();
                        }
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The socket is no longer open, so the next pass reconnects.
                        PluginContext.Log.Info("Server closed connection");
                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception e)
                {
                    // Errors are logged by message only, and the loop retries after 1 s.
                    PluginContext.Log.Error(e.Message);
                    await Task.Delay(1000, token).ConfigureAwait(false);
                }
            }
        }

        // Unified socket selection
        private WebSocket ActiveSocket
        {
            get
            {
                // Read on every send, so the setting's current value, not the one used at connect
                // time, picks the socket.
                return Settings.Default.use_native_websocket ? ws_native : ws;
            }
        }

        // Unified async sender
        private Task SendTextAsync(string text)
        {
            var socket = ActiveSocket;
            // When the socket is missing or not open, the text is dropped and a completed task is
            // returned, so callers see no error.
            if (socket != null && socket.State == WebSocketState.Open)
            {
                return socket.SendAsync(
                    new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                    WebSocketMessageType.Text,
                    true,
                    source.Token);
            }
            return Task.CompletedTask;
        }

        // Wrapper for sync callers; logs exceptions of the send task
        private void SendText(string text)
        {
            // Fire-and-forget: the caller returns before the frame is sent.
            SendTextAsync(text).LogExceptions();
        }

        private async Task SendResponseAsync(string responseString)
        {
            try
            {
                // Unlike SendText, this awaits the send, so a failure is caught and logged here.
                await SendTextAsync(responseString);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        #endregion

        #region Public methods
        /// <summary>
        /// The public notification methods and request builders only forward to the message
        /// handler.
        /// </summary>
        public void Notification(string methodName, Guid? orderId = null, Guid? reserveId = null)
        {
            _messageHandler.SendNotification(methodName, orderId, reserveId);
        }

        public void OrderChangedNotification(Guid orderId)
        {
            _messageHandler.OrderChangedNotification(orderId);
        }

        public void SendFiskalizationNotification(Guid orderId)
        {
            _messageHandler.SendFiskalizationNotification(orderId);
        }

        #endregion

        #region сборка запросов к Я.Еде
        public string CreateOrderChangedRequest(Guid orderId)
        {
            return _messageHandler.CreateOrderChangedRequest(orderId);
        }

        public string CreateFiskalizationRequest(Guid orderId, FiskalizationResult result, FiscalNotificationPaymentInfo paymentInfo, string comment)
        {
            return _messageHandler.CreateFiskalizationRequest(orderId, result, paymentInfo, comment);
        }
        #endregion
    }

}
