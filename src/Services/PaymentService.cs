/*
 * Fiscalizes and pays point-of-sale orders for an external delivery payment request, keeping the
 * payment info for each order in the shared MineNor.fiscalizationContext dictionary keyed by order
 * id. FiscalizeOrder resolves the payment type and checks the order state. It then adds the
 * missing payment and prints a fiscal cheque before payment, either for one order or for each
 * child of an order split between cash registers, and reports through a ref FiskalizationResult.
 * HandlePayOrder and HandlePaySplittedOrder read the stored context, or build one from the order
 * totals when none exists, and close the orders. They write the converted orders or an error into
 * the response. Payment deletion, payment addition with sum checks and response building are
 * shared helpers used by both paths.
 */
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.MineNor.Exceptions;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;
using Resto.Front.Api.MineNor.Helpers;
using Resto.Front.Api.MineNor.Properties;
using Settings = Resto.Front.Api.MineNor.Properties.Settings;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.MineNor.Services;

/// <summary>
/// The instance keeps only its two injected collaborators and a dispose flag. All per-order payment
/// state lives in MineNor.fiscalizationContext, so it is shared by every caller that reaches it
/// through MineNor.
/// </summary>
public class PaymentService : IPaymentService, IDisposable
{
    /// <summary>
    /// Source name passed with every notification and error message this class sends to the UI.
    /// </summary>
    private const string PluginName = "YandexEda";
    /// <summary>
    /// Prepended to exception messages shown through AddErrorMessage, in HandleError and in the
    /// generic catch blocks of both pay handlers.
    /// </summary>
    private const string FiscalizationErrorPrefix = "Яндекс.Еда: ошибка фискализации. ";

    /// <summary>
    /// All order reads and writes go through this. Most methods fetch the order again by id before
    /// each operation rather than reuse the instance they were given, so the call sees payments
    /// added earlier in the same method.
    /// </summary>
    private readonly IOperationService _operations;
    private readonly ILog _log;
    /// <summary>
    /// Set by Dispose so that a second call does nothing.
    /// </summary>
    private bool _disposed;

