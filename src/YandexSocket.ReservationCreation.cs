/*
 * Turns incoming Reservation data into reserves or banquets in the front system, and lists
 * existing reserves and unreserved orders matching a Filter. GetReserves loads every reserve and
 * every order that has no reserve, then narrows both in stages by tables, dates, fiscal cheques,
 * the reserve flag and status codes, logging counts after each stage. CreateBanquet and
 * CreateReserve share one path. They call ValidateData, build start and end times from Date, Time
 * and Duration, and pass them to Validate. Changes are queued in an edit session, submitted with
 * GetCredentials, and the created entities are read back from the returned context. Any exception
 * in either method becomes a failure object with code 400 and the exception message, and
 * newReserve is set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor
{
	public partial class YandexSocket : IDisposable
	{
		/// <summary>
		/// Both results come back as materialized lists. filter.TablesIds and filter.StatusCode are
		/// enumerated with Any(), so neither may be null.
		/// </summary>
		private (IEnumerable<IReserve> Reserves, IEnumerable<IOrder> Orders) GetReserves(
			Filter filter)
		{
			// Only orders whose ReserveId is null are kept, so orders already bound to a reserve
			// are not listed here.
			var orders = (from x in PluginContext.Operations.GetOrders(false, false)
				where x.ReserveId == null
				select x).AsEnumerable();
			var reserves = PluginContext.Operations.GetReserves().AsEnumerable();
			// A reserve or order passes when any one of its tables is in the list. An empty list
			// skips table filtering entirely.
			if (filter.TablesIds.Any())
			{
				PluginContext.Log.Info("фильтруем по TablesIds");
				var tableIds = filter.TablesIds;
				reserves = (from r in reserves
					where r.Tables.Any(t => tableIds.Contains(t.Id))
					select r).ToList();
				PluginContext.Log.Info("reserves: " + reserves.Count());
				PluginContext.Log.Info(JsonConvert.SerializeObject(reserves,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

				orders = (from o in orders
					where o.Tables.Any(t => tableIds.Contains(t.Id))
					select o).ToList();
				PluginContext.Log.Info("orders: " + orders.Count());
				PluginContext.Log.Info(JsonConvert.SerializeObject(orders,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
			}

			// Each bound is optional and inclusive; reserves are compared by EstimatedStartTime.
			// For example, DateFrom 10:00 keeps a reserve starting at exactly 10:00.
			reserves = (from x in reserves
				where !filter.DateFrom.HasValue || x.EstimatedStartTime >= filter.DateFrom.Value
				where !filter.DateTo.HasValue || x.EstimatedStartTime <= filter.DateTo.Value
				select x).ToList();

			PluginContext.Log.Info("фильтруем по дате");
			PluginContext.Log.Info("reserves: " + reserves.Count());
			PluginContext.Log.Info(JsonConvert.SerializeObject(reserves,
				new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

			PluginContext.Log.Info("фильтруем по дате");
			// Orders use the same inclusive bounds but are compared by OpenTime.
			orders = (from x in orders
				where !filter.DateFrom.HasValue || x.OpenTime >= filter.DateFrom.Value
				where !filter.DateTo.HasValue || x.OpenTime <= filter.DateTo.Value
				select x).ToList();
			PluginContext.Log.Info("orders: " + orders.Count());
			PluginContext.Log.Info(JsonConvert.SerializeObject(orders,
				new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

			// Reserves without an order always pass. For the rest, hasFiscal true keeps those with
			// at least one fiscal cheque number, and false keeps those with none.
			if (filter.Fiscale.HasValue)
			{
				PluginContext.Log.Info("фильтруем по Fiscale");
				var hasFiscal = filter.Fiscale.Value;
				reserves = (from x in reserves
					where x.Order == null || x.Order.FiscalChequeNumbers.Any() == hasFiscal
					select x).ToList();
				PluginContext.Log.Info("reserves: " + reserves.Count());
				PluginContext.Log.Info(JsonConvert.SerializeObject(reserves,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

				// This query is not materialized here; it runs in the final ToList.
				orders = from x in orders
					where x.FiscalChequeNumbers.Any() == hasFiscal
					select x;
			}

			// Only an explicit false empties the reserves; true or null leaves them, and orders
			// are untouched either way.
			if (filter.Reserve.HasValue)
			{
				if (!filter.Reserve.Value)
				{
					reserves = Enumerable.Empty<IReserve>();
					PluginContext.Log.Info("reserves: " + reserves.Count());
				}
			}

			// Each status code filters the same incoming set and the matches are appended, so the
			// result is the union of the codes. A code with no case leaves res as the whole set.
			if (filter.StatusCode.Any())
			{
				PluginContext.Log.Info("фильтруем по StatusCode");
				var lst = new List<IReserve>();
				foreach (var s in filter.StatusCode)
				{
					var res = reserves;
					switch (s)
					{
						// Active means created and not yet started, with the start time compared
						// against the current local time.
						case ReservationFilterStatusCode.Active:
							res = from reserve in res
								where reserve.Status == ReserveStatus.Created
								where reserve.EstimatedStartTime >= DateTime.Now
								select reserve;
							break;
						// Late means created, no guest arrival time recorded, and the start time
						// already passed.
						case ReservationFilterStatusCode.Late:
							res = from reserve in res
								where reserve.Status == ReserveStatus.Created
								where !reserve.GuestsComingTime.HasValue
								where reserve.EstimatedStartTime <= DateTime.Now
								select reserve;
							break;
						case ReservationFilterStatusCode.Start:
							res = from reserve in res
								where reserve.Status == ReserveStatus.Processed
								select reserve;
							break;
						// Closed reserves split on CancelReason: present gives Canceled, and
						// absent gives Completed below.
						case ReservationFilterStatusCode.Canceled:
							res = from reserve in res
								where reserve.Status == ReserveStatus.Closed
								where reserve.CancelReason.HasValue
								select reserve;
							break;
						case ReservationFilterStatusCode.Completed:
							res = from reserve in res
								where reserve.Status == ReserveStatus.Closed
								where !reserve.CancelReason.HasValue
								select reserve;
							break;
					}

					lst.AddRange(res);
				}

				// Distinct removes reserves added by more than one status code.
				reserves = lst.Distinct().ToList();
				PluginContext.Log.Info(JsonConvert.SerializeObject(reserves,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
				PluginContext.Log.Info("reserves: " + reserves.Count());
			}

			return (reserves.ToList(), orders.ToList());
		}

		/// <summary>
		/// Builds an order on the requested tables with one guest and the requested items, then
		/// creates a banquet and binds it to that order, all within one submitted edit session.
		/// </summary>
		private object CreateBanquet(Reservation data, out IReserve newReserve)
		{
			try
			{
				PluginContext.Log.Info("CreateBanquet " + JsonConvert.SerializeObject(data,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
				ValidateData(data);
				// The time of day from Date is replaced by Time. For example, Time 19:30 with
				// Duration 90 gives a start at 19:30 and an end at 21:00 on that day.
				var startTime = data.Date.Value.Date.Add(data.Time.Value);
				var endTime = startTime.AddMinutes(data.Duration.Value);
				var duration = TimeSpan.FromMinutes(data.Duration.Value);
				Validate(
					data.Orders.Any(),
					data.TablesIds,
					startTime,
					endTime
				);
				// Nothing exists in the system until SubmitChanges. The values returned by edit
				// calls are stubs that later calls reference.
				var edit = PluginContext.Operations.CreateEditSession();
				var tables = (from t in PluginContext.Operations.GetTables()
					where data.TablesIds.Contains(t.Id)
					select t).ToList();
				var newOrder = edit.CreateOrder(tables);
				var guest = edit.AddOrderGuest(data.Client.Name, newOrder);
				// Items from every entry in data.Orders go into the single new order.
				// Quantity.Value is safe here because ValidateData rejects items without a
				// quantity.
				foreach (var item in from o in data.Orders from item in o.Items select item)
				{
					// A product is matched by Number among active menu products only, and the menu
					// is fetched again for each item.
					var prod = (from p in PluginContext.Operations.GetHierarchicalMenu().Products
						where item.Number == p.Number
						where p.IsActive
						select p).FirstOrDefault();
					// An unknown product is skipped with a warning rather than failing the whole
					// banquet.
					if (prod == null)
					{
						PluginContext.Log.Warn("Не удалось определить продукт " + item.Number);
						continue;
					}

					var product = edit.AddOrderProductItem(item.Quantity.Value, prod,
						newOrder, guest);
					PluginContext.Log.Info(
						$"Добавляем позицию {item.Number} {prod.Name} в заказ. Количество {item.Quantity.Value}");
					foreach (var mod in item.Modificators)
					{
						// mod.Id must parse as a Guid; a malformed id throws and ends in the
						// failure response below.
						var product2 =
							PluginContext.Operations.GetProductById(new Guid(mod.Id));
						PluginContext.Log.Info(
							$"Добавляем модификатор {mod.Id} {product2?.Name} к позиции {item.Number} в заказ. Количество {mod.Quantity}");
						edit.AddOrderModifierItem(mod.Quantity, product2, null, newOrder,
							product);
					}
				}

				edit.ChangeEstimatedOrderGuestsCount(data.GuestCount.Value, newOrder);
				var client = GetOrCreateClient(data.Client, data.ServerTime);
				// Both client and tables must be resolved before the banquet stub is created.
				var newReserveStub = edit.CreateBanquet(startTime, "Eda", client, tables);
				edit.ChangeReserveDuration(duration, newReserveStub);
				edit.ChangeReserveGuestsCount(data.GuestCount.Value, newReserveStub);
				if (data.WaiterId.HasValue)
				{
					edit.ChangeOrderWaiter(newOrder,
						PluginContext.Operations.GetUserById(data.WaiterId.Value));
				}

				if (!string.IsNullOrEmpty(data.Comment))
				{
					edit.ChangeReserveComment(data.Comment, newReserveStub);
				}

				// Binding the reserve to the order is queued in the same session, so both are
				// submitted together.
				edit.BindReserveToOrder(newReserveStub, newOrder);

				var newEntitiesContext = PluginContext.Operations.SubmitChanges(edit, GetCredentials());

				// Get maps each stub to the entity created on submit.
				var newordertmp = newEntitiesContext.Get(newOrder);
				PluginContext.Log.Info("newOrder " + JsonConvert.SerializeObject(newordertmp,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

				newReserve = newEntitiesContext.Get(newReserveStub);
				PluginContext.Log.Info("newReserve " + JsonConvert.SerializeObject(newReserve,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

				return ConvertToResponse(data, newReserve, newReserve.Client);
			}
			catch (Exception e)
			{
				// The out parameter must be assigned on every path, so callers receive null on
				// failure.
				newReserve = null;
				return new Response
				{
					headers = new Headers
					{
						method = EventType.reservationCreated,
						status = "failure",
						Error = new Error
						{
							Code = 400,
							Message = e.Message
						}
					}
				};
			}
		}

		/// <summary>
		/// Every missing field is collected, one line each, before throwing, so a single exception
		/// message reports all problems at once. Its text becomes the Message of the failure
		/// response in the callers.
		/// </summary>
		private void ValidateData(Reservation data)
		{
			PluginContext.Log.Info("ValidateData " + JsonConvert.SerializeObject(data,
				new JsonSerializerSettings
					{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
			var str = new StringBuilder();
			if (!data.TablesIds.Any())
			{
				str.AppendLine("Не заполнены стол(ы) table_id_list.");
			}

			if (!data.Type.HasValue)
			{
				str.AppendLine("Не заполнен тип бронирования type.");
			}

			if (!data.Date.HasValue)
			{
				str.AppendLine("Не заполнена дата бронирования date.");
			}

			if (!data.Time.HasValue)
			{
				str.AppendLine("Не заполнено время бронирования time.");
			}

			if (!data.ServerTime.HasValue)
			{
				str.AppendLine(
					"Не заполнено серверное время источника во внешней системе в момент создания брони server_time.");
			}

			if (!data.GuestCount.HasValue)
			{
				str.AppendLine("Не заполнено количество гостей guest_count.");
			}

			if (!data.Duration.HasValue)
			{
				str.AppendLine("Не заполнена длительность бронирования в минутах duration.");
			}

			if (string.IsNullOrEmpty(data.Comment))
			{
				str.AppendLine("Не заполнен комментарий comment.");
			}

			// Only Number and Quantity are checked per item; modifiers are not validated here.
			if (data.Orders.Any(order => order.Items.Any(item => string.IsNullOrEmpty(item.Number) || !item.Quantity.HasValue)))
			{
				str.AppendLine("Не корректно заполнены items.");
			}

			if (str.Length > 0)
			{
				PluginContext.Log.Warn("ValidateData result " + str);
				throw new Exception(str.ToString());
			}
		}

		/// <summary>
		/// Creates a reserve on the requested tables with no order attached.
		/// </summary>
		private object CreateReserve(Reservation data, out IReserve newReserve)
		{
			try
			{
				PluginContext.Log.Info("CreateReserve " + JsonConvert.SerializeObject(data,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
				ValidateData(data);
				var tables = (from t in PluginContext.Operations.GetTables()
					where data.TablesIds.Contains(t.Id)
					select t).ToList();
				// Throws when none of the requested ids matches an existing table.
				if (!tables.Any())
				{
					throw new Exception("Не найдены столы " + string.Join(", ", data.TablesIds));
				}

				var startTime = data.Date.Value.Date.Add(data.Time.Value);
				var endTime = startTime.AddMinutes(data.Duration.Value);
				var duration = TimeSpan.FromMinutes(data.Duration.Value);
				// Validate receives whether any orders were sent, along with the tables and the
				// time window.
				Validate(data.Orders.Any(), data.TablesIds, startTime, endTime);
				var context = PluginContext.Operations.CreateEditSession();
				var client = GetOrCreateClient(data.Client, data.ServerTime);
				var newReserveStub =
					context.CreateReserve(startTime, "Eda", client, tables);
				if (!string.IsNullOrEmpty(data.Comment))
				{
					context.ChangeReserveComment(data.Comment, newReserveStub);
				}

				context.ChangeReserveDuration(duration, newReserveStub);
				if (data.GuestCount.HasValue)
				{
					context.ChangeReserveGuestsCount(data.GuestCount.Value, newReserveStub);
				}

				var newEntitiesContext = PluginContext.Operations.SubmitChanges(context, GetCredentials());
				// The submitted reserve is read back, and its Client is used to build the
				// response.
				newReserve = newEntitiesContext.Get(newReserveStub);
				PluginContext.Log.Info("newReserve " + JsonConvert.SerializeObject(newReserve,
					new JsonSerializerSettings
						{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
				return ConvertToResponse(data, newReserve, newReserve.Client);
			}
			catch (Exception e)
			{
				newReserve = null;
				// The failure result is an anonymous object with the same headers shape, plus a
				// code of 400 inside headers.
				return new
				{
					headers = new Headers
					{
						method = EventType.reservationCreated,
						status = "failure",
						Error = new Error
						{
							Code = 400,
							Message = e.Message
						},
						code = 400
					}
				};
			}
		}
	}
}
