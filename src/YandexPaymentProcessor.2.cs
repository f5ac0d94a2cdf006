using System;
using System.Windows;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Terminal;
using System.Windows.Threading;
using Resto.Front.Api.MineNor.Models;
using System.Threading;
using Resto.Models.YandexEatsOrder;
using static System.String;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MineNor.Models.FastFood;

namespace Resto.Front.Api.MineNor
{
    public class YandexPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Ключ системы оплаты. Должен быть уникальным!
        /// По этому ключу система опознает данные, отправляемые в этот метод.
        /// Обязательно вводить ваш ключ! Второй такой же к ключе приведет к тому,
        /// что обработчик не сработает вообще.
        /// </summary>
        public string PaymentSystemKey => "YandexEda";

        /// <summary>
        /// Возвращает человекочитаемое имя плагина оплаты.
        /// </summary>
        public string PaymentSystemName => "YandexEda";

        /// <summary>
        /// Может ли система оплаты провести оплату по указанному типу оплаты без участия кассира.
        /// Используется при ресторанной оплате оплатами, имеющими флаг Silent.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId,
            Guid paymentTypeId, IPaymentDataContext context)
        {
            // Silent payment is allowed only when the payment context carries custom data; null or
            // an empty string returns false.
            string customData = context.GetCustomData();
            PluginContext.Log.Info("Can pay silently: " + customData);
            if (string.IsNullOrEmpty(customData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Возможность аккумулировать данные за заказ. 
        /// Вызывается один раз (при условии успешной отработки), перед вызовом методов Pay2/PaySilently2. 
        /// </summary>
        /// <param name="orderId">ID Заказа</param>
        /// <param name="paymentTypeId">ID Оплаты Resto.:Front</param>
        /// <param name="cashier">Сотрудник</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">ViewManager с которого вызвали оплату</param>
        /// <param name="context">Объект контекста оплаты, с которым вызвали оплату. Содержит аддитивные данные для оплаты. 
        /// Например, телеметрия (реквизиты карты оплаты)</param>
        /// <remarks>
        /// Вызывается после подтверждения суммы на форме оплаты (после нажатия оплаты и до печати кассового чека)
        /// </remarks>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }
        
        /// <summary>
        /// Выполняет аварийную отмену (сторнирование) платежа.
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Order Id</param>
        /// <param name="paymentTypeId">Payment Type Id</param>
        /// <param name="transactionId">Transaction Id</param>
        /// <param name="pointOfSale">Рабочая станция</param>
        /// <param name="cashier">Сотрудник</param>
        /// <param name="printer">Printer</param>
        /// <param name="viewManager">View Manager</param>
        /// <param name="context">Объект контекста оплаты, с которым вызвали оплату. Содержит аддитивные данные для оплаты. Например, телеметрия (реквизиты карты оплаты)</param>
        /// <remarks>
        /// Отмена при закрытии смены вызывается в другом конструкторе EmergencyCancelPaymentSilently ниже.
        /// </remarks>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Выполняет аварийную отмену (сторнирование) платежа. Вызывается при закрытии смены.
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Order Id</param>
        /// <param name="paymentTypeId">Payment Type Id</param>
        /// <param name="transactionId">Transaction Id</param>
        /// <param name="pointOfSale">Рабочая станция</param>
        /// <param name="cashier">Сотрудник</param>
        /// <param name="printer">Printer</param>
        /// <param name="context">Объект контекста оплаты, с которым вызвали оплату. Содержит аддитивные данные для оплаты. Например, телеметрия (реквизиты карты оплаты)</param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Вызывается после добавления или изменения оплаченной суммы
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Позиция оплаты заказа</param>
        /// <param name="cashier">Сотрудник</param>
        /// <param name="operationService">Сервис операций над заказом</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер view для показа интерфейса протокола</param>
        /// <param name="context">Объект контекста оплаты, с которым вызвали оплату. Содержит аддитивные данные для оплаты. Например, телеметрия (реквизиты карты оплаты)</param>
        /// <remarks>
        /// При изменении суммы предварительного счета на столе, приводит к изменению суммы в <paramref name="paymentItem"/>
        /// Срабатывает в том числе и для оплат авансом, но метод ValidateOnAddingPayment не вызывается. Аналогично метод не
        /// вызывается для выручки с продаж. Для мобильных официантов выручка с продаж и оплаты с флагом Silent обрабатываются
        /// на терминале.
        /// </remarks>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Sets this payment item to the full order total, whatever sum was entered; for
            // example, an order with ResultSum 1250 gets a payment item of 1250 even if 1000 was
            // typed. Runs again whenever the paid sum changes, so the item keeps following the
            // total.
            operationService.ChangePaymentItemSum(order.ResultSum, 0, order.ResultSum, paymentItem, order, YandexSocket.GetCredentials());
        }

        /// <summary>
        /// На событие удаления оплаты из заказа. Для аннуляции оплат должен быть отключен флаг IsEmergencyCancellable.
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Позиция оплаты заказа</param>
        /// <param name="cashier">Сотрудник</param>
        /// <param name="operationService">Сервис операций над заказом</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер view</param>
        /// <param name="context">Объект контекста оплаты, с которым вызвали оплату. Содержит аддитивные данные для оплаты. Например, телеметрия (реквизиты карты оплаты)</param>
        /// <remarks>
        /// Исключения приводят к тому, что заказ нельзя оплатить вообще
        /// </remarks>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Выбор оплаты из таблицы выручки
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Позиция оплаты заказа</param>
        /// <param name="cashier">Сотрудник</param>
        /// <param name="operationService">Сервис операций над заказом</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер view</param>
        /// <param name="context">Объект контекста оплаты, с которым вызвали оплату. Содержит аддитивные данные для оплаты. Например, телеметрия (реквизиты карты оплаты)</param>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returning false lets the till handle the edit of a preliminary payment itself
            // without custom editing by this plugin.
            return false;
        }

        /// <summary>
        /// Провести оплату.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Pay " + sum.ToString());
                WaitWindow waitWindow = null;
                bool close = false;
                try
                {
                    Application.Current.Dispatcher.Invoke(()=> 
                    { 
                        // The window is created and shown on the WPF dispatcher thread because WPF
                        // windows must be used from the thread that owns them.
                        waitWindow = new WaitWindow("Отмена");

                        waitWindow.Show();
                        // The Closing handler is the only way close becomes true; closing the
                        // window by hand ends the wait and, unless Paid was set first, fails the
                        // payment.
                        waitWindow.Closing += delegate { close = true; };
                    });

                    // CurrentOrder and Paid are shared static state, so only one Pay can wait at a
                    // time; a second concurrent Pay would reset Paid and take over CurrentOrder.
                    // Paid is reset and the order set before the order is sent, so a quick
                    // confirmation is neither missed nor cleared.
                    FastFood.Paid = false;
                    FastFood.CurrentOrder = order;

                    // The order is fetched again by id rather than using the passed order, and
                    // sent together with the terminal name; if sending throws, the wait loop is
                    // skipped and the payment fails.
                    YandexSocket.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id), pointOfSale.Name);

                    // Polls every 100 ms until the service flags the order paid or the cashier
                    // closes the wait window; this blocks the calling thread, so Pay must not be
                    // invoked on the UI dispatcher thread or the window's Closing handler could
                    // never run and the loop would never end.
                    while (!close)
                    {
                        if (FastFood.Paid)
                            break;
                        Thread.Sleep(100);
                    }

                    // Reached with Paid false only when the window was closed; throwing
                    // PaymentActionFailedException makes the till treat the payment as failed.
                    if (!FastFood.Paid)
                        throw new PaymentActionFailedException("Заказ не оплачен");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    // Any failure, including a failure to send the order, is rethrown as
                    // PaymentActionFailedException with only the message kept; the full exception
                    // is logged just above.
                    throw new PaymentActionFailedException(ex.Message);
                }
                finally
                {
                    // CurrentOrder is cleared on every exit path so a later confirmation is not
                    // matched to an order that is no longer being paid.
                    FastFood.CurrentOrder = null;
                    Application.Current.Dispatcher.Invoke(() => 
                    { 
                        // The window is closed only if the cashier has not already closed it; if
                        // the first Invoke failed before the window was created, waitWindow is
                        // still null here.
                        if(!close) waitWindow.Close(); 
                    });
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Провести оплату без участия кассира.
        /// </summary>
        /// <remarks>
        /// Метод вызывается без участия пользователя, только при условии того, что выбор
        /// оплаты требует подтверждения пользователя для закрытия заказа при включенной
        /// опции "Открывать переключение оплаты кассиру при закрытии счета" в разделе
        /// системные настройки -> работа с заказом. В противном случае он не вызывается вообще
        /// </remarks>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Only logs the sum; no payment is sent to the service on this path.
            PluginContext.Log.Info("Pay silently " + sum.ToString());
        }

        /// <summary>
        /// Выполняет возврат платежа.
        /// </summary>
        /// <remarks>
        /// Аннулировать оплату выбором записи в таблице и последующим удалением
        /// строки можно, только если заказ пустой. Иначе аннулированние осуществляется
        /// с применением чека аннулирования. Такие действия подразумевают выполнение
        /// одного из этих двух методов в зависимости от того, является ли заказ пустым
        /// </remarks>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Выполняет возврат платежа без участия кассира. Вызывается при удалении строки из таблицы выручки.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Вызывается при формировании Z-отчета.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {

        }
    }
}