    public PaymentService(IOperationService operations, ILog log)
    {
        _operations = operations;
        _log = log;
    }
    /// <summary>
    /// Results are written into the ref parameter rather than returned. On the early returns for a
    /// cheque-less payment type or a missing order, the caller's value is left as it was. Any
    /// exception is logged and rethrown, so a failure partway leaves whatever payments were already
    /// added on the order.
    /// </summary>
    public void FiscalizeOrder(Request request, IOrder order, FiscalNotificationPaymentInfo data, List<Guid> childOrders, ref FiskalizationResult fiskalizationResults)
    {
        try
        {
            // Lookup order is the request's payment method name, then its id, then
            // MineNor.PaymentType. The exception is thrown only when that fallback is null as
            // well.
            var paymentType = ResolvePaymentType(data) ?? throw new PaymentNotFoundException("Тип оплаты \"YandexEda\" не настроен");

            // Keeps the reference the caller passed. ValidateOrderState can replace data with a
            // newly built object when it is null, and the results still report the caller's value,
            // which may be null.
            var paymentInfo = data;

            // A null order means the request targets split children listed by id. Each child not
            // yet fiscalized gets a cheque for the amount stored in the fiscalization context
            // under its id, or for zero when a child got no amount and so has no entry.
            if (order == null)
            {
                var ordersResult = new List<SplitChild>();
                // One variable is reused across children. TryPrintFiscalChequeForSplitOrder
                // assigns a new SplitChild to it in its finally block on every call, so each list
                // entry is a separate object.
                var orderResult = new SplitChild();
                foreach (var childOrderId in childOrders)
                {
                    var childOrder = PluginContext.Operations.GetOrderById(childOrderId);
                    if (!childOrder.IsFiscalizedBeforePayment)
                    {
                        MineNor.fiscalizationContext.TryGetValue(childOrderId, out var orderPaymentInfo);

                        var checkResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(childOrder);

                        TryPrintFiscalChequeForSplitOrder(childOrder, checkResult, paymentType, orderPaymentInfo?.Amount ?? 0, ref orderResult);
                        ordersResult.Add(orderResult);
                    }
                    else
                    {
                        _log.Info($"Дочерний заказ {childOrder.Id} уже фискализован");
                        ordersResult.Add(new SplitChild { OrderUuid = childOrder.Id.ToString(), Fiscalized = true, Amount = childOrder.ResultSum, Comment = "Заказ уже фискализован" });
                    }
                }
                // All returns true for an empty list, so an empty childOrders list reports the
                // request as fiscalized.
                fiskalizationResults.fiscalized = ordersResult.All(x => x.Fiscalized);
                fiskalizationResults.payment_info = paymentInfo;
                // Gives, for example, "Order <id1>: <comment1>; Order <id2>: <comment2>" in the
                // order the children were listed.
                fiskalizationResults.comment = string.Join("; ", ordersResult.Select(x => "Order " + x.OrderUuid + ": " + x.Comment));
                fiskalizationResults.split_info = new SplitInfo()
                {
                    IsSplit = true,
                    Children = ordersResult
                };
            }
            else
            {
                // TryAdd does not overwrite, so on a repeated request for the same order the first
                // stored payment info stays in the context.
                MineNor.fiscalizationContext.TryAdd(order.Id, data);

                // Called with isPayMethod false. When the order is closed it may replace order
                // with a child order through the ref parameter. It throws for a closed order with
                // no matching payment and for a deleted order.
                ValidateOrderState(ref data, request.message_uuid, false, paymentType, ref order);

                if (order == null)
                {
                    _log.Warn($"Фискализация заказа {order?.Id}: заказ не найден");
                    return;
                }

                if (!paymentType.PrintCheque)
                {
                    BuildOrdersResponse(order.Id);
                    return;
                }

                // Если заказ уже фискализован и данные не изменились, то просто возвращаем успешный ответ
                if (order.IsFiscalizedBeforePayment && (order.Status != OrderStatus.New || order.ResultSum == data.Amount))
                {
                    HandleAlreadyFiscalized(data, order, paymentType);
                    fiskalizationResults.order_uuid = order.Id.ToString();
                    fiskalizationResults.fiscalized = true;
                    fiskalizationResults.comment = "Заказ уже фискализован";
                    fiskalizationResults.payment_info = paymentInfo;
                    BuildOrdersResponse(order.Id);
                    return;
                }

                _log.Info($"paymentInfo.Amount={data.Amount} order.ResultSum={order.ResultSum}");

                // The split decision is made on a freshly fetched order, not on the instance
                // ValidateOrderState may have swapped in.
                var checkResult = _operations.NeedToSplitOrderBeforePayment(_operations.GetOrderById(order.Id));

                // To_Split and Already_Splitted both go through the split path; any other result
                // is treated as a single order.
                if (checkResult.CheckSplitRequiredResult is CheckSplitRequiredResult.To_Split or CheckSplitRequiredResult.Already_Splitted)
                {
                    var ordersResult = ProcessSplitOrder(request, order, data, paymentType);
                    fiskalizationResults.fiscalized = ordersResult.All(x => x.Fiscalized);
                    fiskalizationResults.payment_info = paymentInfo;
                    fiskalizationResults.comment = string.Join("; ", ordersResult.Select(x => $"Order {x.OrderUuid}: {x.Comment}"));
                    fiskalizationResults.split_info = new SplitInfo()
                    {
                        IsSplit = true,
                        Children = ordersResult
                    };
                }
                else
                {
                    ProcessSingleOrder(order, paymentInfo, paymentType, checkResult, ref fiskalizationResults);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// A payment is added only when the order has no non-prepay payment of this type. Other
    /// non-prepay payments are deleted first so that SetPayments sees room for the amount. A sum
    /// mismatch is only logged, never thrown.
    /// </summary>
    private void HandleAlreadyFiscalized(FiscalNotificationPaymentInfo data, IOrder order, IPaymentType paymentType)
    {
        if (!order.Payments.Any(x => x.Type.Id == paymentType.Id && !x.IsPrepay))
        {
            ClearNotYandexPayments(order, paymentType);
            SetPayments(data, order.Id, paymentType);
        }

        if (data.Amount != order.ResultSum)
        {
            _log.Warn($"Сумма в запросе {data.Amount} не равна сумме заказа {order.ResultSum} при повторной фискализации, вероятно заказ фискализован ранее");
        }
    }

    /// <summary>
    /// Splits the order between cash registers, tags every child with the parent id and spreads the
    /// request amount over the children in the order the split returns them. A cheque is printed
    /// only for children that end up fully paid. An exception for one child is rethrown and the
    /// remaining children are not processed.
    /// </summary>
    private List<SplitChild> ProcessSplitOrder(Request request, IOrder order, FiscalNotificationPaymentInfo data, IPaymentType paymentType)
    {
        var extOrder = _operations.GetOrderById(order.Id);
        // The parent's external id is read before the split and passed with the children to
        // ExternalDataHelper.SaveExternalData.
        string externalOrderId = _operations.TryGetOrderExternalDataByKey(extOrder, MineNor.externalKeyData);

        var splittedOrders = _operations.SplitOrderBetweenCashRegisters(_operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
        ExternalDataHelper.SaveExternalData(order, externalOrderId, splittedOrders);

        var externalData = new ExternalDataHelper.ExternalData()
        {
            MainOrderId = order.Id
        };

        var ordersResult = new List<SplitChild>();
        var unallocatedAmount = data.Amount;

        foreach (var splittedOrder in splittedOrders)
        {
            try
            {
                var currentOrder = splittedOrder;
                ExternalDataHelper.SaveExternalDataToSplittedOrders(externalData, new[] { currentOrder });

                var checkResult = _operations.NeedToSplitOrderBeforePayment(_operations.GetOrderById(currentOrder.Id));

                // Taken from the order object the split returned, not from a fresh fetch.
                var paymentsSum = currentOrder.Payments.Sum(a => a.Sum);

                // Example: an amount of 700 over unpaid children of 300 and 500. The first child
                // gets min(700, 300) = 300, leaving 400. The second gets min(400, 500) = 400 and
                // ends at 400 of 500. A child already paid in full gets 0.
                var orderPaymentSum = Math.Min(unallocatedAmount, currentOrder.ResultSum - paymentsSum);

                var paymentInfoOrder = new FiscalNotificationPaymentInfo()
                {
                    Amount = orderPaymentSum,
                    PaymentMethodId = paymentType.Id.ToString(),
                    PaymentMethodName = paymentType.Name,
                };

                // A zero share adds no payment and no context entry for that child.
                if (orderPaymentSum == 0)
                {
                    _log.Info("Sum is 0, skipping payment add");
                }
                else
                {
                    // TryAdd keeps an entry already stored for the child, so a repeated split
                    // leaves the earlier amount in the context.
                    MineNor.fiscalizationContext.TryAdd(splittedOrder.Id, paymentInfoOrder);
                    AddPaymentItemByPaymentType(request, checkResult, currentOrder, orderPaymentSum);
                }

                // The next child only sees what is left. The request's payment info, which is also
                // the parent's fiscalization context, keeps its amount.
                unallocatedAmount -= orderPaymentSum;

                // Fetched again so the sum includes the payment just added.
                currentOrder = _operations.GetOrderById(currentOrder.Id);
                var paymentsSumAgain = currentOrder.Payments.Sum(a => a.Sum);

                // A cheque is attempted only for a child that is now fully covered. In the example
                // above the second child ends at 400 of 500, so it is reported as not fiscalized.
                if (paymentsSumAgain >= currentOrder.ResultSum)
                {
                    var orderResult = new SplitChild();
                    // The reported amount is this child's share, not the request total.
                    TryPrintFiscalChequeForSplitOrder(currentOrder, checkResult, paymentType, paymentInfoOrder.Amount, ref orderResult);
                    ordersResult.Add(orderResult);
                }
                else
                {
                    _log.Info($"Skip PayOrder. Payments.Sum: {paymentsSumAgain}");
                    ordersResult.Add(new SplitChild { OrderUuid = currentOrder.Id.ToString(), Fiscalized = false, Amount = orderPaymentSum, Comment = "Частичная оплата, фискализация только после полной оплаты" });
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                throw;
            }
        }
        return ordersResult;
    }

    /// <summary>
    /// Never throws for a failed print. Each known exception is turned into a comment, and the
    /// finally block always assigns orderResult. The one exception that escapes is an
    /// EntityAlreadyInUseException raised while ClearNotYandexPayments deletes payments, and even
    /// then orderResult has been assigned.
    /// </summary>
    private void TryPrintFiscalChequeForSplitOrder(IOrder order, CheckSplitResultDto checkResult, IPaymentType paymentType, decimal amount, ref SplitChild orderResult)
    {
        _log.Info("PrintFiscalChequeBeforePaymentOrder");
        var isSuccess = true;
        string comment = null;

        try
        {
            // Prints when PointOfSale, CashRegister or IsOfdSupported is null or when the flag is
            // true. Only an explicit false skips printing, and that case is still reported as a
            // success.
            if (checkResult.PointOfSale?.CashRegister?.IsOfdSupported != false)
            {
                _operations.PrintFiscalChequeBeforePaymentOrder(_operations.GetOrderById(order.Id), true, CredentialsHelper.GetCredentials());
            }
            _log.Info($"orderId={order.Id} LastChangedTerminalId={_operations.GetOrderById(order.Id).LastChangedTerminalId}");
            comment = "Фискализация выполнена успешно";
        }
        catch (NotAvailableException)
        {
            isSuccess = false;
            // A short code rather than a message, the same code HandleError sends for
            // NotAvailableException.
            comment = "FnNotAvailable";
        }
        catch (PaymentActionFailedException actionFailed)
        {
            ClearNotYandexPayments(_operations.GetOrderById(order.Id), paymentType);
            _log.Info("Во время фискализации произошла ошибка: " + actionFailed.Message);
            isSuccess = false;
            // Any message containing "failed" is replaced with a generic hint to check the fiscal
            // register. Other messages are passed through as they are.
            if (actionFailed.Message.Contains("failed"))
            {
                comment = "Проверьте доступность фискального регистратора";
            }
            else
            {
                comment = actionFailed.Message;
            }
        }
        catch (EntityAlreadyInUseException)
        {
            comment = "Заказ заблокирован";
            isSuccess = false;
        }
        catch (ConstraintViolationException ex)
        {
            _log.Error("Не удалось фискализировать заказ: " + ex.Message);
            // This message text is mapped to the CashRegisterSessionIsClosed code. Other
            // constraint violations pass their message through.
            if (ex.Message.Contains("Cafe session is closed"))
            {
                comment = "CashRegisterSessionIsClosed";
            }
            else
            {
                comment = ex.Message;
            }
            isSuccess = false;
        }
        catch (Exception ex)
        {
            _log.Error(ex.ToString());
            isSuccess = false;
            comment = ex.Message;
        }
        finally
        {
            // Built on every path, so the caller always receives the order id, the amount and the
            // outcome.
            orderResult = new SplitChild
            {
                Comment = comment,
                Fiscalized = isSuccess,
                OrderUuid = order.Id.ToString(),
                Amount = amount
            };
        }
    }

    /// <summary>
    /// Adds this type's payment when it is missing and prints the cheque only when the order is
    /// fully covered. Every path ends in the finally block, which replaces fiskalizationResults
    /// with a new object, including the early return for a partial payment. Failures are caught and
    /// reported, not thrown. The exceptions are errors from the payment deletions inside the catch
    /// blocks.
    /// </summary>
    private void ProcessSingleOrder(
        IOrder order,
        FiscalNotificationPaymentInfo paymentInfo,
        IPaymentType paymentType,
        CheckSplitResultDto checkResult,
        ref FiskalizationResult fiskalizationResults)
    {
        string comment = string.Empty;
        var isSuccess = true;

        try
        {
            // paymentType?.Id means a null type matches no payment, so a payment is always
            // attempted in that case.
            if (!order.Payments.Any(x => x.Type.Id == paymentType?.Id && !x.IsPrepay))
            {
                ClearNotYandexPayments(order, paymentType);
                SetPayments(paymentInfo, order.Id, paymentType, checkResult.PointOfSale?.Name);
            }

            order = _operations.GetOrderById(order.Id);
            var paymentsSum = order.Payments.Sum(a => a.Sum);
            // Example: ResultSum 1000 with 600 paid is reported as not fiscalized, with the
            // partial-payment comment and no cheque.
            if (paymentsSum < order.ResultSum)
            {
                _log.Info($"Skip PayOrder. Payments.Sum: {paymentsSum}");
                isSuccess = false;
                comment = "Частичная оплата, фискализация только после полной оплаты";
                return;
            }

            _log.Info($"PrintFiscalChequeBeforePaymentOrder orderId={order.Id} orderNumber={order.Number}");

            // Same rule as in TryPrintFiscalChequeForSplitOrder: only an explicit false marks the
            // register as not supporting it.
            var isOfdSupported = checkResult.PointOfSale?.CashRegister?.IsOfdSupported != false;
            _log.Info($"isOfdSupported={isOfdSupported}");
            // Delivery orders never get a cheque here but are still reported as fiscalized
            // successfully.
            var isDelivery = order is IDeliveryOrder;

            if (isOfdSupported && !isDelivery)
            {
                _operations.PrintFiscalChequeBeforePaymentOrder(_operations.GetOrderById(order.Id), true, CredentialsHelper.GetCredentials());
            }
            comment = "Фискализация выполнена успешно";
            _log.Info($"orderId={order.Id} LastChangedTerminalId={_operations.GetOrderById(order.Id).LastChangedTerminalId}");
        }
        catch (PaymentActionFailedException ex)
        {
            _log.Info("Во время фискализации произошла ошибка: " + ex.Details);
            // A message containing "failed" also removes this service's payments. Only "is not
            // available" (the payment type needs no cheque) leaves isSuccess true and the comment
            // empty; any other failure is reported with its message.
            if (ex.Message.Contains("failed"))
            {
                isSuccess = false;
                ClearYandexPayments(_operations.GetOrderById(order.Id), paymentType);
                comment = "Проверьте доступность фискального регистратора";
            }
            else if (ex.Message.Contains("is not available"))
            {
                _log.Info("Тип оплаты не нужно фискализировать");
            }
            else
            {
                isSuccess = false;
                comment = ex.Message;
            }
        }
        catch (NotAvailableException ex)
        {
            // Unlike the "failed" case above, this path sets no comment, so the result carries an
            // empty comment.
            isSuccess = false;
            _log.Info("Во время фискализации произошла ошибка: " + ex.Message);
            ClearYandexPayments(_operations.GetOrderById(order.Id), paymentType);
        }
        catch (Exception ex)
        {
            // Any other failure reports fiscalized false with whatever comment was set before,
            // which is empty on every path that can reach here.
            isSuccess = false;
            _log.Error(ex.ToString());
        }
        finally
        {
            // split_info is always present here, with an empty Children list and IsSplit left at
            // its default.
            fiskalizationResults = new FiskalizationResult
            {
                comment = comment,
                fiscalized = isSuccess,
                order_uuid = order.Id.ToString(),
                payment_info = paymentInfo,
                split_info = new SplitInfo()
                {
                    Children = []
                }
            };
        }
    }

    /// <summary>
    /// Returns null when no entry is stored for the order.
    /// </summary>
    public FiscalNotificationPaymentInfo GetFiscalizationContext(Guid orderId)
    {
        MineNor.fiscalizationContext.TryGetValue(orderId, out var data);
        return data;
    }

    /// <summary>
    /// Does nothing when the order has no entry.
    /// </summary>
    public void RemoveFiscalizationContext(Guid orderId)
    {
        MineNor.fiscalizationContext.TryRemove(orderId, out var _);
    }


    /// <summary>
    /// A null request, or one whose method matches no payment type, falls back to
    /// MineNor.PaymentType.
    /// </summary>
    private IPaymentType ResolvePaymentType(FiscalNotificationPaymentInfo data)
    {
        return data != null
            ? GetPaymentTypeByNameOrId(data) ?? MineNor.PaymentType
            : MineNor.PaymentType;
    }

    /// <summary>
    /// The name takes precedence. When a name is given but no active type matches it, the result is
    /// null and the id is not tried. An id that is not a valid Guid also gives null. Lookup errors
    /// are logged and turned into null.
    /// </summary>
    private IPaymentType GetPaymentTypeByNameOrId(FiscalNotificationPaymentInfo data)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(data.PaymentMethodName))
            {
                return _operations.GetActivePaymentTypes(data.PaymentMethodName).FirstOrDefault();
            }
            if (!string.IsNullOrWhiteSpace(data.PaymentMethodId) &&
                Guid.TryParse(data.PaymentMethodId, out var id))
            {
                return _operations.GetPaymentTypeById(id);
            }
            return null;
        }
        catch (Exception ex)
        {
            _log.Error("Ошибка при получении типа оплаты: " + ex.Message);
            return null;
        }
    }
    /// <summary>
    /// Derives the amount still expected from the order and fills in missing payment info from it.
    /// It may swap order for a child order through the ref parameter. It throws when the order is
    /// deleted, when it is closed without a payment of this type carrying additional data, or, on
    /// the pay path, when a different request has already started paying it.
    /// </summary>
    private void ValidateOrderState(ref FiscalNotificationPaymentInfo data, string requestId, bool isPayMethod, IPaymentType paymentType, ref IOrder order)
    {
        var prepaysSum = order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
        var ignoredPaymentsSum = order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
        // Example: ResultSum 1000 with a 200 prepayment and a 100 payment processed as a discount
        // gives 700.
        var expectedPaymentSum = order.ResultSum - prepaysSum - ignoredPaymentsSum;
        if (data == null)
        {
            data = new FiscalNotificationPaymentInfo { Amount = expectedPaymentSum, PaymentMethodId = paymentType?.Id.ToString(), PaymentMethodName = paymentType?.Name };
            MineNor.fiscalizationContext.TryAdd(order.Id, data);
        }

        // Saved for logging because order may be replaced by a child below.
        var parentOrderId = order.Id;

        // Example: when 700 is expected and the request says 300, the amount is taken to belong to
        // one child, and ExternalDataHelper.GetChildOrder is asked for it.
        if (isPayMethod && expectedPaymentSum != data.Amount)
        {
            var childOrder = ExternalDataHelper.GetChildOrder(order.Id, data);
            if (childOrder != null)
            {
                order = childOrder;
            }
        }

        if (isPayMethod)
        {
            var savedOrderByRequestId = order.TryGetOrderExternalDataByKey(MineNor.PayOrderExternalDataKey);

            // Applies only when the order already holds a request id stored by PayOrder and its
            // first table's section has cheque-before-payment enabled. A retry with the same
            // request id passes.
            if (savedOrderByRequestId != null && order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled && savedOrderByRequestId != requestId)
            {
                _log.Warn($"Заказ {order.Id} уже отправлен на оплату с другим requestId={savedOrderByRequestId}, новый requestId={requestId}");
                throw new Exception($"Заказ уже закрыт");
            }
        }

        if (order.Status == OrderStatus.Closed)
        {
            _log.Info($"Заказ {order.Id} закрыт, проверяем дочерние заказы (isPayMethod={isPayMethod})");

            if (!isPayMethod)
            {
                // Only the fiscalization path moves to a child of a closed parent and returns at
                // once, skipping the payment and deleted checks below.
                var childOrder = ExternalDataHelper.GetChildOrder(order.Id, data);
                if (childOrder != null)
                {
                    order = childOrder;
                    _log.Info($"Найден дочерний заказ {order.Id} для родительского {parentOrderId}");
                    return;
                }
            }

            _log.Info($"Проверяем оплаты заказа {order.Id}");
            // A closed order that already has a payment of this type with additional data counts
            // as valid and returns without error.
            var yandexPayment = order.Payments.FirstOrDefault(x => x.Type.Id == paymentType?.Id && x.AdditionalData != null);
            if (yandexPayment != null)
            {
                _log.Info($"Найдена оплата {yandexPayment.Id} типа {yandexPayment.Type.Name} для заказа {order.Id}");
                return;
            }

            _log.Warn($"Заказ {order.Id} уже закрыт и не содержит оплаты типа {paymentType?.Name}");
            throw new Exception("Заказ уже закрыт");
        }
        if (order.Status == OrderStatus.Deleted)
        {
            throw new Exception("Заказ удален");
        }
    }

    /// <summary>
    /// The choice between an external and a regular payment item follows
    /// MineNor.PaymentType.CanBeExternalProcessed, not the type resolved for the request. The item
    /// is always added with that global type.
    /// </summary>
    private IPaymentItem AddPaymentItemByPaymentType(Request request, CheckSplitResultDto checkResult, IOrder order, decimal amount)
    {
        var inn = InnHelper.GetInn(checkResult.PointOfSale?.Name);
        var name = checkResult.PointOfSale?.Name;
        if (!MineNor.PaymentType.CanBeExternalProcessed)
        {
            return AddPaymentItem(request, inn, name, order, amount);
        }
        return AddExternalPaymentItem(request, inn, name, order, amount, false);
    }

    private IPaymentItem AddPaymentItem(Request request, string inn, string name, IOrder order, decimal amount)
    {
        _log.Info($"AddPaymentItem amount=" + amount);
        return _operations.AddPaymentItem(
            amount: amount,
            externalData: YandexSocket.AdditionalData,
            paymentType: MineNor.PaymentType,
            order: _operations.GetOrderById(order.Id),
            userIdentity: CredentialsHelper.GetCredentials());
    }

    /// <summary>
    /// The item is added with isProcessed false, the only value the one caller passes.
    /// </summary>
    private IPaymentItem AddExternalPaymentItem(Request request, string inn, string name, IOrder order, decimal amount, bool isProcessed)
    {
        _log.Info($"AddExternalPaymentItem amount=" + amount);

        return _operations.AddExternalPaymentItem(
            amount: amount,
            isProcessed: isProcessed,
            externalData: YandexSocket.AdditionalData,
            paymentType: MineNor.PaymentType,
            order: _operations.GetOrderById(order.Id),
            userIdentity: CredentialsHelper.GetCredentials());
    }

    /// <summary>
    /// Deletes every proceeded, non-prepay, non-discount payment whose type differs from
    /// paymentType. With a null paymentType every such payment is deleted. Prepayments and discount
    /// payments are always kept.
    /// </summary>
    public void ClearNotYandexPayments(IOrder order, IPaymentType paymentType)
    {
        foreach (var p in order.Payments.Where(p =>
                    p.Status == PaymentStatus.Proceed &&
                    !p.IsPrepay &&
                    p.Type.Id != paymentType?.Id &&
                    !p.IsProcessedAsDiscount))
        {
            TryDeletePayment(order, p);
        }
    }
    /// <summary>
    /// The mirror of ClearNotYandexPayments: deletes only the proceeded, non-prepay, non-discount
    /// payments of paymentType itself.
    /// </summary>
    public void ClearYandexPayments(IOrder order, IPaymentType paymentType)
    {
        foreach (var p in order.Payments.Where(p =>
                    p.Status == PaymentStatus.Proceed &&
                    !p.IsPrepay &&
                    p.Type.Id == paymentType?.Id &&
                    !p.IsProcessedAsDiscount))
        {
            TryDeletePayment(order, p);
        }
    }

    /// <summary>
    /// Tries the regular deletion first and falls back to the external one when it fails for any
    /// reason other than EntityAlreadyInUseException. That exception is rethrown from either
    /// attempt. Any other failure of the second attempt is only logged, so the payment may stay on
    /// the order.
    /// </summary>
    private void TryDeletePayment(IOrder order, IPaymentItem payment)
    {
        try
        {
            _log.Info($"Delete payment: {payment.Type.Name} from order: {order.Id}");

            _operations.DeletePaymentItem(
                 paymentItem: payment,
                 order: _operations.GetOrderById(order.Id),
                 userIdentity: CredentialsHelper.GetCredentials());
            return;
        }
        catch (EntityAlreadyInUseException)
        {
            throw;
        }
        catch (Exception) { }

        try
        {
            _log.Info($"Delete external payment: {payment.Type.Name} from order: {order.Id}");

            _operations.DeleteExternalPaymentItem(
                 paymentItem: payment,
                 order: _operations.GetOrderById(order.Id),
                 userIdentity: CredentialsHelper.GetCredentials());
        }
        catch (EntityAlreadyInUseException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex.ToString());
        }
    }

    public void SetPayments(FiscalNotificationPaymentInfo data, Guid orderId, IPaymentType paymentType, string posName = null)
    {
        var order = _operations.GetOrderById(orderId);
        var paymentsSum = order.Payments.Sum(a => a.Sum);
        // Example: ResultSum 1000 with 300 already paid allows 700 (300 + 700 <= 1000) but not
        // 800. The sum counts every payment, prepayments included.
        var canAddPayment = paymentsSum + data.Amount <= order.ResultSum;

        // The branch follows the passed type, unlike AddPaymentItemByPaymentType, which checks
        // MineNor.PaymentType.
        if (paymentType.CanBeExternalProcessed)
        {
            SetExternalPayment(data, orderId, paymentType, order, paymentsSum, canAddPayment);
        }
        else
        {
            SetRegularPayment(data, orderId, paymentType, order, paymentsSum, canAddPayment);
        }
    }

    /// <summary>
    /// When the amount does not fit, an existing payment of the same type and the same sum is
    /// treated as a repeat and skipped. Otherwise the method throws through
    /// ThrowPaymentSumException.
    /// </summary>
    private void SetExternalPayment(FiscalNotificationPaymentInfo data, Guid orderId, IPaymentType paymentType,
            IOrder order, decimal existingPaymentsSum, bool canAddPayment)
    {
        if (canAddPayment)
        {
            _log.Info($"AddExternalPaymentItem amount=" + data.Amount);
            _operations.AddExternalPaymentItem(
                amount: data.Amount,
                isProcessed: false,
                externalData: YandexSocket.AdditionalData,
                paymentType: paymentType,
                order: _operations.GetOrderById(orderId),
                userIdentity: CredentialsHelper.GetCredentials());

            // Example: 300 already paid plus 500 added stays below 1000, so a partial-payment
            // notification is shown.
            if (existingPaymentsSum + data.Amount < order.ResultSum)
            {
                NotifyPartialPayment(order, data.Amount);
            }
        }
        else if (order.Payments.Any(x => x.Type.Id == paymentType.Id && x.Sum == data.Amount))
        {
            _log.Info($"Skip AddExternalPaymentItem amount=" + data.Amount);
            LogPayments(order);
        }
        else
        {
            ThrowPaymentSumException(data.Amount, order);
        }
    }

    /// <summary>
    /// Same rules as SetExternalPayment but adds a regular payment item.
    /// </summary>
    private void SetRegularPayment(FiscalNotificationPaymentInfo data, Guid orderId, IPaymentType paymentType,
            IOrder order, decimal existingPaymentsSum, bool canAddPayment)
    {
        if (canAddPayment)
        {
            _log.Info($"AddPaymentItem amount=" + data.Amount);
            _operations.AddPaymentItem(
                amount: data.Amount,
                externalData: YandexSocket.AdditionalData,
                paymentType: paymentType,
                order: _operations.GetOrderById(orderId),
                userIdentity: CredentialsHelper.GetCredentials());

            if (existingPaymentsSum + data.Amount < order.ResultSum)
            {
                NotifyPartialPayment(order, data.Amount);
            }
        }
        else if (order.Payments.Any(x => x.Type.Id == paymentType.Id && x.Sum == data.Amount))
        {
            _log.Info($"Skip AddPaymentItem amount=" + data.Amount);
            LogPayments(order);
        }
        else
        {
            ThrowPaymentSumException(data.Amount, order);
        }
    }

    /// <summary>
    /// Shows a UI notification with the order number and the amount just added.
    /// </summary>
    private void NotifyPartialPayment(IOrder order, decimal amount)
    {
        _operations.AddNotificationMessage(
            string.Format(
                "Яндекс.Еда: Заказ {0} - Внесена частичная оплата {1} рублей",
                order.Number, amount),
            PluginName);
    }

    /// <summary>
    /// Writes payments only when the debug setting is on. Ignoring reference loops keeps Json.NET
    /// from throwing on object graphs that refer back to themselves.
    /// </summary>
    private void LogPayments(IOrder order)
    {
        if (Settings.Default.debug)
        {
            _log.Info("Payments: " + Newtonsoft.Json.JsonConvert.SerializeObject(order.Payments,
                    new Newtonsoft.Json.JsonSerializerSettings { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore }));
        }
    }

    /// <summary>
    /// Always throws. Example: ResultSum 1000 with 300 paid leaves 700, so an amount of 800 gets
    /// the message naming 700 as the maximum. When nothing is left, or the amount is not positive,
    /// the message says the order already has other payments.
    /// </summary>
    private static void ThrowPaymentSumException(decimal amount, IOrder order)
    {
        var availableSum = order.ResultSum - order.Payments.Sum(a => a.Sum);
        if (amount > 0 && availableSum > 0)
        {
            throw new Exception($"The sum received is greater than the order sum. Max available sum - {availableSum}");
        }
        throw new Exception("Невозможно добавить оплату к заказу, в заказе уже есть другие оплаты");
    }

    /// <summary>
    /// Wraps the freshly fetched, converted order in a one-item payload list.
    /// </summary>
    private object BuildOrdersResponse(Guid orderId)
    {
        return new Models.Order<List<Models.Order>>
        {
            payload = new List<Models.Order>
            {
                OrderConverter.ConvertToYandexOrder(_operations.GetOrderById(orderId))
            }
        };
    }

    /// <summary>
    /// Each order is fetched and converted with the parent id, in the order the ids are given.
    /// </summary>
    private object BuildOrdersResponse(List<Guid> orderIds, Guid parentOrderId)
    {
        return new Models.Order<List<Models.Order>>
        {
            payload = orderIds.Select(orderId => OrderConverter.ConvertToYandexOrder(_operations.GetOrderById(orderId), parentOrderId)).ToList()
        };
    }

    /// <summary>
    /// Sets the HTTP-like status code and an error payload carrying the short code, and shows the
    /// exception message in the UI with the prefix.
    /// </summary>
    private void HandleError(Models.Response response, Exception ex, int statusCode, string errorCode)
    {
        _log.Error(ex.ToString());
        response.headers.code = statusCode;
        response.body = new Models.Error<string> { payload = errorCode };
        _operations.AddErrorMessage(FiscalizationErrorPrefix + ex.Message, PluginName);
    }
    /// <summary>
    /// Records the request id under PayOrderExternalDataKey once, only while the order is open and
    /// the id is non-empty. ValidateOrderState compares later requests against it. The order is
    /// paid after that in every case.
    /// </summary>
    private void PayOrder(IOrder order, string requestId)
    {
        var currentOrder = _operations.GetOrderById(order.Id);

        var savedOrderByRequestId = currentOrder.TryGetOrderExternalDataByKey(MineNor.PayOrderExternalDataKey);
        if (savedOrderByRequestId == null && !string.IsNullOrEmpty(requestId) && currentOrder.Status != OrderStatus.Closed && currentOrder.Status != OrderStatus.Deleted)
        {
            _log.Info($"Добавляем внешние данные к заказу {currentOrder.Id}, requestId={requestId}");
            _operations.AddOrderExternalData(MineNor.PayOrderExternalDataKey, new ExternalDataItem(requestId, true), currentOrder, CredentialsHelper.GetCredentials());
        }

        _operations.PayOrder(currentOrder, true, CredentialsHelper.GetCredentials());
    }

    /// <summary>
    /// Closes one order and writes the converted order or an error into response.
    /// ConstraintViolationException and NotAvailableException become 400 responses with a code.
    /// PaymentActionFailedException and EntityAlreadyInUseException are rethrown. Any other error
    /// becomes a 400 carrying its message.
    /// </summary>
    public void HandlePayOrder(IOrder order, Request request, Models.Response response)
    {
        try
        {
            MineNor.fiscalizationContext.TryGetValue(order.Id, out var paymentInfoData);
            PluginContext.Log.Info($"HandlePayOrder for order {order.Id}, paymentInfo found: {paymentInfoData != null}");
            // With no stored context, paymentInfoData is null here, so the default payment type is
            // used and ValidateOrderState builds the info from the order totals.
            var paymentType = ResolvePaymentType(paymentInfoData);

            ValidateOrderState(ref paymentInfoData, request.message_uuid, true, paymentType, ref order);

            // A zero-total order is paid and its context dropped without any cheque check.
            if (order.ResultSum == 0)
            {
                _log.Info($"Нулевая стоимость заказа {order.Id}");

                PayOrder(order, request.message_uuid);
                MineNor.fiscalizationContext.TryRemove(order.Id, out _);
                response.body = new Models.Order<List<Models.Order>>
                {
                    payload = new List<Models.Order>
                    {
                        OrderConverter.ConvertToYandexOrder(_operations.GetOrderById(order.Id))
                    }
                };
                return;
            }

            _log.Info($"Check order {order.Id}, number={order.Number}, fiscal state={order.IsFiscalizedBeforePayment}");

            // paymentInfoData is not null here because ValidateOrderState fills it in.
            // CheckFiscalization throws when a cheque is still required, which ends in the generic
            // 400 response.
            if (paymentType.PrintCheque && order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled && !order.IsFiscalizedBeforePayment)
            {
                CheckFiscalization(order, paymentInfoData.Amount);
            }

            // Фискализация через заказы
            if (paymentType.PrintCheque && order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled && order.IsFiscalizedBeforePayment)
            {
                _log.Info($"Заказ фискализован {order.Id}");

                if (!order.Payments.Any(x => x.Type.Id == paymentType?.Id && !x.IsPrepay))
                {
                    var checkResult = _operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(order.Id));
                    ClearNotYandexPayments(order, paymentType);
                    SetPayments(paymentInfoData, order.Id, paymentType, checkResult.PointOfSale?.Name);
                }

                PayOrder(order, request.message_uuid);

                _log.Info($"Заказ оплачен {order.Id}");

                response.body = new Models.Order<List<Models.Order>>
                {
                    payload = new List<Models.Order>
                    {
                        OrderConverter.ConvertToYandexOrder(_operations.GetOrderById(order.Id))
                    }
                };
                return;
            }

            // Фискализация через оплату
            if (paymentInfoData?.Amount > 0)
            {
                // Only a positive remaining amount reaches this path. For a split parent,
                // ProcessPaySplitOrder reduces the stored amount as children take their shares.
                var checkResult = _operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(order.Id));
                if (checkResult.CheckSplitRequiredResult is CheckSplitRequiredResult.To_Split or CheckSplitRequiredResult.Already_Splitted)
                {
                    response.body = new Models.Order<List<Models.Order>>
                    {
                        payload = ProcessPaySplitOrder(request, order, paymentInfoData, paymentType)
                    };
                }
                else
                {
                    ProcessPaySingleOrder(request, response, order, paymentInfoData, paymentType, checkResult);
                }
                return;
            }

            // Reached when the cheque path did not apply and the amount is zero or missing. The
            // order is returned as it is, without being paid.
            response.body = BuildOrdersResponse(order.Id);
        }
        catch (ConstraintViolationException ex)
        {
            HandleError(response, ex, 400, "CurrencyNotFound");
        }
        catch (NotAvailableException ex)
        {
            HandleError(response, ex, 400, "FnNotAvailable");
        }
        catch (PaymentActionFailedException)
        {
            throw;
        }
        catch (EntityAlreadyInUseException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex.ToString());
            response.headers.code = 400;
            response.body = new Models.Error<string> { payload = ex.Message };
            _operations.AddErrorMessage(FiscalizationErrorPrefix + ex.Message, PluginName);
        }
    }

    /// <summary>
    /// Pays each listed child in turn and then returns all of them with the parent id. A child is
    /// paid only when its total is zero or its cheque path applies; the other children are
    /// validated but left unpaid. An exception stops the loop, and children paid before it stay
    /// paid.
    /// </summary>
    public void HandlePaySplittedOrder(List<Guid> orderIds, Guid parentOrderId, Request request, Models.Response response)
    {
        try
        {
            foreach (var orderId in orderIds)
            {
                MineNor.fiscalizationContext.TryGetValue(orderId, out var paymentInfoData);
                PluginContext.Log.Info($"HandlePayOrder for order {orderId}, paymentInfo found: {paymentInfoData != null}");
                var ord = PluginContext.Operations.GetOrderById(orderId);
                var paymentType = ResolvePaymentType(paymentInfoData);


                // Called with isPayMethod true, so ord may be replaced by a child whose expected
                // sum matches the stored amount.
                ValidateOrderState(ref paymentInfoData, request.message_uuid, true, paymentType, ref ord);

                // A zero-total child is closed here, and the checks below are skipped for it.
                if (ord.ResultSum == 0)
                {
                    _log.Info($"Нулевая стоимость заказа {ord.Id}");

                    PayOrder(ord, request.message_uuid);
                    MineNor.fiscalizationContext.TryRemove(ord.Id, out _);
                    continue;
                }

                _log.Info($"Check order {ord.Id}, number={ord.Number}, fiscal state={ord.IsFiscalizedBeforePayment}");

                if (paymentType.PrintCheque && ord.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled && !ord.IsFiscalizedBeforePayment)
                {
                    CheckFiscalization(ord, paymentInfoData.Amount);
                }

                // Фискализация через заказы
                if (paymentType.PrintCheque && ord.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled && ord.IsFiscalizedBeforePayment)
                {
                    _log.Info($"Заказ фискализован {ord.Id}");

                    if (!ord.Payments.Any(x => x.Type.Id == paymentType?.Id && !x.IsPrepay))
                    {
                        var checkResult = _operations.NeedToSplitOrderBeforePayment(_operations.GetOrderById(ord.Id));
                        ClearNotYandexPayments(ord, paymentType);
                        SetPayments(paymentInfoData, ord.Id, paymentType, checkResult.PointOfSale?.Name);
                    }

                    PayOrder(ord, request.message_uuid);

                    _log.Info($"Заказ оплачен {ord.Id}");
                }
            }

            response.body = BuildOrdersResponse(orderIds, parentOrderId);
        }
        catch (ConstraintViolationException ex)
        {
            HandleError(response, ex, 400, "CurrencyNotFound");
        }
        catch (NotAvailableException ex)
        {
            HandleError(response, ex, 400, "FnNotAvailable");
        }
        catch (PaymentActionFailedException)
        {
            throw;
        }
        catch (EntityAlreadyInUseException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex.ToString());
            response.headers.code = 400;
            response.body = new Models.Error<string> { payload = ex.Message };
            _operations.AddErrorMessage(FiscalizationErrorPrefix + ex.Message, PluginName);
        }
    }

    /// <summary>
    /// Throws when a non-delivery order has not been fiscalized and its register supports the data
    /// operator (or does not say). Delivery orders always pass. A failure whose message says
    /// fiscalization failed or was interrupted is rethrown with the not-fiscalized message.
    /// </summary>
    private CheckSplitResultDto CheckFiscalization(IOrder order, decimal sum)
    {
        try
        {
            var checkResult = _operations.NeedToSplitOrderBeforePayment(order);
            var isOfdSupported = checkResult.PointOfSale?.CashRegister?.IsOfdSupported != false;
            _log.Info($"isOfdSupported  для {order.Id} {isOfdSupported} {order.Number} order fiscalized={order.IsFiscalizedBeforePayment}");

            if (order is IDeliveryOrder)
            {
                return checkResult;
            }

            if (isOfdSupported && !order.IsFiscalizedBeforePayment)
            {
                throw new Exception("Заказ не фискализован");
            }

            return checkResult;
        }
        catch (Exception e)
        {
            _log.Error("Ошибка проверки фискализации заказа", e);

            if (e.Message.Contains("The fiscalization of the order failed or was interrupted"))
            {
                throw new Exception("Заказ не фискализован");
            }

            throw;
        }
    }

    /// <summary>
    /// Works like ProcessSplitOrder, but pays each fully covered child instead of printing a
    /// cheque. It subtracts from data.Amount itself, and data is the object stored in the context
    /// under the parent id. Example: 700 over children of 300 and 500 leaves the stored amount at
    /// 400 and then 0.
    /// </summary>
    private List<Order> ProcessPaySplitOrder(Request request, IOrder order, FiscalNotificationPaymentInfo data, IPaymentType paymentType)
    {
        _log.Info("CheckSplitRequired");
        var extOrder = _operations.GetOrderById(order.Id);
        string externalOrderId = _operations.TryGetOrderExternalDataByKey(extOrder, MineNor.externalKeyData);

        var splittedOrders = _operations.SplitOrderBetweenCashRegisters(_operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
        ExternalDataHelper.SaveExternalData(order, externalOrderId, splittedOrders);

        var externalData = new ExternalDataHelper.ExternalData()
        {
            MainOrderId = order.Id
        };

        var ordersResult = new List<Order>();
        var parentId = order.Id;
        foreach (var splittedOrder in splittedOrders)
        {
            var currentOrder = splittedOrder;
            ExternalDataHelper.SaveExternalDataToSplittedOrders(externalData, new[] { currentOrder });

            var checkResult = _operations.NeedToSplitOrderBeforePayment(_operations.GetOrderById(currentOrder.Id));

            var paymentsSum = currentOrder.Payments.Sum(a => a.Sum);

            var orderPaymentSum = Math.Min(data.Amount, currentOrder.ResultSum - paymentsSum);

            if (orderPaymentSum == 0)
            {
                _log.Info("Sum is 0, skipping payment add");
            }
            else
            {
                MineNor.fiscalizationContext.TryAdd(splittedOrder.Id, new FiscalNotificationPaymentInfo()
                {
                    Amount = orderPaymentSum,
                    PaymentMethodId = paymentType.Id.ToString(),
                    PaymentMethodName = paymentType.Name,
                });

                AddPaymentItemByPaymentType(request, checkResult, currentOrder, orderPaymentSum);
            }

            data.Amount -= orderPaymentSum;

            currentOrder = _operations.GetOrderById(currentOrder.Id);
            paymentsSum = currentOrder.Payments.Sum(a => a.Sum);

            if (paymentsSum >= currentOrder.ResultSum)
            {
                _log.Info("PayOrder");

                try
                {
                    // A constraint violation while paying one child is only logged and the loop
                    // goes on. Any other error stops the split.
                    PayOrder(currentOrder, request.message_uuid);
                }
                catch (EntityAlreadyInUseException) { throw; }
                catch (ConstraintViolationException ex)
                {
                    _log.Error(ex.ToString());
                }
                catch (Exception ex)
                {
                    _log.Error(ex.ToString());
                    throw;
                }
            }
            else
            {
                _log.Info($"Skip PayOrder. Payments.Sum: {currentOrder.Payments.Sum(a => a.Sum)}");
            }
            // The parent id is attached only when the child differs from the parent.
            ordersResult.Add(OrderConverter.ConvertToYandexOrder(_operations.GetOrderById(currentOrder.Id), order.Id != currentOrder.Id ? parentId : null, checkResult.PointOfSale.Name));
        }
        return ordersResult;
    }

    /// <summary>
    /// Adds this type's payment when it is missing. An underpaid order is returned unpaid. A fully
    /// covered order is paid, and the converted order is sent with an empty second value.
    /// </summary>
    private void ProcessPaySingleOrder(
        Request request,
        Models.Response response,
        IOrder order,
        FiscalNotificationPaymentInfo data,
        IPaymentType paymentType,
        CheckSplitResultDto checkResult)
    {
        if (!order.Payments.Any(x => x.Type.Id == paymentType?.Id && !x.IsPrepay))
        {
            ClearNotYandexPayments(order, paymentType);
            SetPayments(data, order.Id, paymentType, checkResult.PointOfSale?.Name);
        }

        // Получаем актуальный заказ после добавления оплаты
        order = _operations.GetOrderById(order.Id);
        var paymentsSum = order.Payments.Sum(a => a.Sum);
        if (paymentsSum < order.ResultSum)
        {
            _log.Info($"Skip PayOrder. Payments.Sum: {order.Payments.Sum(a => a.Sum)}");
            response.body = BuildOrdersResponse(order.Id);
            return;
        }

        _log.Info($"PayOrder orderId={order.Id} orderNumber={order.Number}");
        try
        {
            var fiscalize = order.Payments.FirstOrDefault(x => x.Type.Id == paymentType?.Id)?.IsFiscalizedLocally ?? false;
            _log.Info($"Фискализован локально: {fiscalize}");

            PayOrder(order, request.message_uuid);

            response.body = new Models.Order<List<Models.Order>, string>(
                new List<Models.Order>
                {
                    OrderConverter.ConvertToYandexOrder(_operations.GetOrderById(order.Id), null, checkResult.PointOfSale?.Name)
                },
                "");
        }
        catch (PaymentActionFailedException)
        {
            throw;
        }
        catch (EntityAlreadyInUseException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Also disposes the injected operations and log when they implement IDisposable, so any other
    /// holder of those objects finds them disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        (_operations as IDisposable)?.Dispose();
        (_log as IDisposable)?.Dispose();
        _disposed = true;
    }
}
