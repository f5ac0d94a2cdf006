using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces
{
    /// <summary>
    /// Payment handling for orders from the service. This interface is internal to the assembly.
    /// </summary>
    interface IPaymentService
    {
        /// <summary>
        /// The fiscalization result is passed by ref, so the implementation may replace the
        /// caller's instance, not just fill it.
        /// </summary>
        void FiscalizeOrder(Request request, IOrder order,
            FiscalNotificationPaymentInfo data, List<Guid> childOrders,
            ref FiskalizationResult fiskalizationResults);

        /// <summary>
        /// Обработка оплаты заказа
        /// </summary>
        /// <param name="order">Заказ для оплаты</param>
        /// <param name="request">Запрос от Яндекса с данными о оплате</param>
        /// <param name="response">Ответ по API с данными об успешной или неуспешной оплате</param>
        void HandlePayOrder(IOrder order, Request request, Response response);

        /// <summary>
        /// Обработка оплаты разделённого заказа
        /// </summary>
        /// <param name="orderIds">Список заказов для оплаты</param>
        /// <param name="parentOrderId">Идентификатор родительского заказа</param>
        /// <param name="request">Запрос от Яндекса с данными о оплате</param>
        /// <param name="response">Ответ по API с данными об успешной или неуспешной оплате</param>
        void HandlePaySplittedOrder(List<Guid> orderIds, Guid parentOrderId, Request request, Response response);

        void ClearNotYandexPayments(IOrder order, IPaymentType paymentType);

        void ClearYandexPayments(IOrder order, IPaymentType paymentType);

        /// <summary>
        /// posName is optional. Null means the caller gave no point-of-sale name.
        /// </summary>
        void SetPayments(FiscalNotificationPaymentInfo data, Guid orderId, IPaymentType paymentType, string posName = null);

        /// <summary>
        /// The fiscalization context is kept per order ID, and RemoveFiscalizationContext drops it
        /// for that ID.
        /// </summary>
        FiscalNotificationPaymentInfo GetFiscalizationContext(Guid orderId);

        void RemoveFiscalizationContext(Guid orderId);
    }
}
