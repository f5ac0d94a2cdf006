// Stand-in for the host program's SDK (Resto.Front.Api): the types and members that the plug-in's
// compiled files call, written from those call sites. The data behind them lives in InMemoryHost.cs.
using System;
using System.Collections.Generic;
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
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface ICafeSession { }

    public interface INotificationService
    {
        IObservable<(IOrder order, Guid[] splitOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<ICafeSession> CafeSessionOpening { get; }
    }

    public interface IOperationService
    {
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<ITerminalsGroup> GetTerminalsGroups();
        IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group);
        TResult CallExternalOperation<TRequest, TResult>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal);
        IDisposable RegisterExternalOperation<TRequest, TResult>(string serviceName, string operationName, Func<TRequest, TResult> handler);
        ITerminal GetHostTerminal();
        bool IsAllCafeSessionsOpen();
        IPointOfSale TryGetPointOfSaleByCookingPlaceType(ICookingPlaceType cookingPlaceType);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> onClick);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentReturns, FiscalPaymentTypeGroup group);
        ICredentials AuthenticateByPin(string pin);
        IUser GetUserById(Guid id);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name);
        IPaymentType GetPaymentTypeById(Guid id);
        IPaymentItem AddPaymentItem(decimal amount, ExternalPaymentItemAdditionalData externalData, IPaymentType paymentType, IOrder order, ICredentials userIdentity);
        IPaymentItem AddExternalPaymentItem(decimal amount, bool isProcessed, ExternalPaymentItemAdditionalData externalData, IPaymentType paymentType, IOrder order, ICredentials userIdentity);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials userIdentity);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials userIdentity);
        void ChangePaymentItemSum(decimal sum, decimal tips, decimal chequeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        List<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = true);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);
        CheckSplitResultDto NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printCheque, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void BillOrder(IOrder order, int copies, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        IReserve GetReserveById(Guid id);
        IReserve TryGetReserveByExternalId(Guid externalId);
        IReadOnlyList<IReserve> GetReserves();
        void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials);
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        IReadOnlyList<ITable> GetTables();
        ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section);
        IClient GetClientById(Guid id);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        IHierarchicalMenu GetHierarchicalMenu();
        IProduct GetProductById(Guid id);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    /// <summary>The host's services as the plug-in reaches them; the host sets them before it constructs the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static Action<string> ShutdownHandler { get; set; }

        /// <summary>
        /// Only invokes ShutdownHandler, and does nothing when no handler is set; in the
        /// Resto.Front.Api SDK, PluginContext.Shutdown asks the host to unload the plug-in with the
        /// given reason. ShutdownHandler has no counterpart in the SDK's PluginContext and is the
        /// only way the stub passes the reason on.
        /// </summary>
        public static void Shutdown(string reason) => ShutdownHandler?.Invoke(reason);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute { }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface ICookingPlaceType { Guid Id { get; } string Name { get; } }

    public enum ProductType { Dish, Goods, Modifier, Service }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        string Number { get; }
        bool IsActive { get; }
        ProductType Type { get; }
        ICookingPlaceType CookingPlaceType { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
        int DefaultAmount { get; }
    }

    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProduct> Products { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum Gender { NotSpecified, Male, Female }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPhone> Phones { get; }
        DateTime? BirthDate { get; }
        Gender Gender { get; }
        string Comment { get; }
        bool ReceivesPromotionalNotifications { get; }
        bool ReceivesLoyaltySystemNotifications { get; }
    }

    public interface IReserveStub { Guid Id { get; } }

    public enum ReserveStatus
    {
        New,
        Started,
        COMING = Started,
        Closed,
        CLOSED = Closed,
        Delete,
    }

    public enum ReserveCancelReason { ClientNotAppeared, ClientRefused, Other }

    public interface IReserve : IReserveStub
    {
        IOrder Order { get; }
        ReserveStatus Status { get; }
        bool IsBanquet { get; }
        DateTime? GuestsComingTime { get; }
        DateTime EstimatedStartTime { get; }
        ReserveCancelReason? CancelReason { get; }
        IReadOnlyList<ITable> Tables { get; }
        int GuestsCount { get; }
        TimeSpan Duration { get; }
        string Comment { get; }
        IClient Client { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Insert, Update, Delete }

    public class EntityChangedEventArgs<TEntity>
    {
        public EntityChangedEventArgs(TEntity entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public TEntity Entity { get; }
        public EntityEventType EventType { get; }
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    public class CheckSplitResultDto
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
        public IPointOfSale PointOfSale { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum CheckSplitRequiredResult
    {
        NOT_REQUIRED,
        REQUIRED,
        To_Split = REQUIRED,
        IDN_REQUIRED,
        Already_Splitted,
    }

    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum PaymentStatus
    {
        New,
        PROGRESS,
        Proceed = PROGRESS,
        Processed,
        Storned,
    }

    public interface IOrderStub { Guid Id { get; } }

    public interface IOrderGuestItemStub { Guid Id { get; } }

    public interface IOrderGuestItem : IOrderGuestItemStub { string Name { get; } }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        DateTime? PrintTime { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal? TaxPercent { get; }
        decimal ResultSum { get; }
        decimal Amount { get; }
        decimal Price { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal? TaxPercent { get; }
        decimal ResultSum { get; }
        decimal Amount { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        IOrderGuestItem Guest { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal? TaxPercent { get; }
        decimal ResultSum { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        decimal ProcessedPaymentsSum { get; }
        bool IsFiscalizedBeforePayment { get; }
        bool IsBanquetOrder { get; }
        bool WasPrepaid { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        Guid? ReserveId { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        Guid? LastChangedTerminalId { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
    }

    public interface IDeliveryOrder : IOrder { }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ICashRegister { bool IsOfdSupported { get; } }

    public interface ICurrency { string IsoName { get; } }

    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
        ICashRegister CashRegister { get; }
    }

    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        string IikoUid { get; }
        ICurrency Currency { get; }
    }

    public interface ITerminal { Guid Id { get; } }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        ITerminal MainTerminal { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        bool FiscalChequeBeforePaymentEnabled { get; }
        ITerminalsGroup TerminalsGroup { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        int SeatingCapacity { get; }
        bool IsActive { get; }
        IRestaurantSection RestaurantSection { get; }
    }

    public interface ITableElement
    {
        ITable Table { get; }
        int X { get; }
        int Y { get; }
        int Z { get; }
        int Angle { get; }
        int Width { get; }
        int Height { get; }
    }

    public interface ISectionSchema
    {
        int Width { get; }
        int Height { get; }
        IReadOnlyList<ITableElement> TableElements { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public enum FiscalPaymentTypeGroup { Cash, Card, Credit }

    public interface IOrganizationDetailsInfo { string Code { get; } }

    public interface IPaymentDataContext { string GetCustomData(); }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool PrintCheque { get; }
        bool CanBeExternalProcessed { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        bool IsProcessedExternally { get; }
        bool IsProcessedAsDiscount { get; }
        bool IsFiscalizedLocally { get; }
        ExternalPaymentItemAdditionalData AdditionalData { get; }
        IPointOfSale PointOfSale { get; }
        IOrganizationDetailsInfo OrganizationDetailsInfo { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult { }

    public class StringInputDialogResult : IInputDialogResult { public string Result { get; set; } }

    public class BarcodeInputDialogResult : IInputDialogResult { public string Barcode { get; set; } }

    public class CardInputDialogResult : IInputDialogResult { public string Track2 { get; set; } }

    public enum NumericInputMode { None, Simple }

    public class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnablePhone { get; set; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface INewOrderStub : IOrderStub { }

    public interface INewOrderGuestItemStub : IOrderGuestItemStub { }

    public interface INewOrderProductItemStub { Guid Id { get; } }

    public interface INewReserveStub : IReserveStub { }

    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub order);
        IReserve Get(INewReserveStub reserve);
    }

    public interface IEditSession
    {
        bool HasChanges { get; }
        INewOrderStub CreateOrder(IReadOnlyList<ITable> tables);
        INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        INewOrderProductItemStub AddOrderProductItem(int amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest);
        void AddOrderModifierItem(int amount, IProduct modifier, object productGroup, IOrderStub order, INewOrderProductItemStub productItem);
        void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order);
        void ChangeOrderWaiter(IOrderStub order, IUser waiter);
        void ChangeOrderCookingItemAmount(int amount, IOrderProductItem item, IOrder order);
        void ChangeOrderModifierItemAmount(int amount, IOrder order, IOrderProductItem item, IOrderModifierItem modifier);
        void DeleteOrderItem(IOrder order, IOrderProductItem item);
        INewReserveStub CreateBanquet(DateTime estimatedStartTime, string source, IClient client, IReadOnlyList<ITable> tables);
        INewReserveStub CreateReserve(DateTime estimatedStartTime, string source, IClient client, IReadOnlyList<ITable> tables);
        void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve);
        void ChangeReserveGuestsCount(int count, IReserveStub reserve);
        void ChangeReserveComment(string comment, IReserveStub reserve);
        void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserveStub reserve);
        void ChangeReserveTables(IReadOnlyList<ITable> tables, IReserveStub reserve);
        void BindReserveToOrder(IReserveStub reserve, IOrderStub order);
        void ChangeClientName(string name, IClient client);
        void ChangeClientBirthDate(DateTime? birthDate, IClient client);
        void ChangeClientGender(Gender gender, IClient client);
        void ChangeClientReceivesPromotionalNotifications(bool value, IClient client);
        void ChangeClientReceivesLoyaltySystemNotifications(bool value, IClient client);
        void ChangeClientPhones(List<PhoneDto> phones, IClient client);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, string message) : base(message) => Id = id;
        public Guid Id { get; }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = false) : base(message) => Details = message;
        public string Details { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OrderExtensions
    {
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key) =>
            PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
    }

    public static class ProductExtensions
    {
        /// <summary>
        /// Ignores productGroup and reads SimpleModifiers only from a Host.Product instance, giving
        /// an empty list for any other IProduct; the SDK extension returns the simple modifiers the
        /// host holds for the product, whatever type implements it.
        /// </summary>
        public static IReadOnlyList<ISimpleModifier> GetSimpleModifiers(this IProduct product, object productGroup) =>
            (product as Host.Product)?.SimpleModifiers ?? new List<ISimpleModifier>();
    }
}

namespace Resto.Front.Api.UI
{
    public interface IReceiptPrinter { }

    public interface IViewManager
    {
        int ShowChooserPopup(string title, List<string> items);
        void ShowOkPopup(string title, string message);
        bool ShowYesNoPopup(string title, string message, string yesText, string noText);
        IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
        void ChangeProgressBarMessage(string message);
    }
}
