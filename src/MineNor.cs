/*
 * Plugin entry point that links the host's orders, reserves and screens to a socket connection and
 * keeps delivery settings shared across terminals. The constructor starts a WPF dispatcher if
 * needed and opens the socket once setup is done. It registers the payment processor, the change
 * observers, a settings menu button and two cross-terminal settings operations, pushing each
 * registration onto one stack that Dispose unwinds. Order and reserve changes become socket
 * notifications, and recently closed ids are remembered so close events go out once. Settings come
 * from a code entered in a dialog, are copied to the other terminals of the group, and the access
 * token is kept encrypted with DPAPI unless debug is on.
 */
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using static Resto.Front.Api.MineNor.YandexEdaClient;
using Newtonsoft.Json;
using static System.TimeZoneInfo;
using Application = System.Windows.Application;

namespace Resto.Front.Api.MineNor
{
    [PluginLicenseModuleId(21096518)]
    public partial class MineNor : IFrontPlugin, IObserver<EntityChangedEventArgs<IOrder>>,
        IObserver<EntityChangedEventArgs<IReserve>>, IObserver<IScreen>
    {
        /// <summary>
        /// Created and registered once in the constructor; the registration handle sits on the
        /// subscriptions stack with the others.
        /// </summary>
        private static YandexPaymentProcessor paymentSystem;
        private static string serviceName = "Resto.Front.Api.MineNor";
        private static string sendSettingsOperationName = "SetSettings";
        private static string getSettingsOperationName = "GetSettings";
        /// <summary>
        /// Every registration made by the constructor and by ConnectToWebsocket is pushed here, and
        /// Dispose pops them in reverse order. It is assigned after InitializeUiDispatcher, so it
        /// can still be null if that call throws; Dispose allows for this.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Stays null until ConnectToWebsocket runs, and both OnNext handlers for orders and
        /// reserves return early while it is null, so changes made before setup are not sent.
        /// </summary>
        private YandexSocket _socket;
        /// <summary>
        /// Equals the PluginLicenseModuleId value; CallExternalOperation uses it to reach this same
        /// plugin on another terminal.
        /// </summary>
        internal const int moduleId = 21096518;
        /// <summary>
        /// Local UTC offset taken once in the constructor and not recomputed afterwards.
        /// </summary>
        public static TimeSpan offset;
        /// <summary>
        /// Holds external data per order id, written by SaveExternalData, which replaces any
        /// earlier entry for that id.
        /// </summary>
        public static ConcurrentDictionary<Guid, ExternalDataHelper.ExternalData> OrderExternalData =
            new ConcurrentDictionary<Guid, ExternalDataHelper.ExternalData>();

        /// <summary>
        /// Cleared on every cafe session opening, together with the OrderConverter and InnHelper
        /// caches.
        /// </summary>
        public static readonly ConcurrentDictionary<Guid, FiscalNotificationPaymentInfo> fiscalizationContext =
            new();

        private readonly string _organization_id;
        private readonly string _terminal_id;
        private Timer timer;
        /// <summary>
        /// Each entry pairs an order id with the local time it was first seen closed. Reads and
        /// writes happen under monitor_lock_object, both from the observer and from the timer
        /// thread.
        /// </summary>
        private List<(Guid, DateTime)> closed_orders = new List<(Guid, DateTime)>();
        private List<(Guid, DateTime)> closed_reserves = new List<(Guid, DateTime)>();
        /// <summary>
        /// The cleanup timer runs at this interval, and only entries older than
        /// _closedItemsLifetime are removed. An id therefore stays between 30 and 90 minutes. For
        /// example, an order closed at 10:05 survives the 10:20 run (threshold 9:50) and is dropped
        /// at 11:20.
        /// </summary>
        private readonly TimeSpan _checkInterval = TimeSpan.FromHours(1);
        private readonly TimeSpan _closedItemsLifetime = TimeSpan.FromMinutes(30);
        private object monitor_lock_object = new object();
        public static IScreen CurrentScreen { get; set; }
        /// <summary>
        /// Looks up the first active payment type with that name and caches it. The ??= stores null
        /// when none is found, so each later access repeats the lookup until one exists.
        /// </summary>
        public static IPaymentType PaymentType => _paymentType ??= PluginContext.Operations.GetActivePaymentTypes("YandexEda").FirstOrDefault();

        /// <summary>
        /// Undoes the constructor's setup: registrations in reverse order, then the exception hook,
        /// the dispatcher this plugin started, the timer and the cached state.
        /// </summary>
        public void Dispose()
        {
            // When the stack is null, the comparison with a null count is false and the loop is
            // skipped.
            while (subscriptions?.Count > 0)
            {
                subscriptions.Pop()?.Dispose();
            }
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            // The host's own Application is left running.
            if (uiDispatcherCreated)
                ShutdownUiDispatcher();
            // Nulling the field after disposing the timer lets a second Dispose call pass through
            // harmlessly.
            timer?.Dispose();
            timer = null;
            closed_reserves.Clear();
            closed_orders.Clear();
            ExternalDataHelper.ClearExternalData();
        }

        public const string PayOrderExternalDataKey = "pay_yandex_order";
        public static string externalKeyData = "yandexSplitPaymentData";
        private static IPaymentType _paymentType;
        /// <summary>
        /// Any exception in setup reaches the catch below, which reports it and shuts the plugin
        /// down. That includes the deliberate throw when no payment type is configured.
        /// </summary>
        public MineNor()
        {
            try
            {
                // Runs first so that a WPF Application exists before any dialog or dispatcher use.
                InitializeUiDispatcher();
                subscriptions = new Stack<IDisposable>();
                offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                _organization_id = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                _terminal_id = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
                // Before setup is completed, the socket is opened only in debug mode; otherwise
                // Setting opens it after settings are received.
                if (Properties.Settings.Default.setting_completed || Properties.Settings.Default.debug)
                {
                    ConnectToWebsocket();
                }
                // A due time of zero makes the first cleanup run at once, then hourly.
                timer = new Timer(ClearClosedOrders, null, TimeSpan.Zero, _checkInterval);
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(
                    OnOrderSplitByCashRegisters));

                paymentSystem = new YandexPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem, false,
                    FiscalPaymentTypeGroup.Cash));
                
