// Stand-in for the host program behind PluginContext: a plain in-memory till (restaurant, sections and
// tables, products, payment types, terminals, users, orders, reserves, clients, payments) whose
// operations do the work on that data and fire the notifications the plug-in subscribes to.
// The host's licence check is not modelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class ConsoleLog : ILog
    {
        public bool Echo { get; set; } = true;

        private void Write(string level, string message)
        {
            if (Echo) Console.WriteLine("[plugin " + level + "] " + message);
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
    }

    public class InMemoryHost : IOperationService, INotificationService, IIntegrationService
    {
        private readonly Subject<(IOrder order, Guid[] splitOrderIds, IUser user)> _orderSplit = new Subject<(IOrder, Guid[], IUser)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IReserve>> _reserveChanged = new Subject<EntityChangedEventArgs<IReserve>>();
        private readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        private readonly Subject<ICafeSession> _cafeSessionOpening = new Subject<ICafeSession>();
        /// <summary>Notifications reach the plug-in in order on the host's own thread, not inside the operation that caused them.</summary>
        private readonly IScheduler _notificationThread = new EventLoopScheduler(start => new System.Threading.Thread(start) { IsBackground = true, Name = "host notifications" });
        private int _nextOrderNumber = 1;
        private int _nextChequeNumber = 1;

        public Restaurant Restaurant { get; set; } = new Restaurant();
        public List<TerminalsGroup> TerminalsGroups { get; } = new List<TerminalsGroup>();
        public TerminalsGroup HostGroup { get; set; }
        public ITerminal HostTerminal { get; set; }
        public List<Section> Sections { get; } = new List<Section>();
        public List<PointOfSale> PointsOfSale { get; } = new List<PointOfSale>();
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<Reserve> Reserves { get; } = new List<Reserve>();
        public List<Client> Clients { get; } = new List<Client>();
        public bool CafeSessionOpen { get; set; } = true;
        public string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "front-host-data");

        public List<string> Messages { get; } = new List<string>();
        public Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>> MenuButtons { get; } = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public Dictionary<(string service, string operation), Func<object, object>> ExternalOperations { get; } = new Dictionary<(string, string), Func<object, object>>();
        public Action<string> Output { get; set; } = Console.WriteLine;

        /// <summary>
        /// A small restaurant: one hall with five tables, a kitchen and a bar with their cash registers,
        /// a few products, the "YandexEda" payment type and a cashier who signs in with the given PIN.
        /// </summary>
        public static InMemoryHost WithSmallRestaurant(string pin)
        {
            var host = new InMemoryHost();
            var terminal = new Terminal();
            host.HostTerminal = terminal;
            host.HostGroup = new TerminalsGroup { MainTerminal = terminal };
            host.HostGroup.Terminals.Add(terminal);
            host.TerminalsGroups.Add(host.HostGroup);
            var hall = new Section { Name = "Основной зал", TerminalsGroup = host.HostGroup, Schema = new SectionSchema { Width = 800, Height = 600 } };
            for (var number = 1; number <= 5; number++)
                hall.Schema.Elements.Add(new TableElement { Table = hall.AddTable(number), X = number * 120, Y = 100, Width = 80, Height = 80 });
            host.Sections.Add(hall);
            var kitchen = new CookingPlaceType { Name = "Кухня" };
            var bar = new CookingPlaceType { Name = "Бар" };
            host.PointsOfSale.Add(new PointOfSale { Name = "Кухня" });
            host.PointsOfSale[0].CookingPlaceTypes.Add(kitchen);
            host.PointsOfSale.Add(new PointOfSale { Name = "Бар" });
            host.PointsOfSale[1].CookingPlaceTypes.Add(bar);
            var sourCream = new Product { Number = "900", Name = "Сметана", Price = 30m, Type = ProductType.Modifier, CookingPlaceType = kitchen };
            var soup = new Product { Number = "101", Name = "Борщ", Price = 350m, TaxPercent = 20m, CookingPlaceType = kitchen };
            soup.SimpleModifiers.Add(new SimpleModifier { Product = sourCream, DefaultAmount = 1 });
            host.Products.AddRange(new[]
            {
                soup,
                new Product { Number = "102", Name = "Котлета", Price = 280m, TaxPercent = 20m, CookingPlaceType = kitchen },
                new Product { Number = "201", Name = "Чай", Price = 120m, TaxPercent = 20m, CookingPlaceType = bar },
                new Product { Number = "301", Name = "Обслуживание", Price = 100m, Type = ProductType.Service, CookingPlaceType = kitchen },
                sourCream,
            });
            host.PaymentTypes.Add(new PaymentType { Id = new Guid("5e1f0000-0000-0000-0000-00000000eda0"), Name = "YandexEda" });
            host.PaymentTypes.Add(new PaymentType { Name = "Наличные" });
            host.Users.Add(new User { Name = "Кассир", Pin = pin, CellPhone = "+70000000000" });
            return host;
        }

        /// <summary>Puts this host behind PluginContext, with the given log.</summary>
        public void Install(ILog log)
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = log;
        }

        #region Notifications
        public IObservable<(IOrder order, Guid[] splitOrderIds, IUser user)> OrderSplittedByCashRegisters => _orderSplit.ObserveOn(_notificationThread);
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged.ObserveOn(_notificationThread);
        public IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged => _reserveChanged.ObserveOn(_notificationThread);
        public IObservable<IScreen> ScreenChanged => _screenChanged.ObserveOn(_notificationThread);
        public IObservable<ICafeSession> CafeSessionOpening => _cafeSessionOpening.ObserveOn(_notificationThread);

        private void Changed(Order order, EntityEventType type) => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, type));
        private void Changed(Reserve reserve, EntityEventType type) => _reserveChanged.OnNext(new EntityChangedEventArgs<IReserve>(reserve, type));
        #endregion

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(DataDirectory);
            return DataDirectory;
        }

        #region Organization
        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminalsGroup GetHostTerminalsGroup() => HostGroup;
        public IReadOnlyList<ITerminalsGroup> GetTerminalsGroups() => TerminalsGroups;
        public IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group) => ((TerminalsGroup)group).Terminals;
        public ITerminal GetHostTerminal() => HostTerminal;
        public bool IsAllCafeSessionsOpen() => CafeSessionOpen;
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Sections;
        public IReadOnlyList<ITable> GetTables() => Sections.SelectMany(s => s.TableList).ToList();
        public ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section) => ((Section)section).Schema;

        public IPointOfSale TryGetPointOfSaleByCookingPlaceType(ICookingPlaceType cookingPlaceType) =>
            PointsOfSale.FirstOrDefault(p => cookingPlaceType != null && p.CookingPlaceTypes.Contains(cookingPlaceType));

        /// <summary>The point of sale whose cash register takes the product: by cooking place type, else the first one.</summary>
        private PointOfSale PointOfSaleOf(IProduct product) =>
            (PointOfSale)TryGetPointOfSaleByCookingPlaceType(product?.CookingPlaceType) ?? PointsOfSale.FirstOrDefault();

        /// <summary>Routes the call to the handler registered for that service and operation.</summary>
        public TResult CallExternalOperation<TRequest, TResult>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal)
        {
            if (!ExternalOperations.TryGetValue((serviceName, operationName), out var handler))
                throw new InvalidOperationException($"No operation {serviceName}/{operationName} on terminal {terminal?.Id}");
            return (TResult)handler(request);
        }

        public IDisposable RegisterExternalOperation<TRequest, TResult>(string serviceName, string operationName, Func<TRequest, TResult> handler)
        {
            ExternalOperations[(serviceName, operationName)] = request => handler((TRequest)request);
            return new Registration(() => ExternalOperations.Remove((serviceName, operationName)));
        }
        #endregion

        #region UI
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> onClick)
        {
            MenuButtons[caption] = onClick;
            return new Registration(() => MenuButtons.Remove(caption));
        }

        public void AddErrorMessage(string message, string source) => Message("error", message, source);
        public void AddNotificationMessage(string message, string source) => Message("notification", message, source);

        private void Message(string kind, string message, string source)
        {
            var line = $"[{kind}] {source}: {message}";
            lock (Messages) Messages.Add(line);
            Output?.Invoke(line);
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentReturns, FiscalPaymentTypeGroup group)
        {
            PaymentSystems.Add(processor);
            return new Registration(() => PaymentSystems.Remove(processor));
        }
        #endregion

        #region Users and payment types
        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Wrong PIN");
            return new Credentials(user);
        }

        public IUser GetUserById(Guid id) => Users.FirstOrDefault(u => u.Id == id) ?? throw new EntityNotFoundException(id, "User not found");

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name) =>
            PaymentTypes.Where(p => p.IsActive && (name == null || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))).ToList();

        public IPaymentType GetPaymentTypeById(Guid id) => PaymentTypes.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException(id, "Payment type not found");
        #endregion

        #region Orders
        public List<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = true) =>
            Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).Cast<IOrder>().ToList();

        public IOrder TryGetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id);

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new EntityNotFoundException(id, "Order not found");

        private Order Open(IOrder order)
        {
            var o = (Order)GetOrderById(order.Id);
            if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
                throw new ConstraintViolationException($"Order {o.Number} is {o.Status}");
            if (o.Locked)
                throw new EntityAlreadyInUseException($"Order {o.Number} is in use");
            return o;
        }

        private void CheckCafeSession()
        {
            if (!CafeSessionOpen)
                throw new ConstraintViolationException("Cafe session is closed");
        }

        /// <summary>Adds an order to the till, as a cashier would open one.</summary>
        public Order AddOrder(Order order)
        {
            PutOrder(order);
            Changed(order, EntityEventType.Insert);
            return order;
        }

        private void PutOrder(Order order)
        {
            order.Number = _nextOrderNumber++;
            order.LastChangedTerminalId = HostGroup?.MainTerminal?.Id;
            Orders.Add(order);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)GetOrderById(order.Id)).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials)
        {
            var o = Open(order);
            o.ExternalData[key] = item.Value;
            Changed(o, EntityEventType.Update);
        }

        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials)
        {
            var o = Open(order);
            foreach (var item in items.OfType<ProductItem>())
                item.PrintTime = DateTime.Now;
            Changed(o, EntityEventType.Update);
        }

        public void BillOrder(IOrder order, int copies, ICredentials credentials)
        {
            var o = Open(order);
            if (o.Status != OrderStatus.New)
                throw new ConstraintViolationException($"Order {o.Number} is already billed");
            o.Status = OrderStatus.Bill;
            Changed(o, EntityEventType.Update);
        }

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            var o = Open(order);
            if (o.Status != OrderStatus.Bill)
                throw new ConstraintViolationException($"Order {o.Number} is not billed");
            o.Status = OrderStatus.New;
            Changed(o, EntityEventType.Update);
        }

        public IPaymentItem AddPaymentItem(decimal amount, ExternalPaymentItemAdditionalData externalData, IPaymentType paymentType, IOrder order, ICredentials userIdentity) =>
            AddPayment(amount, false, false, externalData, paymentType, order);

        public IPaymentItem AddExternalPaymentItem(decimal amount, bool isProcessed, ExternalPaymentItemAdditionalData externalData, IPaymentType paymentType, IOrder order, ICredentials userIdentity)
        {
            if (!paymentType.CanBeExternalProcessed)
                throw new ConstraintViolationException($"Payment type {paymentType.Name} cannot be processed externally");
            return AddPayment(amount, true, isProcessed, externalData, paymentType, order);
        }

        private IPaymentItem AddPayment(decimal amount, bool external, bool processed, ExternalPaymentItemAdditionalData data, IPaymentType paymentType, IOrder order)
        {
            var o = Open(order);
            if (amount < 0)
                throw new ConstraintViolationException("Negative payment sum");
            var item = new PaymentItem
            {
                Sum = amount,
                Type = paymentType,
                AdditionalData = data,
                IsProcessedExternally = external,
                Status = processed ? PaymentStatus.Processed : PaymentStatus.PROGRESS,
            };
            o.PaymentList.Add(item);
            Changed(o, EntityEventType.Update);
            return item;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials userIdentity) => DeletePayment(paymentItem, order, false);

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials userIdentity) => DeletePayment(paymentItem, order, true);

        private void DeletePayment(IPaymentItem paymentItem, IOrder order, bool external)
        {
            var o = Open(order);
            var item = PaymentItemOf(o, paymentItem);
            if (item.IsProcessedExternally != external)
                throw new ConstraintViolationException(external ? "Payment item is not external" : "External payment item must be deleted as external");
            if (item.Status == PaymentStatus.Processed)
                throw new ConstraintViolationException("Processed payment item cannot be deleted");
            o.PaymentList.Remove(item);
            Changed(o, EntityEventType.Update);
        }

        private static PaymentItem PaymentItemOf(Order order, IPaymentItem paymentItem) =>
            order.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id) ?? throw new EntityNotFoundException(paymentItem.Id, "Payment item not found");

        public void ChangePaymentItemSum(decimal sum, decimal tips, decimal chequeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var o = Open(order);
            var item = PaymentItemOf(o, paymentItem);
            item.Sum = sum;
            Changed(o, EntityEventType.Update);
        }

        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            CheckCafeSession();
            var o = Open(order);
            if (o.PaymentList.Sum(p => p.Sum) < o.ResultSum)
                throw new PaymentActionFailedException("Fiscal cheque failed: payments do not cover the order");
            o.IsFiscalizedBeforePayment = true;
            o.Cheques.Add(_nextChequeNumber++);
            foreach (var p in o.PaymentList)
                p.IsFiscalizedLocally = true;
            Changed(o, EntityEventType.Update);
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            CheckCafeSession();
            var o = Open(order);
            if (o.PaymentList.Sum(p => p.Sum) < o.ResultSum)
                throw new PaymentActionFailedException($"Payments do not cover order {o.Number}");
            foreach (var p in o.PaymentList)
                p.Status = PaymentStatus.Processed;
            if (!o.IsFiscalizedBeforePayment)
                o.Cheques.Add(_nextChequeNumber++);
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
            Changed(o, EntityEventType.Update);
        }

        public CheckSplitResultDto NeedToSplitOrderBeforePayment(IOrder order)
        {
            var groups = ((Order)GetOrderById(order.Id)).ProductItems.Select(i => PointOfSaleOf(i.Product)).Distinct().ToList();
            return new CheckSplitResultDto
            {
                CheckSplitRequiredResult = groups.Count > 1 ? CheckSplitRequiredResult.REQUIRED : CheckSplitRequiredResult.NOT_REQUIRED,
                PointOfSale = groups.FirstOrDefault() ?? PointsOfSale.FirstOrDefault(),
            };
        }

        /// <summary>
        /// One new order for each point of sale that the items belong to; the order that was split goes away.
        /// An order of one point of sale stays as it is.
        /// </summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            var o = Open(order);
            var groups = o.ProductItems.GroupBy(i => PointOfSaleOf(i.Product)).ToList();
            if (groups.Count < 2)
                return new List<IOrder> { o };
            if (o.PaymentList.Any())
                throw new ConstraintViolationException($"Order {o.Number} has payments and cannot be split");
            var children = groups.Select(g => AddOrder(new Order
            {
                TableList = o.TableList.ToList(),
                Waiter = o.Waiter,
                Cashier = o.Cashier,
                GuestList = o.GuestList.ToList(),
                Customers = o.Customers.ToList(),
                ItemList = g.Cast<IOrderRootItem>().ToList(),
            })).ToList();
            Orders.Remove(o);
            o.Status = OrderStatus.Deleted;
            Changed(o, EntityEventType.Update);
            _orderSplit.OnNext((o, children.Select(c => c.Id).ToArray(), ((Credentials)credentials).User));
            return children;
        }

        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            var o = Open(order);
            o.Customers.Remove(client.Id);
            Changed(o, EntityEventType.Update);
        }

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            var o = Open(order);
            if (!o.Customers.Contains(client.Id))
                o.Customers.Add(client.Id);
            Changed(o, EntityEventType.Update);
        }
        #endregion

        #region Reserves and clients
        public IReserve GetReserveById(Guid id) => Reserves.FirstOrDefault(r => r.Id == id) ?? throw new EntityNotFoundException(id, "Reserve not found");

        public IReserve TryGetReserveByExternalId(Guid externalId) => Reserves.FirstOrDefault(r => r.ExternalId == externalId);

        public IReadOnlyList<IReserve> GetReserves() => Reserves;

        public void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials)
        {
            var r = (Reserve)GetReserveById(reserve.Id);
            if (r.Status == ReserveStatus.Closed)
                throw new ConstraintViolationException("Reserve is already closed");
            r.Status = ReserveStatus.Closed;
            r.CancelReason = reason;
            Changed(r, EntityEventType.Update);
        }

        public IClient GetClientById(Guid id) => Clients.FirstOrDefault(c => c.Id == id) ?? throw new EntityNotFoundException(id, "Client not found");

        public IClient TryGetClientByPhone(string phone, ICredentials credentials) =>
            Clients.FirstOrDefault(c => c.PhoneList.Any(p => p.Value == phone));

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            if (phones.Any(p => TryGetClientByPhone(p.PhoneValue, credentials) != null))
                throw new ConstraintViolationException("Phone already belongs to a client");
            var client = new Client { Id = id, Name = name, PhoneList = phones.Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }).ToList() };
            Clients.Add(client);
            return client;
        }
        #endregion

        #region Menu and edit sessions
        public IHierarchicalMenu GetHierarchicalMenu() => new Menu { Products = Products };

        public IProduct GetProductById(Guid id) => Products.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException(id, "Product not found");

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>Applies the session's changes in the order they were made, then reports what changed.</summary>
        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = (EditSession)editSession;
            if (credentials == null)
                throw new ConstraintViolationException("No credentials");
            foreach (var change in session.Changes)
                change(this);
            session.NewOrders.ForEach(PutOrder);
            Reserves.AddRange(session.NewReserves);
            foreach (var order in session.NewOrders)
                Changed(order, EntityEventType.Insert);
            foreach (var reserve in session.NewReserves)
                Changed(reserve, EntityEventType.Insert);
            foreach (var order in session.TouchedOrders.Except(session.NewOrders).Where(Orders.Contains))
                Changed(order, EntityEventType.Update);
            foreach (var reserve in session.TouchedReserves.Except(session.NewReserves))
                Changed(reserve, EntityEventType.Update);
            return session;
        }
        #endregion

        private sealed class Registration : IDisposable
        {
            private Action _dispose;
            public Registration(Action dispose) => _dispose = dispose;
            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class Credentials : ICredentials
    {
        public Credentials(User user) => User = user;
        public User User { get; }
    }

    /// <summary>Records changes to apply at SubmitChanges; the new entities it hands out are the ones it adds then.</summary>
    public class EditSession : IEditSession, ISubmittedEntities
    {
        internal readonly List<Action<InMemoryHost>> Changes = new List<Action<InMemoryHost>>();
        internal readonly List<Order> NewOrders = new List<Order>();
        internal readonly List<Reserve> NewReserves = new List<Reserve>();
        internal readonly HashSet<Order> TouchedOrders = new HashSet<Order>();
        internal readonly HashSet<Reserve> TouchedReserves = new HashSet<Reserve>();

        public bool HasChanges => Changes.Count > 0 || NewOrders.Count > 0 || NewReserves.Count > 0;

        private void OnOrder(IOrderStub stub, Action<Order> change)
        {
            var order = (Order)stub;
            TouchedOrders.Add(order);
            Changes.Add(_ => change(order));
        }

        private void OnReserve(IReserveStub stub, Action<Reserve> change)
        {
            var reserve = (Reserve)stub;
            TouchedReserves.Add(reserve);
            Changes.Add(_ => change(reserve));
        }

        private void OnClient(IClient client, Action<Client> change) => Changes.Add(_ => change((Client)client));

        public INewOrderStub CreateOrder(IReadOnlyList<ITable> tables)
        {
            var order = new Order { TableList = tables.ToList() };
            NewOrders.Add(order);
            return order;
        }

        public INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var guest = new Guest { Name = name };
            OnOrder(order, o => o.GuestList.Add(guest));
            return guest;
        }

        public INewOrderProductItemStub AddOrderProductItem(int amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest)
        {
            var item = new ProductItem { Product = product, Amount = amount, Guest = guest as IOrderGuestItem };
            OnOrder(order, o => o.ItemList.Add(item));
            return item;
        }

        public void AddOrderModifierItem(int amount, IProduct modifier, object productGroup, IOrderStub order, INewOrderProductItemStub productItem) =>
            OnOrder(order, o => ((ProductItem)productItem).Modifiers.Add(new ModifierItem { Product = modifier, Amount = amount }));

        public void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order) => OnOrder(order, o => o.EstimatedGuestsCount = count);

        public void ChangeOrderWaiter(IOrderStub order, IUser waiter) => OnOrder(order, o => o.Waiter = waiter);

        public void ChangeOrderCookingItemAmount(int amount, IOrderProductItem item, IOrder order) => OnOrder(order, o => ((ProductItem)item).Amount = amount);

        public void ChangeOrderModifierItemAmount(int amount, IOrder order, IOrderProductItem item, IOrderModifierItem modifier) =>
            OnOrder(order, o => ((ModifierItem)modifier).Amount = amount);

        public void DeleteOrderItem(IOrder order, IOrderProductItem item) => OnOrder(order, o => o.ItemList.Remove(item));

        public INewReserveStub CreateBanquet(DateTime estimatedStartTime, string source, IClient client, IReadOnlyList<ITable> tables) =>
            NewReserve(estimatedStartTime, client, tables, true);

        public INewReserveStub CreateReserve(DateTime estimatedStartTime, string source, IClient client, IReadOnlyList<ITable> tables) =>
            NewReserve(estimatedStartTime, client, tables, false);

        private Reserve NewReserve(DateTime start, IClient client, IReadOnlyList<ITable> tables, bool banquet)
        {
            var reserve = new Reserve { EstimatedStartTime = start, Client = client, TableList = tables.ToList(), IsBanquet = banquet };
            NewReserves.Add(reserve);
            return reserve;
        }

        public void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve) => OnReserve(reserve, r => r.Duration = duration);
        public void ChangeReserveGuestsCount(int count, IReserveStub reserve) => OnReserve(reserve, r => r.GuestsCount = count);
        public void ChangeReserveComment(string comment, IReserveStub reserve) => OnReserve(reserve, r => r.Comment = comment);
        public void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserveStub reserve) => OnReserve(reserve, r => r.EstimatedStartTime = estimatedStartTime);
        public void ChangeReserveTables(IReadOnlyList<ITable> tables, IReserveStub reserve) => OnReserve(reserve, r => r.TableList = tables.ToList());

        public void BindReserveToOrder(IReserveStub reserve, IOrderStub order) => OnReserve(reserve, r =>
        {
            var o = (Order)order;
            r.Order = o;
            r.IsBanquet = true;
            o.ReserveId = r.Id;
            o.IsBanquetOrder = true;
        });

        public void ChangeClientName(string name, IClient client) => OnClient(client, c => c.Name = name);
        public void ChangeClientBirthDate(DateTime? birthDate, IClient client) => OnClient(client, c => c.BirthDate = birthDate);
        public void ChangeClientGender(Gender gender, IClient client) => OnClient(client, c => c.Gender = gender);
        public void ChangeClientReceivesPromotionalNotifications(bool value, IClient client) => OnClient(client, c => c.ReceivesPromotionalNotifications = value);
        public void ChangeClientReceivesLoyaltySystemNotifications(bool value, IClient client) => OnClient(client, c => c.ReceivesLoyaltySystemNotifications = value);

        public void ChangeClientPhones(List<PhoneDto> phones, IClient client)
        {
            var current = client.Phones.Select(p => (p.Value, p.IsMain));
            if (!current.SequenceEqual(phones.Select(p => (p.PhoneValue, p.IsMain))))
                OnClient(client, c => c.PhoneList = phones.Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }).ToList());
        }

        public IOrder Get(INewOrderStub order) => (IOrder)order;
        public IReserve Get(INewReserveStub reserve) => (IReserve)reserve;
    }
}
