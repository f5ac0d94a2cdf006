/*
 * Contract for handling incoming text messages asynchronously and for building and sending order,
 * reservation and fiscalization notifications keyed by ids.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces;

internal interface IMessageHandler
{
	Task HandleMessageAsync(string text);

	void SendNotification(string methodName, Guid? orderId = null, Guid? reserveId = null);

	void OrderChangedNotification(Guid orderId);

	void SendFiskalizationNotification(Guid orderId);

	string CreateOrderChangedRequest(Guid orderId);

	string CreateFiskalizationRequest(Guid orderId, FiskalizationResult result, FiscalNotificationPaymentInfo paymentInfo, string comment);
}