                // The payment system is already registered at this point, but without a payment
                // type the plugin stops through the catch below.
                if (PaymentType == null)
                {
                    PluginContext.Operations.AddErrorMessage("Не настроен тип оплаты",
                        "YandexEda");
                    throw new Exception("Не настроен тип оплаты");
                }

                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ReserveChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                subscriptions.Push(
                    PluginContext.Operations.AddButtonToPluginsMenu("Яндекс.Еда - настройка", Setting));
                // Lets another terminal push settings here: the JSON dictionary is applied through
                // SaveSettings, and the operation returns null.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName,
                    sendSettingsOperationName, data => { SaveSettings(JsonConvert.DeserializeObject<Dictionary<string, string>>(data)); return null; }));
                // Answers another terminal's settings request with the JSON of SharedSettings.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName,
                    getSettingsOperationName, _ => JsonConvert.SerializeObject(SharedSettings())));
                // Only a terminal that is not the main one of its group pulls settings from the
                // main terminal at startup.
                if (PluginContext.Operations.GetHostTerminalsGroup().MainTerminal?.Id != PluginContext.Operations.GetHostTerminal().Id)
                    GetSettingsFromMainTerminal();
                // Fills OrderExternalData for every order returned, before any pending data is
                // loaded.
                PluginContext.Operations.GetOrders(false, true).ToList().ForEach(order => SaveExternalData(order.Id));
                ExternalDataHelper.LoadPendingExternalData();
                // Each new cafe session starts with empty fiscalization and name caches.
                subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(x =>
                {
                    fiscalizationContext.Clear();
                    OrderConverter.ClearRememberedPosNames();
                    InnHelper.ClearLoggedResults();
                }));
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Ошибка соединения", "YandexEda");
                PluginContext.Log.Error(e.ToString());
                PluginContext.Shutdown(e.Message);
            }
        }
        
        /// <summary>
        /// Builds the order's entry from the JSON stored under externalKeyData. Missing data, or
        /// JSON that parses to null, yields a fresh entry whose MainOrderId is the order itself.
        /// JSON that cannot be parsed throws out of this method.
        /// </summary>
        internal static void SaveExternalData(Guid orderId)
        {
            var externalDataJson = PluginContext.Operations.TryGetOrderExternalDataByKey(
                PluginContext.Operations.GetOrderById(orderId),
                externalKeyData);

            var externalData = externalDataJson is not null 
                ? JsonConvert.DeserializeObject<ExternalDataHelper.ExternalData>(externalDataJson) ?? new ExternalDataHelper.ExternalData { MainOrderId = orderId }
                : new ExternalDataHelper.ExternalData { MainOrderId = orderId };

            // Stored data without a main order id falls back to the order's own id, so MainOrderId
            // is never empty in the cache.
            if (externalData.MainOrderId == Guid.Empty)
            {
                externalData.MainOrderId = orderId;
            }

            OrderExternalData[orderId] = externalData;
        }

        /// <summary>
        /// ReadToken returns null when the token cannot be read, and that null is passed to the
        /// socket unchanged.
        /// </summary>
        private void ConnectToWebsocket()
        {
            string tokenStr = ReadToken();
            _socket?.Dispose();
            _socket = new YandexSocket(Properties.Settings.Default.server, Properties.Settings.Default.pos_id,
                PluginContext.Operations.GetHostRestaurant().IikoUid,
                tokenStr,
                PluginContext.Log);
            // The returned task is not awaited; the constructor or the menu action continues while
            // the socket starts.
            _socket.InitAsync().LogExceptions();
            // Each call closes the previous socket and registers a new one, disposed with the
            // plugin; _socket refers to the latest one.
            subscriptions.Push(_socket);
        }

        /// <summary>
        /// Failures, including a missing main terminal or an unreachable one, are only logged, and
        /// the local settings stay as they were.
        /// </summary>
        private static void GetSettingsFromMainTerminal()
        {
            PluginContext.Log.Info("GetSettingsFromMainTerminal");
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            try
            {
                var settings =
                    PluginContext.Operations.CallExternalOperation<string, string>(moduleId, serviceName,
                        getSettingsOperationName, null,
                        mainTerminal);
                SaveSettings(JsonConvert.DeserializeObject<Dictionary<string, string>>(settings));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }
        
        /// <summary>
        /// Menu action that repeats until settings are received or the user gives up. If setup is
        /// not completed, it goes straight to the code dialog. Otherwise it offers re-reading
        /// settings with the stored token or entering a new key. On success it marks setup done,
        /// copies the settings to the group and reconnects the socket.
        /// </summary>
        private void Setting((IViewManager, IReceiptPrinter) ctx)
        {
            var error = string.Empty;
            ConnectResponse connectResponse;
            do
            {
                error = string.Empty;
                connectResponse = new ConnectResponse();
                if (!Properties.Settings.Default.setting_completed)
                {
                    Configure(ctx, out var errorCode, out error, out connectResponse, out var cancel);
                    if (cancel)
                        return;
                }
                else
                {
                    var actionType = ctx.Item1.ShowChooserPopup("Яндекс.Еда настройка",
                        new List<string>() { "Получить настройки", "Ввести новый API ключ" });
                    // Index 0 re-reads settings and index 1 clears the key and asks for a new one;
                    // any other result, such as a dismissed chooser, leaves without changes.
                    switch (actionType)
                    {
                        case 0:
                            connectResponse = GetSettings(ReadToken(), Properties.Settings.Default.pos_id, out var getSettingsError,
                                out error);
                            break;
                        case 1:
                            Properties.Settings.Default.setting_completed = false;
                            Properties.Settings.Default.api_key = string.Empty;
                            Properties.Settings.Default.Save();
                            Configure(ctx, out var errorCode, out error, out connectResponse, out var cancel);
                            if (cancel)
                                return;
                            break;
                        default:
                            return;
                    }
                }

                // A blank error with a response counts as success. Connect leaves its message
                // empty when no HTTP error occurred.
                if (string.IsNullOrWhiteSpace(error) && connectResponse != null)
                {
                    // if success
                    Properties.Settings.Default.setting_completed = true;
                    Properties.Settings.Default.Save();
                    ctx.Item1.ShowOkPopup("Яндекс.Еда настройка",
                        "Настройки успешно получены\r\n\r\n" + JsonConvert.SerializeObject(connectResponse.settings));
                    SyncSettings(connectResponse.settings);
                    ConnectToWebsocket();
                    return;
                }

                PluginContext.Log.Error("Error getting settings: " + error);
            } while (ctx.Item1.ShowYesNoPopup("Ошибка", "Яндекс.Еда: Ошибка получения настроек", "Ввести новый api ключ", "Закрыть"));

            // Reached only when the user declines a retry. Clearing the flag and key makes the
            // next menu open go to the code dialog.
            Properties.Settings.Default.setting_completed = false;
            Properties.Settings.Default.api_key = string.Empty;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Reads the code from the dialog and requests settings with it. It saves the received
        /// settings, and stores a new token only when the response carries a new hash. Failures are
        /// reported through error and a null connectResponse, not thrown.
        /// </summary>
        private void Configure((IViewManager view, IReceiptPrinter) ctx, out HttpStatusCode? errorCode,
            out string error, out ConnectResponse connectResponse, out bool cancel)
        {
            errorCode = default;
            error = null;
            connectResponse = null;
            try
            {
                ExtendedInputDialogSettings settings = new ExtendedInputDialogSettings();
                settings.EnableBarcode = true;
                settings.TabTitleBarcode = "Сканировать QR-код";
                settings.EnableCardSlider = false;
                settings.NumericInputMode = NumericInputMode.Simple;
                settings.TabTitleNumericString = "Ввести короткий код вручную";
                settings.EnablePhone = false;
                IInputDialogResult inputDialogResult = ctx.view.ShowExtendedInputDialog("Заголовок окна",
                    "Введите код получения настроек или отсканируйте выданный QR код\r\nТекущий статус: " + (Properties.Settings.Default.setting_completed ? "Настроено" : "Не настроен"), settings);
                // A null dialog result means the user cancelled. The null result below then
                // returns with an error, and Setting leaves because cancel is true.
                cancel = inputDialogResult == null;
                // Accepts the typed string or the scanned code; the card track is also read even
                // though the card tab is disabled.
                string result = (inputDialogResult as StringInputDialogResult)?.Result 
                    ?? (inputDialogResult as BarcodeInputDialogResult)?.Barcode
                    ?? (inputDialogResult as CardInputDialogResult)?.Track2;
                if (result == null)
                {
                    error = "Не удалось считать код";
                    PluginContext.Log.Warn("Failed to read code");
                    return;
                }

                // The key is saved before the request, so it persists even if the request fails,
                // until Setting clears it.
                Properties.Settings.Default.api_key = result;
                Properties.Settings.Default.Save();
                ctx.view.ChangeProgressBarMessage("Получение настроек");
                Connect(ctx, result, out connectResponse, out error, out errorCode);

                if (connectResponse == null)
                {
                    PluginContext.Log.Warn("Failed to get settings");
                    return;
                }

                SaveSettings(connectResponse.settings);
                PluginContext.Log.Info("Settings received");
                // токен новый если хэш не равен прошлому значению из настроек
                if (!string.IsNullOrWhiteSpace(connectResponse?.hash) && connectResponse.hash != Properties.Settings.Default.hash)
                {
                    Properties.Settings.Default.hash = connectResponse.hash;
                    SaveToken(connectResponse.access_token);
                }
            }
            catch (Exception e)
            {
                // Any exception is turned into an error message with cancel false, so Setting
                // offers a retry.
                cancel = false;
                error = e.Message;
                return;
            }
        }

        /// <summary>
        /// What "GetSettings" answers another terminal of the group with: this terminal's
        /// application-scoped text settings, by name, as SaveSettings takes them.
        /// </summary>
        private static Dictionary<string, string> SharedSettings() =>
            Properties.Settings.Default.Properties.Cast<System.Configuration.SettingsProperty>()
                .Where(p => p.PropertyType == typeof(string) && p.Attributes[typeof(System.Configuration.ApplicationScopedSettingAttribute)] != null)
                .ToDictionary(p => p.Name, p => (string)Properties.Settings.Default[p.Name]);

        /// <summary>
        /// Applies and saves each key on its own, so keys earlier in the dictionary stay saved even
        /// if a later one fails. An empty dictionary does nothing.
        /// </summary>
        private static void SaveSettings(Dictionary<string, string> settings)
        {
            if (!settings.Any())
                return;
            foreach (var item in settings)
            {
                var oldValue = Properties.Settings.Default[item.Key];
                try
                {
                    Properties.Settings.Default[item.Key] = item.Value;
                    Properties.Settings.Default.Save();
                }
                catch (Exception e)
                {
                    Properties.Settings.Default[item.Key] = oldValue;
                    PluginContext.Log.Error("Error saving setting " + item.Key + "=" + item.Value + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Turns the HTTP status from YandexEdaClient.Connect into a user message. Unauthorized
        /// also raises an error message and skips the notification. Any other listed error is shown
        /// as a notification, but only once setup is completed. A status not listed leaves the
        /// message empty.
        /// </summary>
        private void Connect((IViewManager view, IReceiptPrinter) p, string auth_code,
            out YandexEdaClient.ConnectResponse connectResponse,
            out string statusMessage, out HttpStatusCode? error)
        {
            statusMessage = string.Empty;
            connectResponse = YandexEdaClient.Connect(auth_code,
                _organization_id, _terminal_id, out error);
            if (!error.HasValue) return;
            switch (error)
            {
                case HttpStatusCode.BadRequest:
                    statusMessage = "Ошибка получения настроек";
                    break;
                case HttpStatusCode.Unauthorized:
                    statusMessage = "Неверный ключ";
                    PluginContext.Operations.AddErrorMessage("Ошибка авторизации",
                        "Яндекс.Еда");
                    return;
                case HttpStatusCode.Forbidden:
                    statusMessage = "Не найден терминал";
                    break;
                case HttpStatusCode.NoContent:
                    statusMessage = "Настройки не найдены";
                    break;
                case HttpStatusCode.InternalServerError:
                    statusMessage = "Неизвестная ошибка";
                    break;
            }
            if (Properties.Settings.Default.setting_completed)
                PluginContext.Operations.AddNotificationMessage(statusMessage, "Яндекс.Еда");
        }

        /// <summary>
        /// Sends settings to every terminal of the host group that is not the main terminal of any
        /// group. That includes this terminal itself when it is not a main one. Each failing
        /// terminal is logged and skipped.
        /// </summary>
        public static void SyncSettings(Dictionary<string, string> settings)
        {
            var mainTerminals = PluginContext.Operations.GetTerminalsGroups()
                .Select(g => g.MainTerminal?.Id).Where(g => g.HasValue).ToList();
            foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations
                         .GetHostTerminalsGroup()))
            {
                try
                {
                    if (mainTerminals.Contains(terminal.Id))
                    {
                        continue;
                    }

                    var data = JsonConvert.SerializeObject(settings);
                    PluginContext.Operations.CallExternalOperation<string, string>(moduleId,
                        serviceName, sendSettingsOperationName, data, terminal);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// Entropy for DPAPI. A token protected with one value can be read back only with the same
        /// value.
        /// </summary>
        private static string seed = "ENTROPY_PLACEHOLDER";

        /// <summary>
        /// In debug mode the token is stored as plain text. Otherwise it is DPAPI-protected for the
        /// current Windows user and stored as Base64.
        /// </summary>
        private static void SaveToken(string token)
        {
            if (Properties.Settings.Default.debug)
            {
                PluginContext.Log.Info("Saving token without encryption (debug mode)");
                Properties.Settings.Default.token = token;
                Properties.Settings.Default.Save();
                return;
            }
            byte[] data = Encoding.UTF8.GetBytes(token);
            byte[] entropy = Encoding.UTF8.GetBytes(seed);
            byte[] bytes = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            Properties.Settings.Default.token = Convert.ToBase64String(bytes);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Mirrors SaveToken and returns null on any failure. For example, a token saved in debug
        /// mode and read after debug is turned off fails Base64 decoding or Unprotect, so it yields
        /// null.
        /// </summary>
        private static string ReadToken()
        {
            try
            {
                if (Properties.Settings.Default.debug)
                {
                    PluginContext.Log.Info("Reading token without decryption (debug mode)");
                    return Properties.Settings.Default.token;
                }
                byte[] data = Convert.FromBase64String(Properties.Settings.Default.token);
                byte[] entropy = Encoding.UTF8.GetBytes(seed);
                byte[] bytes = ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Hooked in the constructor and removed in Dispose; it only logs.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error(e.ToString());
        }

        void OnOrderSplitByCashRegisters((IOrder, Guid[], IUser) ctx)
        {
        }

        public static Guid? editingOrderId = null;
        /// <summary>
        /// Insert of a new order sends create_order. Update of a closed order sends close_order,
        /// once per id while the id is remembered in closed_orders. Any other update sends
        /// change_order. The pending external data write runs before the socket check, so it
        /// happens even without a connection.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            // A changed order may take its parked parent link now.
            ExternalDataHelper.WritePendingExternalData(value.Entity.Id);
			if (_socket == null) return;
            try
            {
                if (value.EventType == EntityEventType.Insert)
                {
                    if (value.Entity.Status == OrderStatus.New)
                    {
                        if (Properties.Settings.Default.debug)
                            PluginContext.Log.Info($"create_order   {value.Entity.Id}");
                        _socket.Notification("create_order", value.Entity.Id);
                    }
                }
                else if (value.EventType == EntityEventType.Update)
                {
                    if (value.Entity.Status == OrderStatus.Closed)
                    {
                        // The check and the add happen under one lock, so two concurrent closed
                        // updates for one order send a single close_order. After the entry is
                        // pruned, a new closed update sends it again.
                        lock (monitor_lock_object)
                        {
                            if (closed_orders.Any(x => x.Item1 == value.Entity.Id))
                                return;
                            closed_orders.Add((value.Entity.Id, DateTime.Now));
                        }
                        // Sent outside the lock, so a slow socket call does not hold up the
                        // cleanup timer.
                        _socket.Notification("close_order", value.Entity.Id);
                    }
                    else
                    {
                        _socket.Notification("change_order", value.Entity.Id);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error sending order notification for {value.Entity.Id}: {e}");
            }
        }

        /// <summary>
        /// Keeps the latest screen in a static field for code that reads CurrentScreen.
        /// </summary>
        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Works like the order handler, but Closed and Delete both count as closing. The linked
        /// order id may be null when the reserve has no order.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IReserve> value)
        {
            if (_socket == null) return;
            try
            {
                if (value.EventType == EntityEventType.Insert)
                {
                    _socket.Notification("create_reserve", value.Entity.Order?.Id, value.Entity.Id);
                }
                else if (value.EventType == EntityEventType.Update)
                {
                    if (value.Entity.Status == ReserveStatus.Closed || value.Entity.Status == ReserveStatus.Delete)
                    {
                        lock (monitor_lock_object)
                        {
                            if (closed_reserves.Any(x => x.Item1 == value.Entity.Id))
                                return;
                            closed_reserves.Add((value.Entity.Id, DateTime.Now));
                        }
                        _socket.Notification("close_reserve", value.Entity.Order?.Id, value.Entity.Id);
                    }
                    else
                    {
                        _socket.Notification("update_reserve", value.Entity.Order?.Id, value.Entity.Id);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error sending reserve notification for {value.Entity.Id}: {e}");
            }
        }

        /// <summary>
        /// TryEnter does not wait. If an observer holds the lock, this run is skipped, and old
        /// entries stay until the next run an hour later.
        /// </summary>
        private void ClearClosedOrders(object state)
        {
            if (!Monitor.TryEnter(monitor_lock_object)) 
                return;
            try
            {
                // Uses DateTime.Now, like the stored entries, so times are compared on the same
                // local clock.
                DateTime threshold = DateTime.Now - _closedItemsLifetime;
                int removedOrdersCount = closed_orders.RemoveAll(x => x.Item2 <= threshold);
                int removedReservesCount = closed_reserves.RemoveAll(x => x.Item2 <= threshold);
                if (removedOrdersCount > 0 || removedReservesCount > 0)
                {
                    PluginContext.Log.Info($"Cleaned up old closed entities. Orders: {removedOrdersCount}, reserves: {removedReservesCount}");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error cleaning up closed orders: {e}");
            }
            finally
            {
                Monitor.Exit(monitor_lock_object);
            }
        }

        /// <summary>
        /// Set when InitializeUiDispatcher created the Application, so that only that one is shut down.
        /// </summary>
        private static bool uiDispatcherCreated;

        /// <summary>
        /// Reuses the host's Application when one exists. Otherwise it starts an STA thread running
        /// a new Application that shuts down only when told to. The constructor is blocked until
        /// Startup fires, so Application.Current is set before this returns. The flag records that
        /// this plugin owns that Application.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null) 
                return;
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself, so the signal is set only on the first
                        // Startup event.
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
                uiDispatcherCreated = true;
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Queues the shutdown on the dispatcher thread and returns without waiting. Dispose
            // calls this only when the flag shows Application.Current is the one this plugin
            // created.
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
