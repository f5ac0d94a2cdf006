/*
 * Contract for reading, creating and updating reservations and banquets. Each create method
 * returns a response object and hands back the new reserve through an out parameter. Reserve
 * queries take a Filter and return reserves paired with orders.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces;

internal interface IReservationService
{
	object GetUpdateReservationResponse(IReserve updatedReservation, Guid? oldReserveId);

	string CreateResponse(IOrder order, IReserve reserve, string methodName);

	Enum GetReservationStatus(IReserve reserve);

	(IEnumerable<IReserve> allReserves, IEnumerable<IOrder> allOrders) GetReserves(Filter filter);

	object CreateBanquet(Reservation data, out IReserve newReserve);

	object CreateReserve(Reservation data, out IReserve newReserve);

	/// <summary>
	/// The reserve id that results from the update comes back through the out parameter.
	/// </summary>
	void UpdateReservation(IReserve reserve, EditReservation data, out Guid reserveId);

	object FilteredOrders(Filter filter);
}
