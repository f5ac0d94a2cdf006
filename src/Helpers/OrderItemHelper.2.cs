/*
 * Turns front-office order lines into flat Item records and supplies small order and reservation
 * helpers. GetOrderItems walks an order's root items and sends each product, compound component
 * and modifier through a ConvertToItem overload. Each overload computes the unit price and
 * discount and resolves the tax number through InnHelper. When no point-of-sale name is passed in,
 * GetPosName finds one and keeps it in a cache shared by all threads. ValidateData checks a
 * Reservation for missing fields and throws a single exception that lists every problem.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;

namespace Resto.Front.Api.MineNor.Helpers;

public static class OrderItemHelper
{
	/// <summary>
	/// Cache from product id to point-of-sale name, filled by GetPosName. Only non-null names are
	/// stored, so failed lookups are tried again on later calls.
	/// </summary>
	private static readonly ConcurrentDictionary<Guid, string> pos_names = new ConcurrentDictionary<Guid, string>();

	/// <summary>
	/// Seconds since the Unix epoch in UTC, for example 1000 seconds after the epoch gives 1000.
	/// </summary>
	public static long GenerateTimestamp()
	{
		return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	}

	/// <summary>
	/// The output keeps the order's sequence. A product is followed by its assigned modifiers. A
	/// compound gives its primary component with that component's modifiers, then the secondary
	/// component with its modifiers, then the common modifiers. Deleted items are skipped.
	/// </summary>
	public static List<Item> GetOrderItems(IReadOnlyList<IOrderRootItem> items, string posName = null)
	{
		List<Item> list = new List<Item>();
		foreach (IOrderRootItem item in items)
		{
			if (item.Deleted)
			{
				continue;
			}
			IOrderProductItem productItem = item as IOrderProductItem;
			if (productItem != null)
			{
				list.Add(ConvertToItem(productItem, posName));
				foreach (IOrderModifierItem assignedModifier in productItem.AssignedModifiers)
				{
					list.Add(ConvertToItem(assignedModifier, posName));
				}
				continue;
			}
			IOrderCompoundItem compoundItem = item as IOrderCompoundItem;
			if (compoundItem != null)
			{
				if (compoundItem.PrimaryComponent != null)
				{
					// Components carry no quantity of their own here, so the compound's Amount
					// becomes their quantity.
					list.Add(ConvertToItem(compoundItem.PrimaryComponent, ((IOrderCookingItem)compoundItem).Amount, posName));
					if (compoundItem.PrimaryComponent.Modifiers.Count > 0)
					{
						foreach (IOrderModifierItem modifier in compoundItem.PrimaryComponent.Modifiers)
						{
							list.Add(ConvertToItem(modifier, posName));
						}
					}
				}
				if (compoundItem.SecondaryComponent != null)
				{
					list.Add(ConvertToItem(compoundItem.SecondaryComponent, ((IOrderCookingItem)compoundItem).Amount, posName));
					if (compoundItem.SecondaryComponent.Modifiers.Count > 0)
					{
						foreach (IOrderModifierItem modifier2 in compoundItem.SecondaryComponent.Modifiers)
						{
							list.Add(ConvertToItem(modifier2, posName));
						}
					}
				}
				foreach (IOrderModifierItem commonModifier in compoundItem.CommonModifiers)
				{
					list.Add(ConvertToItem(commonModifier, posName));
				}
				continue;
			}
			// Items that are neither products nor compounds are left out of the result and only
			// logged with their id and runtime type.
			PluginContext.Log.Info(((IEntity)item).Id.ToString() + " " + ((object)item).GetType().FullName);
		}
		return list;
	}

	/// <summary>
	/// price is ResultSum divided by Amount, and discount_val is the list Price minus that price.
	/// For example, Price 100, Amount 2 and ResultSum 180 give price 90 and discount_val 10. A null
	/// tax percent becomes 0, and an Amount of zero makes the decimal division throw
	/// DivideByZeroException.
	/// </summary>
	public static Item ConvertToItem(IOrderProductItem product, string posName)
	{
		Item obj = new Item
		{
			id = ((IEntity)product).Id.ToString(),
			title = product.Product.Name,
			type = GetItemType(product.Product),
			vat = (product.TaxPercent ?? default(Decimal)),
			amount = product.ResultSum,
			quantity = ((IOrderCookingItem)product).Amount,
			description = product.Product.Description,
			base_price = product.Price,
			price = product.ResultSum / ((IOrderCookingItem)product).Amount,
			discount_val = product.Price - product.ResultSum / ((IOrderCookingItem)product).Amount,
			thumb = string.Empty
		};
		// A tax number tied to the line's own id wins; otherwise the lookup falls back to the
		// given or looked-up point-of-sale name.
		string inn = InnHelper.GetInn(((IEntity)product).Id) ?? InnHelper.GetInn(posName ?? GetPosName(product.Product));
		obj.inn = inn;
		return obj;
	}

	public static Item ConvertToItem(IOrderCompoundItemComponent component, decimal amount, string posName)
	{
		Item obj = new Item
		{
			id = ((IEntity)component).Id.ToString(),
			title = component.Product.Name,
			type = GetItemType(component.Product),
			vat = (component.TaxPercent ?? default(Decimal)),
			amount = component.ResultSum,
			quantity = amount,
			description = component.Product.Description,
			base_price = component.Price,
			price = component.ResultSum / amount,
			discount_val = component.Price - component.ResultSum / amount,
			thumb = ""
		};
		string inn = InnHelper.GetInn(((IEntity)component).Id) ?? InnHelper.GetInn(posName ?? GetPosName(component.Product));
		obj.inn = inn;
		return obj;
	}

	public static Item ConvertToItem(IOrderModifierItem mod, string posName)
	{
		Item obj = new Item
		{
			id = ((IEntity)mod).Id.ToString(),
			title = mod.Product.Name,
			type = GetItemType(mod.Product),
			vat = (mod.TaxPercent ?? default(Decimal)),
			amount = mod.ResultSum,
			quantity = mod.Amount,
			description = mod.Product.Description,
			base_price = mod.Price,
			price = mod.ResultSum / mod.Amount,
			discount_val = mod.Price - mod.ResultSum / mod.Amount,
			thumb = string.Empty
		};
		string inn = InnHelper.GetInn(((IEntity)mod).Id) ?? InnHelper.GetInn(posName ?? GetPosName(mod.Product));
		obj.inn = inn;
		return obj;
	}

	/// <summary>
	/// Returns null for a null product and when the lookup fails or throws. Exceptions are logged
	/// and swallowed so that item conversion can go on.
	/// </summary>
	internal static string GetPosName(IProduct product)
	{
		if (product == null)
		{
			return null;
		}
		if (pos_names.TryGetValue(((IEntity)product).Id, out var value))
		{
			return value;
		}
		try
		{
			string text = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(product.CookingPlaceType)?.Name;
			if (text != null)
			{
				pos_names[((IEntity)product).Id] = text;
			}
			return text;
		}
		catch (Exception exception)
		{
			PluginContext.Log.Error("Error getting current POS name", exception);
			return null;
		}
	}

	/// <summary>
	/// Reads the flag from the first table's section, so the order must have at least one table or
	/// the index throws.
	/// </summary>
	public static bool NeedFiscalCheckBeforePayment(IOrder order)
	{
		return order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled;
	}

	/// <summary>
	/// Only products of type Service map to "service"; a null product and every other type map to
	/// "goods".
	/// </summary>
	internal static string GetItemType(IProduct? product)
	{
		if (product != null && product.Type == ProductType.Service)
		{
			return "service";
		}
		return "goods";
	}

	/// <summary>
	/// The whole reservation is logged as JSON, with reference loops ignored so that serialization
	/// does not fail on cycles.
	/// </summary>
	public static void ValidateData(Reservation data)
	{
		PluginContext.Log.Info("ValidateData " + JsonConvert.SerializeObject((object)data, new JsonSerializerSettings
		{
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore
		}));
		// Each missing field adds one line, so the thrown message lists every problem at once
		// instead of stopping at the first one.
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		if (!data.TablesIds.Any())
		{
			stringBuilder.AppendLine("Не заполнены стол(ы) table_id_list.");
		}
		if (!data.Type.HasValue)
		{
			stringBuilder.AppendLine("Не заполнен тип бронирования type.");
		}
		if (!data.Date.HasValue)
		{
			stringBuilder.AppendLine("Не заполнена дата бронирования date.");
		}
		if (!data.Time.HasValue)
		{
			stringBuilder.AppendLine("Не заполнено время бронирования time.");
		}
		if (!data.ServerTime.HasValue)
		{
			stringBuilder.AppendLine("Не заполнено серверное время источника во внешней системе в момент создания брони server_time.");
		}
		if (!data.GuestCount.HasValue)
		{
			stringBuilder.AppendLine("Не заполнено количество гостей guest_count.");
		}
		if (!data.Duration.HasValue)
		{
			stringBuilder.AppendLine("Не заполнена длительность бронирования в минутах duration.");
		}
		if (string.IsNullOrEmpty(data.Comment))
		{
			stringBuilder.AppendLine("Не заполнен комментарий comment.");
		}
		// An item is rejected when its Number is null or empty or its Quantity is missing.
		if (data.Orders.Any((ReservationOrder order) => order.Items.Any((OrderItem item) => string.IsNullOrEmpty(item.Number) || !item.Quantity.HasValue)))
		{
			stringBuilder.AppendLine("Не корректно заполнены items.");
		}
		if (stringBuilder.Length > 0)
		{
			PluginContext.Log.Warn("ValidateData result " + stringBuilder);
			throw new Exception(stringBuilder.ToString());
		}
	}
}
