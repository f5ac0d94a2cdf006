/*
 * Contract for handling incoming message text asynchronously and for building and sending outgoing
 * notifications about order changes, reservations and fiscalization results. The Create methods
 * return request text for a single order.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces
{
    interface IMessageHandler
    {
        Task HandleMessageAsync(string text);

        void SendNotification(string methodName, Guid? orderId = null, Guid? reserveId = null);

        void OrderChangedNotification(Guid orderId);

        void SendFiskalizationNotification(Guid orderId);

        string CreateOrderChangedRequest(Guid orderId);
        string CreateFiskalizationRequest(Guid orderId, FiskalizationResult result, FiscalNotificationPaymentInfo paymentInfo, string comment);
    }
}
