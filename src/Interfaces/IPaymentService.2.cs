/*
 * Contract for paying and fiscalizing orders, including split orders paid through child order ids.
 * It also clears payments of a given type and keeps per-order fiscalization context.
 * FiscalizeOrder receives its result by ref, so it can update the caller's FiskalizationResult in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces;

internal interface IPaymentService
{
	void FiscalizeOrder(Request request, IOrder order, FiscalNotificationPaymentInfo data, List<Guid> childOrders, ref FiskalizationResult fiskalizationResults);

	void HandlePayOrder(IOrder order, Request request, Response response);

	void HandlePaySplittedOrder(List<Guid> orderIds, Guid parentOrderId, Request request, Response response);

	void ClearNotYandexPayments(IOrder order, IPaymentType paymentType);

	void ClearYandexPayments(IOrder order, IPaymentType paymentType);

	/// <summary>
	/// posName is optional and defaults to null.
	/// </summary>
	void SetPayments(FiscalNotificationPaymentInfo data, Guid orderId, IPaymentType paymentType, string posName = null);

	FiscalNotificationPaymentInfo GetFiscalizationContext(Guid orderId);

	void RemoveFiscalizationContext(Guid orderId);
}
