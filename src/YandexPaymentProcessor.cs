/*
 * Registers a payment type under the key YandexEda whose interactive Pay blocks the calling thread
 * until a confirmation arrives from elsewhere. Pay opens a wait window on the UI dispatcher,
 * publishes the order through the static FastFood.CurrentOrder and polls the static FastFood.Paid
 * flag, which this class never sets to true itself; closing the window ends the wait as a failure.
 * When a payment is added, the item's sum is changed using the order's ResultSum. Silent payment
 * only logs, and the cancel, return and delete hooks do nothing.
 */
using System;
using System.Threading;
using System.Windows;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Properties;
using Resto.Front.Api.MineNor.UI;

namespace Resto.Front.Api.MineNor
{
    public class YandexPaymentProcessor : IPaymentProcessor
    {
        #region Public property

        public string PaymentSystemKey => "YandexEda";

        public string PaymentSystemName => "YandexEda";
        #endregion

        #region Public methods

        /// <summary>
        /// Silent payment is offered only when the payment data context carries non-empty custom
        /// data; its content is logged but not otherwise checked.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            var customData = context.GetCustomData();
            PluginContext.Log.Info($"Can pay silently: {customData}");
            if (string.IsNullOrEmpty(customData))
                return false;

            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId,
            Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Passes the order's ResultSum to ChangePaymentItemSum for the new item, under credentials
        /// from CredentialsHelper rather than the cashier passed in.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            operationService.ChangePaymentItemSum(order.ResultSum, 0, order.ResultSum,
                paymentItem, order, CredentialsHelper.GetCredentials());
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Two layers of handling: the inner block turns any error into
            // PaymentActionFailedException, and the outer one rethrows that type while logging and
            // swallowing anything else.
            try
            {
                PluginContext.Log.Info($"Pay {sum}");

                // close is written by the window's Closing handler on the UI thread and read by
                // this polling thread.
                WaitWindow waitWindow = null;
                var close = false;

                try
                {
                    // Invoke is synchronous, so the window exists and its Closing handler is
                    // attached before polling starts.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        waitWindow = new WaitWindow("Отмена");
                        waitWindow.Show();

                        waitWindow.Closing += (o, e) =>
                        {
                            close = true;
                        };
                    });

                    var yandexOrder =
                        OrderConverter.ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id), null, pointOfSale.Name, null);
                    // Paid is reset before waiting so a true left from an earlier order cannot end
                    // this wait at once, and before the order is set so its confirmation is kept.
                    FastFood.Paid = false;
                    FastFood.CurrentOrder = order;
                    // Polls every 100 ms; the loop ends only when Paid turns true or the cashier
                    // closes the window, with no time limit.
                    while (!close)
                    {
                        if (FastFood.Paid) break;
                        Thread.Sleep(100);
                    }
                    // Reached when the window was closed before Paid was set; this exception is
                    // caught just below and rethrown with the same message.
                    if (!FastFood.Paid) throw new PaymentActionFailedException("Заказ не оплачен", false);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    // Every inner failure is logged and rethrown as PaymentActionFailedException
                    // carrying the original message.
                    throw new PaymentActionFailedException(e.Message, false);
                }
                finally
                {
                    // Runs on every exit, success or failure, so the published order never
                    // outlives this call.
                    FastFood.CurrentOrder = null;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A window the cashier closed is already closing, so only one still open
                        // is closed here.
                        if (!close)
                        {
                            waitWindow.Close();
                        }
                    });

                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Exceptions other than PaymentActionFailedException end here, and Pay then
                // returns normally.
                PluginContext.Log.Error(exception.ToString());
            }
        }

        /// <summary>
        /// Only logs; nothing is awaited or confirmed on the silent path.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"Pay silently {sum}");
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }
        #endregion


    }
}
