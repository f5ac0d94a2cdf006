/*
 * Contract for reservation and banquet handling. It covers creating either one from request data,
 * with the new reserve returned through an out parameter, and updating an existing reserve, which
 * yields its id. It also covers querying reserves and orders by filter and building status and
 * response payloads.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces
{
    interface IReservationService
    {
        object GetUpdateReservationResponse(IReserve updatedReservation, Guid? oldReserveId);

        string CreateResponse(IOrder order, IReserve reserve, string methodName);

        Enum GetReservationStatus(IReserve reserve);

        (IEnumerable<IReserve>, IEnumerable<IOrder>) GetReserves(Filter filter);

        object CreateBanquet(Reservation data, out IReserve newReserve);

        object CreateReserve(Reservation data, out IReserve newReserve);

        void UpdateReservation(IReserve reserve, EditReservation data, out Guid reserveId);

        object FilteredOrders(Filter filter);
    }
}
