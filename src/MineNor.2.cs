/*
 * Connects a point-of-sale plugin to a remote service. It stores that service's settings and
 * protected access token, pushes order and reserve change notifications over a socket, and
 * registers a payment system. The constructor wires everything: UI dispatcher, host subscriptions,
 * the socket when settings are already complete, and an hourly cleanup timer. The plugins-menu
 * action Setting runs Configure and Connect to fetch settings and a token, then reconnects the
 * socket. Every disposable is pushed onto one stack that Dispose empties in reverse order. A
 * shared lock guards two lists of recently closed orders and reserves, so each close is only
 * notified once while its entry is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Dashboard;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Properties;
using static System.Boolean;
using static System.Convert;
using static System.Net.HttpStatusCode;
using static System.Security.Cryptography.DataProtectionScope;
using static System.Text.Encoding;


namespace Resto.Front.Api.MineNor {
    [PluginLicenseModuleId(moduleId)]
    public class MineNor : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>,
        IObserver<EntityChangedEventArgs<IReserve>>, IObserver<IScreen> {
        /// <summary>
        /// Service and operation names passed to CallExternalOperation, so terminals of the same
        /// module can ask each other for settings or push them.
        /// </summary>
        static string serviceName = "Resto.Front.Api.MineNor";
        static string sendSettingsOperationName = "SetSettings";
        static string getSettingsOperationName = "GetSettings";
        /// <summary>
        /// Passed as the optional entropy to ProtectedData in both SaveToken and ReadToken.
        /// Changing it makes tokens already stored unreadable, and ReadToken then returns null.
        /// </summary>
        static string seed = "iikoiikoiikoseed";
        /// <summary>
        /// Every disposable the plugin owns goes here, including each socket. Dispose pops them, so
        /// the last one pushed is released first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Each entry pairs an entity id with the local time its close was first handled. OnNext
        /// checks these lists to skip repeats, and ClearClosedOrders removes entries older than
        /// _closedItemsLifetime.
        /// </summary>
        private List<(Guid, DateTime)> closed_orders = new List<(Guid, DateTime)>();
        private List<(Guid, DateTime)> closed_reserves = new List<(Guid, DateTime)>();

        private static YandexPaymentProcessor paymentSystem;
        private YandexSocket _socket;
        /// <summary>
        /// Local UTC offset captured once, when the plugin is constructed; later offset changes on
        /// the machine are not picked up.
        /// </summary>
        public static TimeSpan offset;

        readonly string _organization_id;
        readonly string _terminal_id;
        private Timer timer;
        private readonly TimeSpan _checkInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// With an hourly check and a 30-minute lifetime, an entry lives 30 to about 90 minutes.
        /// For example, an entry added at 10:05 survives the 10:30 check (threshold 10:00) and is
        /// removed at 11:30.
        /// </summary>
        private readonly TimeSpan _closedItemsLifetime = TimeSpan.FromMinutes(30);
        
        public MineNor() {
            try {
                // Runs first, so a WPF Application and dispatcher exist before any dialog or
                // socket code needs one.
                InitializeUiDispatcher();
                subscriptions = new Stack<IDisposable>();

                offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

                _organization_id = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                _terminal_id = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

                // Connects at startup only when an earlier Setting run finished; otherwise the
                // socket waits until the menu action succeeds.
                if (Settings.Default.setting_completed) {
                    PluginContext.Log.Info($"Все настроено, сразу подключаемся");
                    this.ConnectToWebsocket();
                }
               
                // A due time of zero makes the first cleanup run at once, then every
                // _checkInterval on a thread-pool thread.
                timer=new Timer(ClearClosedOrders, null, TimeSpan.Zero, _checkInterval);
                
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(this.OnOrderSplitByCashRegisters));

                paymentSystem = new YandexPaymentProcessor();
                IDisposable subscription = PluginContext.Operations.RegisterPaymentSystem(paymentSystem, false, default(FiscalPaymentTypeGroup));
                subscriptions.Push(subscription);

                // With no active payment type under that key, the throw jumps to the catch, which
                // shuts the plugin down. Subscriptions pushed so far stay on the stack for
                // Dispose.
                if (PaymentType == null) {
                    PluginContext.Operations.AddErrorMessage("Не настроен тип оплаты", "YandexEda");
                    throw new Exception("Не настроен тип оплаты");
                }

                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ReserveChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Яндекс.Еда - настройка", this.Setting));
            } catch (Exception e) {
                PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Ошибка соединения", "YandexEda");
                PluginContext.Log.Error(e.ToString());
                PluginContext.Shutdown(e.Message);
            }
        }

        /// <summary>
        /// The token comes from ReadToken and can be null if decryption fails; YandexSocket
        /// receives it as is. Disposing the old socket first keeps only one live connection,
        /// although the disposed instance stays on the stack.
        /// </summary>
        void ConnectToWebsocket() {
            var token =  ReadToken();
            _socket?.Dispose();
            _socket = new YandexSocket(server: Settings.Default.server, pos_id: Settings.Default.pos_id, rest_id: PluginContext.Operations.GetHostRestaurant().IikoUid, token);
            _socket.InitAsync().LogExceptions();
            subscriptions.Push(_socket);
        }

        /// <summary>
        /// Asks the group's main terminal for its settings over the external-operation channel,
        /// then applies the returned dictionary through SaveSettings. Any failure, including a null
        /// response, is only logged.
        /// </summary>
        private static void GetSettingsFromMainTerminal() {
            PluginContext.Log.Info("GetSettingsFromMainTerminal");

            var terminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            PluginContext.Log.Info($"Sending to terminal {terminal.Name}");

            try {
                var response = PluginContext.Operations.CallExternalOperation<string, string>(moduleId, serviceName, getSettingsOperationName, null, terminal);
                SaveSettings(JsonConvert.DeserializeObject<Dictionary<string, string>>(response));
                PluginContext.Log.Info(response ?? "");
            } catch (Exception e) {
                PluginContext.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Loops until settings are fetched or the user leaves. When unconfigured it runs
        /// Configure; when configured it offers a refresh or a new key. An error offers a retry;
        /// refusing it clears the key and completion flag. Success marks settings complete and
        /// reconnects.
        /// </summary>
        void Setting(ValueTuple<IViewManager, IReceiptPrinter> ctx) {
            string status_message;
            YandexEdaClient.ConnectResponse connectResponse;
            while (true) {
                status_message = "";
                connectResponse = new YandexEdaClient.ConnectResponse();
                if (!Settings.Default.setting_completed) {
                    // Only the first-time path honours cancel; in the new-key branch below a
                    // cancelled dialog leaves status_message set and ends in the error prompt.
                    Configure(ctx, out _, out status_message, out connectResponse, out bool cancel);
                    if (cancel) return;
                }
                else {
                    // A dismissed chooser gives an index other than 0 or 1, which falls to default
                    // and leaves without changing settings.
                    var selectedIndex = ctx.Item1.ShowChooserPopup("Яндекс.Еда настройка", new List<string> { "Получить настройки", "Ввести новый API ключ" });
                    switch (selectedIndex) {
                        case 0:
                            connectResponse = YandexEdaClient.GetSettings(token: ReadToken(), Settings.Default.pos_id, out _, out status_message);
                            break;
                        case 1:
                            Settings.Default.setting_completed = false;
                            Settings.Default.api_key = string.Empty;
                            Settings.Default.Save();
                            Configure(ctx, out _, out status_message, out connectResponse, out _);
                            break;
                        default:
                            return;
                    }
                }

                // A failure is either a non-blank message or no response. A 402 from Connect
                // leaves the message empty, so it only counts here because connectResponse is then
                // expected to be null.
                if (!string.IsNullOrWhiteSpace(status_message) || connectResponse == null) {
                    PluginContext.Log.Error($"При получении настроек произошла ошибка {status_message}");
                    if (ctx.Item1.ShowYesNoPopup("Ошибка", "Яндекс.Еда: Ошибка получения настроек", "Ввести новый api ключ", "Закрыть"))
                        continue;

                    Settings.Default.setting_completed = false;
                    Settings.Default.api_key = string.Empty;
                    Settings.Default.Save();
                    return;
                }

                break;
            }

            Settings.Default.setting_completed = true;
            Settings.Default.Save();

            ctx.Item1.ShowOkPopup("Яндекс.Еда настройка", "Настройки успешно получены\r\n\r\n" + JsonConvert.SerializeObject(connectResponse.settings));

            // Each successful run closes the previous socket and opens another; the new one is
            // pushed onto subscriptions and disposed with the plugin.
            this.ConnectToWebsocket();
        }

        /// <summary>
        /// Reads a short code or QR value from the user, saves it as api_key, fetches settings with
        /// Connect, and stores them. The access token is saved only when a non-empty hash differs
        /// from the stored one. Exceptions are turned into the error out value with cancel false.
        /// </summary>
        void Configure(ValueTuple<IViewManager, IReceiptPrinter> ctx, out HttpStatusCode? errorCode, out string error, out YandexEdaClient.ConnectResponse connectResponse, out bool cancel) {
            errorCode = null;
            error = null;
            connectResponse = null;
            try {
                ExtendedInputDialogSettings settings = new ExtendedInputDialogSettings() {
                    EnableBarcode = true,
                    TabTitleBarcode = "Сканировать QR-код",
                    EnableCardSlider = false,
                    NumericInputMode = NumericInputMode.Full,
                    TabTitleNumericString = "Ввести короткий код вручную",
                    EnablePhone = false,
                };
                var inputDialogResult = ctx.Item1.ShowExtendedInputDialog("Заголовок окна", "Введите код получения настроек или отсканируйте выданный QR код\r\nТекущий статус: " + (Settings.Default.setting_completed ? "Настроено" : "Не настроен"), settings);
                // A null dialog result means the user closed the dialog; the caller treats that as
                // cancel.
                cancel = inputDialogResult == null;
                
                // Whichever input tab was used decides the result type: the typed string, the
                // scanned barcode, or a card track. Any other result type gives null.
                string result = (inputDialogResult as StringInputDialogResult)?.Result ?? (inputDialogResult as BarcodeInputDialogResult)?.Barcode ?? (inputDialogResult as CardInputDialogResult)?.Track2;
                if (result == null) {
                    PluginContext.Log.Warn("Не удалось считать код");
                    error = "Не удалось считать код";
                    return;
                }

                // The key is stored before the server call, so a failed attempt still leaves it in
                // settings until Setting clears it.
                Settings.Default.api_key = result;
                Settings.Default.Save();

                ctx.Item1.ChangeProgressBarMessage("Получение настроек");
                PluginContext.Log.Info($"Пытаемся получить настройки");
                
                this.Connect(ctx, key: result, out connectResponse, out error, out errorCode);
                if (connectResponse == null) {
                    PluginContext.Log.Warn("Не удалось получить настройки");
                    return;
                }

                SaveSettings(connectResponse.settings);

                PluginContext.Log.Info($"Получили настройки {JsonConvert.SerializeObject(connectResponse.settings)}");

                // The hash works as a change marker for the token: an unchanged or empty hash
                // keeps the stored token and skips SaveToken.
                if (!string.IsNullOrWhiteSpace(connectResponse?.hash) && connectResponse.hash != Settings.Default.hash) {
                    PluginContext.Log.Info($"Был hash {Settings.Default.hash} сохраняем новый {connectResponse.hash}");
                    Settings.Default.hash = connectResponse.hash;
                    SaveToken(connectResponse.access_token);
                }
            } catch (Exception e) {
                cancel = false;
                error =  e.Message;
                PluginContext.Log.Error($"При попытке получить настройки произошла ошибка {e.Message}");
            }
        }

        /// <summary>
        /// Writes each pair into the settings object by name and saves after each one. A failing
        /// pair is restored to its previous value and logged, and the remaining pairs are still
        /// applied. Empty input returns at once.
        /// </summary>
        static void SaveSettings(Dictionary<string, string> settings) {
            if (!settings.Any()) return;

            foreach (var pair in settings) {
                var previousValue = Settings.Default[pair.Key];
                try {
                    Settings.Default[pair.Key] = pair.Value;
                    Settings.Default.Save();
                } catch (Exception e) {
                    Settings.Default[pair.Key] = previousValue;
                    PluginContext.Log.Error($"При сохранении настройки {pair.Key} {pair.Value} произошла ошибка: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Calls the server with the key plus this organization and terminal group ids. It maps the
        /// status code to a user message and leaves statusMessage empty on success or on 402.
        /// Notifications are raised only once the plugin is configured.
        /// </summary>
        void Connect(ValueTuple<IViewManager, IReceiptPrinter> ctx, string key, out YandexEdaClient.ConnectResponse connectResponse, out string statusMessage, out HttpStatusCode? error) {
            statusMessage = string.Empty;

            connectResponse = YandexEdaClient.Connect(key, _organization_id, _terminal_id, out error);
            if (error == null) return;

            switch (error) {
                case PaymentRequired:
                    break;
                case BadRequest:
                    statusMessage = "Ошибка получения настроек";
                    break;
                // Unauthorized raises an error message right away and returns, so it never reaches
                // the completion check below.
                case Unauthorized:
                    statusMessage = "Неверный ключ";
                    PluginContext.Operations.AddErrorMessage("Ошибка авторизации", "Яндекс.Еда");
                    return;
                case Forbidden:
                    statusMessage = "Не найден терминал";
                    break;
                case NoContent:
                    statusMessage = "Настройки не найдены";
                    break;
                case InternalServerError:
                    statusMessage = "Неизвестная ошибка";
                    break;
            }

            if (Settings.Default.setting_completed)
                PluginContext.Operations.AddNotificationMessage(statusMessage, "Яндекс.Еда");
        }

        /// <summary>
        /// Sends the settings dictionary to every terminal of the host group except those that are
        /// the main terminal of any group. Each send is attempted separately, and a failure is
        /// logged without stopping the rest.
        /// </summary>
        public static void SyncSettings(Dictionary<string, string> settings) {
            PluginContext.Log.Info("Sync Settings: " + JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(), new JsonSerializerSettings() {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));
            // Main terminals are collected from all groups, not just the host group, and nulls are
            // dropped so Contains compares only real ids.
            var activeTerminalGroupsTerminalIds = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal?.Id).Where(g => g != null).ToList();
            foreach (var toTerminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup())) {
                try {
                    if (activeTerminalGroupsTerminalIds.Contains(toTerminal.Id))
                        continue;
                    PluginContext.Log.Info("Sending settings to " + toTerminal.Name);
                    var serializedSettings = JsonConvert.SerializeObject(settings);
                    PluginContext.Operations.CallExternalOperation<string, string>(moduleId, serviceName, sendSettingsOperationName, serializedSettings, toTerminal);
                } catch (Exception e) {
                    PluginContext.Log.Error(e.Message);
                }
            }

        }

        /// <summary>
        /// In debug mode the token is stored as plain text. Otherwise it is encrypted with DPAPI
        /// for the current Windows user and stored as Base64, so only the same user on the same
        /// machine can read it back through ReadToken.
        /// </summary>
        private static void SaveToken(string token) {
            if (Settings.Default.debug) {
                PluginContext.Log.Info($"Сохраняем токен без шифрования, так как включен debug режим");
                Settings.Default.token = token;
                Settings.Default.Save();
                return;
            }

            PluginContext.Log.Info($"Сохраняем токен");

            PluginContext.Log.Info($"Сохраняем токен");
            var toSave = UTF8.GetBytes(token);
            var s = UTF8.GetBytes(seed);
            var encryptedToken = ProtectedData.Protect(toSave, s, CurrentUser);
            Settings.Default.token = ToBase64String(encryptedToken);
            Settings.Default.Save();
        }

        /// <summary>
        /// Reverses SaveToken: Base64 decode, DPAPI unprotect with the same entropy and scope, then
        /// UTF-8 decode. Any failure, such as an empty or foreign token, is logged and gives null.
        /// </summary>
        private static string ReadToken() {
            try {
                PluginContext.Log.Info("ReadToken");
                if (Settings.Default.debug) {
                    PluginContext.Log.Info($"Читаем токен без расшифровки, так как включен debug режим");

                    return Settings.Default.token;
                }

                var bytes = FromBase64String(Settings.Default.token);
                var s = UTF8.GetBytes(seed);
                var decrypt = ProtectedData.Unprotect(bytes, s, CurrentUser);
                var s1 = UTF8.GetString(decrypt);

                PluginContext.Log.Info($"Прочитали токен");
                
                return s1;
            } catch (Exception e) {
                PluginContext.Log.Error("Не удалось прочитать токен " + e);
                return null;
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            PluginContext.Log.Error(e.ToString());
        }

        /// <summary>
        /// Only logs the split order and the target cash register ids; no notification is sent.
        /// </summary>
        private void OnOrderSplitByCashRegisters((IOrder mainOrder, Guid[] cashRegisterIds, IUser author) ctx) {
            PluginContext.Log.Info(nameof(OnOrderSplitByCashRegisters));
            PluginContext.Log.Info($"{ctx.mainOrder.Id} -> {JsonConvert.SerializeObject(ctx.cashRegisterIds)}");
        }

        /// <summary>
        /// Updated by the screen observer and read only for logging in the order handler.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        public void Dispose() {
            // Emptying the stack in LIFO order disposes the socket, observers and payment
            // registration in reverse creation order. The null check covers a constructor that
            // failed before the stack existed.
            while (subscriptions?.Count > 0)
                subscriptions.Pop().Dispose();

            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;

            // Shuts down only the Application that InitializeUiDispatcher created, not the host's.
            if (uiDispatcherCreated)
                ShutdownUiDispatcher();
            // Disposing the timer stops future cleanup ticks; the lists are cleared afterwards.
            timer?.Dispose();
            closed_reserves.Clear();
            closed_orders.Clear();
        }

        /// <summary>
        /// Sends create_order for newly inserted open orders, close_order for updates that reach
        /// Closed, and change_order for other updates. Deletions and inserts in any other status
        /// send nothing. Exceptions, including socket failures, are logged and not rethrown.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value) {
            try {
                PluginContext.Log.Info($"Order changed {value.Entity.Id} screen {CurrentScreen?.GetType().Name} event type {value.EventType} status {value.Entity.Status}");
                if (value.EventType == EntityEventType.Inserted) {
                    if (value.Entity.Status == OrderStatus.Open) {
                        PluginContext.Log.Info($"Оповещаем об открытии заказа {value.Entity.Id}");
                        this._socket.Notification("create_order", value.Entity.Id);
                    }
                } else if (value.EventType == EntityEventType.Updated) {
                    if (value.Entity.Status == OrderStatus.Closed) {
                        // Check and add happen under one lock, so two concurrent Closed updates
                        // for one order cannot both pass; the notification is sent outside the
                        // lock.
                        lock (monitor_lock_object) {
                            if (closed_orders.Any(x => x.Item1 == value.Entity.Id)) {
                                PluginContext.Log.Info($"Уже обрабатывали закрытие заказа {value.Entity.Id}, пропускаем");
                                return;
                            }

                            closed_orders.Add((value.Entity.Id, DateTime.Now));
                        }
                        PluginContext.Log.Info($"Оповещаем о закрытии заказа {value.Entity.Id}");
                        this._socket.Notification("close_order", value.Entity.Id);
                    } else {
                        PluginContext.Log.Info($"Оповещаем об изменении заказа {value.Entity.Id}");
                        this._socket.Notification("change_order", value.Entity.Id);
                    }
                }
            } catch (Exception e) {
                PluginContext.Log.Error($"Ошибка при отправке уведомления о заказе {value.Entity.Id} {e}");
            }
        }
        
        public void OnError(Exception error) {
        }

        public void OnCompleted() {
        }

        /// <summary>
        /// Follows the same pattern as the order handler. Inserts send create_reserve, Cancelled or
        /// Deleted updates send close_reserve once per lifetime window, and other updates send
        /// update_reserve. The related order id can be null when the reserve has no order.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IReserve> value) {
            try {
                if (value.EventType == EntityEventType.Inserted) {
                    PluginContext.Log.Info($"Создали бронь \"{value.Entity.Id}\" статус \"{value.Entity.Status}\" банкет \"{value.Entity.IsBanquet}\"");
                    this._socket.Notification("create_reserve", value.Entity.Order?.Id, value.Entity.Id);
                } else if (value.EventType == EntityEventType.Updated) {
                    PluginContext.Log.Info($"Бронь \"{value.Entity.Id}\" статус \"{value.Entity.Status.GetDescription()}\" причина отмены \"{value.Entity.CancelReason}\"  время приходя гостя \"{value.Entity.GuestsComingTime}\"");
                    if (value.Entity.Status is ReserveStatus.Cancelled or ReserveStatus.Deleted) {
                        lock (monitor_lock_object) {
                            if (closed_reserves.Any(x => x.Item1 == value.Entity.Id)) {
                                PluginContext.Log.Info($"Уже обрабатывали закрытие брони {value.Entity.Id}, пропускаем");
                                return;
                            }

                            closed_reserves.Add((value.Entity.Id, DateTime.Now));
                        }
                        this._socket.Notification("close_reserve", value.Entity.Order?.Id, value.Entity.Id);
                    } else {
                        this._socket.Notification("update_reserve", value.Entity.Order?.Id, value.Entity.Id);
                    }
                }
            } catch (Exception e) {
                PluginContext.Log.Error($"Ошибка при отправке уведомления о брони {value.Entity.Id} {e}");
            }
        }

        public void OnNext(IScreen value) {
            CurrentScreen = value;
        }

        /// <summary>
        /// Looked up on every access, so it reflects the current list of active payment types. The
        /// result is the first match for that key, or null when none is active.
        /// </summary>
        public static IPaymentType PaymentType { get => PluginContext.Operations.GetActivePaymentTypes("YandexEda").FirstOrDefault(); }
        
        /// <summary>
        /// Must match the attribute on the class and the module id used in external operations
        /// between terminals.
        /// </summary>
        internal const int moduleId = 21096518;

        /// <summary>
        /// Timer callback that removes list entries at or older than the lifetime threshold. It
        /// uses TryEnter so a tick is skipped, not blocked, while a handler holds the lock; the
        /// finally exits only because TryEnter succeeded.
        /// </summary>
        private void ClearClosedOrders(object state) {
            if (!Monitor.TryEnter(monitor_lock_object))
                return;
                
            try {
                var threshold = DateTime.Now - _closedItemsLifetime;
                
                // Удаляем старые записи из списка закрытых заказов
                var removedOrders = closed_orders.RemoveAll(x => x.Item2 <= threshold);
                // RemoveAll returns the number removed, so the summary log appears only when
                // something was actually dropped.
                var removedReserves = closed_reserves.RemoveAll(x => x.Item2 <= threshold);
                
                if (removedOrders > 0 || removedReserves > 0) {
                    PluginContext.Log.Info($"Очищены старые закрытые сущности. " +
                                          $"Заказы: {removedOrders}, брони: {removedReserves}");
                }

                PluginContext.Log.Info($"Список закрытых заказов очищен");
            } catch (Exception e) {
                PluginContext.Log.Error($"Ошибка при очистке списка закрытых заказов {e}");
            } finally {
                Monitor.Exit(monitor_lock_object);
            }
        }
        
        /// <summary>
        /// Shared by both OnNext handlers and ClearClosedOrders; it guards closed_orders and
        /// closed_reserves.
        /// </summary>
        private readonly object monitor_lock_object = new object();
        /// <summary>
        /// Reuses an existing Application when the host already has one. Otherwise it starts an STA
        /// thread running a new Application with explicit shutdown and blocks until its Startup
        /// event fires, so Application.Current is set before returning.
        /// </summary>
        private static void InitializeUiDispatcher() {
            if (Application.Current != null) {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false)) {
                var uiThread = new Thread(() => {
                    var app = new Application{ShutdownMode = ShutdownMode.OnExplicitShutdown};
                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, so the event is released
                    // exactly once and the wait below cannot hang on a second Startup.
                    startupHandler = (s, e) => {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                
                uiThreadStartedSignal.WaitOne();
                // Set only on the path that created the Application, so Dispose never shuts down a
                // dispatcher the host owns.
                uiDispatcherCreated = true;
            }
        }

        private static bool uiDispatcherCreated;

        /// <summary>
        /// Queues shutdown on the Application's own dispatcher thread; explicit shutdown mode means
        /// the thread keeps running until this call.
        /// </summary>
        private static void ShutdownUiDispatcher() {
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
