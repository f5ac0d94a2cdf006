// Stand-in for the host program's data: the plain entities that InMemoryHost keeps and hands to the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api.Host
{
    public class Currency : ICurrency { public string IsoName { get; set; } = "RUB"; }

    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; set; } = Guid.NewGuid();
        public string IikoUid { get; set; } = Guid.NewGuid().ToString();
        public ICurrency Currency { get; set; } = new Currency();
    }

    public class Terminal : ITerminal { public Guid Id { get; set; } = Guid.NewGuid(); }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ITerminal MainTerminal { get; set; }
        public List<ITerminal> Terminals { get; } = new List<ITerminal>();
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; }
        public List<Table> TableList { get; } = new List<Table>();
        public IReadOnlyList<ITable> Tables => TableList;
        public SectionSchema Schema { get; set; }

        public Table AddTable(int number, int seats = 4)
        {
            var table = new Table { Number = number, Name = "Стол " + number, SeatingCapacity = seats, RestaurantSection = this };
            TableList.Add(table);
            return table;
        }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public string Name { get; set; }
        public int SeatingCapacity { get; set; }
        public bool IsActive { get; set; } = true;
        public IRestaurantSection RestaurantSection { get; set; }
    }

    public class TableElement : ITableElement
    {
        public ITable Table { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Angle { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class SectionSchema : ISectionSchema
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public List<TableElement> Elements { get; } = new List<TableElement>();
        public IReadOnlyList<ITableElement> TableElements => Elements;
    }

    public class CookingPlaceType : ICookingPlaceType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class CashRegister : ICashRegister { public bool IsOfdSupported { get; set; } = true; }

    public class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ICashRegister CashRegister { get; set; } = new CashRegister();
        public List<ICookingPlaceType> CookingPlaceTypes { get; } = new List<ICookingPlaceType>();
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public string Number { get; set; }
        public bool IsActive { get; set; } = true;
        public ProductType Type { get; set; } = ProductType.Dish;
        public ICookingPlaceType CookingPlaceType { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public List<ISimpleModifier> SimpleModifiers { get; } = new List<ISimpleModifier>();
    }

    public class SimpleModifier : ISimpleModifier
    {
        public IProduct Product { get; set; }
        public int DefaultAmount { get; set; }
    }

    public class Menu : IHierarchicalMenu { public IReadOnlyList<IProduct> Products { get; set; } }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool PrintCheque { get; set; } = true;
        public bool CanBeExternalProcessed { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsProcessedAsDiscount { get; set; }
        public bool IsFiscalizedLocally { get; set; }
        public ExternalPaymentItemAdditionalData AdditionalData { get; set; }
        public IPointOfSale PointOfSale { get; set; }
        public IOrganizationDetailsInfo OrganizationDetailsInfo { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public string Pin { get; set; }
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<Phone> PhoneList { get; set; } = new List<Phone>();
        public IReadOnlyList<IPhone> Phones => PhoneList;
        public DateTime? BirthDate { get; set; }
        public Gender Gender { get; set; }
        public string Comment { get; set; }
        public bool ReceivesPromotionalNotifications { get; set; }
        public bool ReceivesLoyaltySystemNotifications { get; set; }
    }

    public class Guest : IOrderGuestItem, INewOrderGuestItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal? TaxPercent => (Product as Product)?.TaxPercent;
        public decimal Amount { get; set; }
        public decimal Price => (Product as Product)?.Price ?? 0m;
        public decimal ResultSum => Price * Amount;
    }

    public class ProductItem : IOrderProductItem, INewOrderProductItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public IProduct Product { get; set; }
        public decimal? TaxPercent => (Product as Product)?.TaxPercent;
        public decimal Amount { get; set; }
        public decimal Price => (Product as Product)?.Price ?? 0m;
        public decimal ResultSum => Price * Amount;
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
        public IOrderGuestItem Guest { get; set; }
    }

    public class Order : IOrder, INewOrderStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public List<IOrderRootItem> ItemList { get; set; } = new List<IOrderRootItem>();
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        internal IEnumerable<ProductItem> ProductItems => ItemList.OfType<ProductItem>().Where(i => !i.Deleted);
        public decimal FullSum => ProductItems.Sum(i => i.ResultSum + i.Modifiers.Sum(m => m.ResultSum));
        public decimal Discount { get; set; }
        public decimal ResultSum => FullSum - Discount;
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public decimal ProcessedPaymentsSum => PaymentList.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);
        public bool IsFiscalizedBeforePayment { get; set; }
        public bool IsBanquetOrder { get; set; }
        public bool WasPrepaid => PaymentList.Any(p => p.IsPrepay);
        public List<ITable> TableList { get; set; } = new List<ITable>();
        public IReadOnlyList<ITable> Tables => TableList;
        public List<IOrderGuestItem> GuestList { get; set; } = new List<IOrderGuestItem>();
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
        public int EstimatedGuestsCount { get; set; }
        public List<Guid> Customers { get; set; } = new List<Guid>();
        public IReadOnlyList<Guid> CustomerIds => Customers;
        public Guid? ReserveId { get; set; }
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public Guid? LastChangedTerminalId { get; set; }
        public List<int> Cheques { get; } = new List<int>();
        public IReadOnlyList<int> FiscalChequeNumbers => Cheques;
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        /// <summary>True while a cashier has the order open; changes then fail as EntityAlreadyInUse.</summary>
        public bool Locked { get; set; }

        public ProductItem Add(Product product, decimal amount)
        {
            var item = new ProductItem { Product = product, Amount = amount };
            ItemList.Add(item);
            return item;
        }
    }

    public class Reserve : IReserve, INewReserveStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? ExternalId { get; set; }
        public IOrder Order { get; set; }
        public ReserveStatus Status { get; set; } = ReserveStatus.New;
        public bool IsBanquet { get; set; }
        public DateTime? GuestsComingTime { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public ReserveCancelReason? CancelReason { get; set; }
        public List<ITable> TableList { get; set; } = new List<ITable>();
        public IReadOnlyList<ITable> Tables => TableList;
        public int GuestsCount { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromHours(2);
        public string Comment { get; set; }
        public IClient Client { get; set; }
    }
}
