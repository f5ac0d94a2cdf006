/*
 * Applies an incoming edit request to an existing reservation through the front API. UpdateReserve
 * turns a plain reserve into a banquet by building a new order, filling it with the requested
 * items and binding it to the reserve. UpdateBanquet edits the order that is already bound.
 * CheckAndUpdateClient compares the request's phone with the reserve client's main phone and hands
 * field edits to UpdateClient; it throws NeedCancelReserveException when the phone changed or
 * belongs to another guest. CheckStatus rejects edits in final states. Every submit uses
 * GetCredentials().
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Database;
using Resto.Front.Api.MineNor.Enums;
using Resto.Front.Api.MineNor.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.MineNor
{
    public partial class YandexSocket
    {

        /// <summary>
        /// Обновление резерва 
        /// </summary>
        /// <exception cref="ApiException"></exception>
        private void UpdateReserve(IReserve reserve, EditReservation data)
        {
            var api = PluginContext.Operations;
            var log = PluginContext.Log;
            log.Info("Пытаемся преобразовать резерв в банкет");
            // All edits below are queued in this one session and applied together by the
            // SubmitChanges call near the end of the method.
            var editSession = api.CreateEditSession();

            // The tables are taken from the request's ids. A non-empty id list that matches no
            // table leaves this list empty, because the fallback below runs only when no ids are
            // given.
            var tables = api.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList();
            if (!data.TablesIds.Any())
            {
                // When the request names no tables, the new order reuses the tables already on the
                // reserve.
                tables = reserve.Tables.ToList();
            }
            INewOrderStub newOrder = editSession.CreateOrder(tables);

            var client = reserve.Client;

            // The new order gets a single guest, and every added item is attached to it. Its name
            // comes from the request's client, or from the reserve's client when the request has
            // none.
            INewOrderGuestItemStub newOrderGuest = editSession.AddOrderGuest(data.Client?.Name ?? client.Name, newOrder);

            // Items from all request orders are flattened. Items flagged Delete are skipped,
            // because a freshly created order has nothing to remove.
            foreach (var item in data.Orders.SelectMany(o => o.Items))
            {
                if (!item.Delete)
                {
                    // Products are matched by Number among active menu products only, and the menu
                    // is fetched again for each item.
                    var product = api.GetHierarchicalMenu().Products.FirstOrDefault(p =>
                      item.Number == p.Number && p.IsActive);


                    // An unknown number is logged and skipped, and the remaining items are still
                    // added.
                    if (product == null)
                    {
                        log.Warn("Не удалось определить продукт " + item.Number);
                        continue;
                    }
                    var orderItem = editSession.AddOrderProductItem(item.Quantity, product, newOrder, newOrderGuest);


                    foreach (var mod in item.Modificators)
                    {
                        // Modifier ids arrive as strings, so a malformed id makes the Guid
                        // constructor throw a FormatException.
                        var modProduct = api.GetProductById(new Guid(mod.Id));

                        editSession.AddOrderModifierItem(mod.Quantity, modProduct, null, newOrder, orderItem);
                    }
                }
            }

            if (!string.IsNullOrEmpty(data.Comment))
            {
                // A null or empty comment leaves the reserve's existing comment as it is.
                editSession.ChangeReserveComment(data.Comment, reserve);
            }
            // Binding the reserve to the new order is the step that turns the reserve into a
            // banquet.
            editSession.BindReserveToOrder(reserve, newOrder);
            if (data.WaiterId.HasValue)
            {
                editSession.ChangeOrderWaiter(newOrder, api.GetUserById(data.WaiterId.Value));
            }
            // The estimated guest count is copied from the reserve, not from the request.
            editSession.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, newOrder);
            // Get(newOrder) resolves the stub into the order that was actually created, so the
            // submitted result can be logged.
            var order = api.SubmitChanges(editSession, GetCredentials()).Get(newOrder);

            // ReferenceLoopHandling.Ignore lets Json.NET serialize the order's object graph even
            // where it contains reference loops.
            log.Info("newOrder " + Newtonsoft.Json.JsonConvert.SerializeObject(order, new Newtonsoft.Json.JsonSerializerSettings()
            {
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
            }));
        }
        /// <summary>
        /// Обновление банкета 
        /// </summary>
        /// <exception cref="ApiException"></exception>
        private void UpdateBanquet(IReserve reserve, EditReservation data)
        {
            var api = PluginContext.Operations;
            var log = PluginContext.Log;

            // The bound order is loaded fresh, so the item lookups below see its current contents.
            var order = api.GetOrderById(reserve.Order.Id);
            var editSession = api.CreateEditSession();


            if(data.WaiterId.HasValue)
            {
                editSession.ChangeOrderWaiter(order, api.GetUserById(data.WaiterId.Value));
            }

            // Each item follows one of three paths: its product already exists in the order, so
            // amounts are changed; its product is new, so it is added; or it is flagged Delete, so
            // it is removed.
            foreach (var item in data.Orders.SelectMany(o => o.Items))
            {
                if (!item.Delete)
                {
                    // Only the first product item with a matching Number is edited, even when the
                    // order holds several lines of the same product.
                    var orderItem = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Product.Number == item.Number);


                    if (orderItem != null)
                    {
                        // A quantity of zero or less leaves the amount unchanged; removing an item
                        // requires the Delete flag.
                        if (item.Quantity > 0)
                            editSession.ChangeOrderCookingItemAmount(item.Quantity, orderItem, order);

                        foreach (var mod in item.Modificators)
                        {
                            if (mod.Quantity > 0)
                            {
                                // Only modifiers with a positive quantity are changed. They are
                                // looked up by product id among the modifiers already assigned to
                                // the item.
                                var existedModificator = orderItem.AssignedModifiers.FirstOrDefault(x => x.Product.Id == new Guid(mod.Id));
                                editSession.ChangeOrderModifierItemAmount(mod.Quantity, order, orderItem, existedModificator);
                            }
                        }
                        // This prevents an existing item from also being added again below.
                        continue;
                    }
                    var client = reserve.Client;

                    var product = api.GetHierarchicalMenu().Products.FirstOrDefault(p =>
                      item.Number == p.Number && p.IsActive);

                    if (product == null)
                    {
                        log.Warn("Не удалось определить продукт " + item.Number);
                        continue;
                    }
                    // The new item is attached to the first order guest whose name equals the
                    // reserve client's name.
                    var newOrderItem = editSession.AddOrderProductItem(item.Quantity, product, order, order.Guests.FirstOrDefault(x => x.Name == client.Name));

                    foreach (var mod in item.Modificators)
                    {
                        var modProduct = api.GetProductById(new Guid(mod.Id));

                        editSession.AddOrderModifierItem(mod.Quantity, modProduct, null, order, newOrderItem);
                    }
                    // This skips the deletion step, which applies only to items flagged Delete.
                    continue;
                }

                var orderItemDelete = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Product.Number == item.Number);

                // A Delete flag for a number that is not in the order is ignored.
                if (orderItemDelete != null)
                    editSession.DeleteOrderItem(order, orderItemDelete);
            }


            // Changes are submitted only when something was queued, so a request with no effective
            // changes makes no API call.
            if (editSession.HasChanges)
            {
                api.SubmitChanges(editSession, GetCredentials());
            }
        }
        /// <summary>
        /// Проверка данных гостя
        /// </summary>
        /// <exception cref="ApiException"></exception>
        private void CheckAndUpdateClient(IReserve reserve, Client client)
        {
            var api = PluginContext.Operations;
            var log = PluginContext.Log;

            log.Info(
                $"CheckAndUpdateClient start. ReserveId: {reserve?.Id}, " +
                $"ReserveClientId: {reserve?.Client?.Id}, " +
                $"ReserveOrderId: {reserve?.Order?.Id}, " +
                $"IncomingClientName: {client?.Name}, " +
                $"IncomingClientPhone: {client?.Phone}"
            );

            // This is the reserve client's main phone, and it is null when no phone is marked
            // main.
            var phoneByReserve = reserve.Client.Phones.FirstOrDefault(x => x.IsMain)?.Value;

            // Номер телефона из резерва не совпадает с номером который пришёл из входящего запроса
            if (!string.Equals(client.Phone, phoneByReserve, StringComparison.Ordinal))
            {

                // Проверяем, существует ли гость, загруженный в Iiko, с номером телефона, который пришел в запросе
                var clientByPhonePhonesByReserve = api.TryGetClientByPhone(client.Phone, GetCredentials());

                // A conflict needs a different name and a different id. For example, a match with
                // the same id but another name passes through and is treated as an ordinary phone
                // change.
                if (clientByPhonePhonesByReserve != null
                    && clientByPhonePhonesByReserve.Name != reserve.Client.Name
                    && clientByPhonePhonesByReserve.Id != reserve.Client.Id
                    )
                {
                    log.Warn($"Phone conflict detected. Phone: {reserve.Client.Phones.FirstOrDefault(x => x.IsMain)?.Value}, " +
                             $"ExistingClientId: {clientByPhonePhonesByReserve.Id}, " +
                             $"ExistingClientName: {clientByPhonePhonesByReserve.Name}, " +
                             $"IncomingClientName: {reserve.Client.Name}, " +
                             $"ReserveClientId: {reserve.Client.Id}"
                        );

                    throw new NeedCancelReserveException($"Невозможно сменить гостя, так как номер телефона {client.Phone} уже привязан к другому гостю");
                }

                log.Info($"Сменился гость номер телефона с {phoneByReserve} на {client.Phone}");

                // A changed phone is written first, and the reserve is then reloaded so it
                // reflects the updated client.
                UpdateClient(reserve.Id, client);

                reserve = api.GetReserveById(reserve.Id);

                if (reserve.Order != null)
                {

                    // The client on the order is replaced with the client found by the new phone.
                    api.RemoveOrderClient(reserve.Order, reserve.Client, GetCredentials());

                    IClient clientByPhone = api.TryGetClientByPhone(client.Phone, GetCredentials());
                    api.AddClientToOrder(reserve.Order, clientByPhone, GetCredentials());
                }

                // This throws even when the update succeeded, so in the phone-change case the
                // caller always gets NeedCancelReserveException and the code below never runs.
                throw new NeedCancelReserveException($"Обновили номер гостя, но необходимо пересоздать резерв");
            }

            // телефон совпадает, обновляем только данные гостя
            log.Info("Phone not changed. Updating newClientInfo data only.");

            if (reserve.Order != null)
            {
                // When the phone is unchanged, the client is detached from the order before its
                // data is edited and reattached afterwards.
                api.RemoveOrderClient(reserve.Order, reserve.Client, GetCredentials());

                log.Info($"Client removed from order. OrderId: {reserve.Order?.Id}, ClientId: {reserve.Client.Id}");
            }

            UpdateClient(reserve.Id, client);

            // The reserve is reloaded so that the reattach step uses the updated client object.
            reserve = api.GetReserveById(reserve.Id);
            log.Info($"Client data updated. ClientId: {reserve.Client.Id}");

            if (reserve.Order != null)
            {
                api.AddClientToOrder(reserve.Order, reserve.Client, GetCredentials());
                log.Info($"Client added back to order. OrderId: {reserve.Order?.Id}, ClientId: {reserve.Client.Id}");
            }

            log.Info($"CheckAndUpdateClient completed. ReserveId: {reserve?.Id}, ClientId: {reserve?.Client?.Id}");
        }
        /// <summary>
        /// Обновление данных гостя
        /// </summary>
        /// <exception cref="ApiException"></exception>
        private void UpdateClient(Guid reserveId, Client newClientInfo)
        {
            var api = PluginContext.Operations;
            var reserve = api.GetReserveById(reserveId);
            IEditSession editSession = api.CreateEditSession();
            // The client's phones are replaced by a single main phone taken from the request.
            editSession.ChangeClientPhones(new List<PhoneDto>()
            {
                new PhoneDto()
                {
                    PhoneValue = newClientInfo.Phone,
                    IsMain = true
                }
            }, reserve.Client);

            if (editSession.HasChanges)
            {
                api.SubmitChanges(editSession, GetCredentials());
                // After the phone submit, a fresh session and a reloaded reserve are used, so the
                // comparisons below run against the updated client.
                editSession = api.CreateEditSession();
                reserve = api.GetReserveById(reserveId);
            }

            // The comparison is ordinal, so a name that differs only in letter case still counts
            // as a change.
            if (!string.Equals(newClientInfo.Name, reserve.Client.Name, StringComparison.Ordinal))
            {
                PluginContext.Log.Info($"Сменилось имя гостя с {reserve.Client.Name} на {newClientInfo.Name} ");

                editSession.ChangeClientName(newClientInfo.Name, reserve.Client);
            }

            // Consent_pd drives both the promotional flag here and the loyalty flag below. A null
            // value leaves both flags as they are.
            if (newClientInfo.Consent_pd != null && newClientInfo.Consent_pd != reserve.Client.ReceivesPromotionalNotifications)
            {
                PluginContext.Log.Info($"Сменилось согласие на рассылки у гостя с ReceivesPromotionalNotifications {reserve.Client.ReceivesPromotionalNotifications} на {newClientInfo.Consent_pd.Value} ");
                editSession.ChangeClientReceivesPromotionalNotifications((bool)newClientInfo.Consent_pd, reserve.Client);
            }


            if (newClientInfo.Consent_pd != null && newClientInfo.Consent_pd != reserve.Client.ReceivesLoyaltySystemNotifications)
            {
                PluginContext.Log.Info($"Сменилось согласие на рассылки у гостя с ReceivesLoyaltySystemNotifications {reserve.Client.ReceivesLoyaltySystemNotifications} на {newClientInfo.Consent_pd.Value} ");
                editSession.ChangeClientReceivesLoyaltySystemNotifications((bool)newClientInfo.Consent_pd, reserve.Client);
            }


            // Birthday and gender change only when provided and different from the current values.
            if (newClientInfo.Birthday != null && newClientInfo.Birthday != reserve.Client.BirthDate)
            {
                PluginContext.Log.Info($"Сменился день рождения гостя с {reserve.Client.BirthDate} на {newClientInfo.Birthday}");
                editSession.ChangeClientBirthDate(newClientInfo.Birthday, reserve.Client);
            }


            if (newClientInfo.Gender != null && newClientInfo.Gender != reserve.Client.Gender)
            {
                PluginContext.Log.Info($"Сменился пол гостя с {reserve.Client.Gender} на {newClientInfo.Gender}");
                editSession.ChangeClientGender(newClientInfo.Gender.Value, reserve.Client);
            }

            // This second submit carries only the name, consent, birthday and gender edits queued
            // after the phone step.
            if (editSession.HasChanges)
            {
                api.SubmitChanges(editSession, GetCredentials());
            }
        }
        /// <summary>
        /// Проверка статуса резерва
        /// </summary>
        /// <exception cref="ApiException"></exception>
        private void CheckStatus(IReserve reserve)
        {
            // GetReservationStatus yields either a reserve status or a banquet status, and the
            // pattern checks pick whichever applies.
            var status = GetReservationStatus(reserve);
            if (status is ReservStatusCode reserveStatus)
            {
                // Reserves are locked once confirmed or cancelled, and a plain Exception is
                // thrown.
                if (reserveStatus == ReservStatusCode.Confirmed || reserveStatus == ReservStatusCode.Cancelled)
                    throw new Exception($"Невозможно отредактировать резерв в статусе {reserveStatus.GetDescription()}");
            }

            if (status is BanquetStatusCode banquetStatus)
            {
                // Banquets are additionally locked once cooking has started.
                if (banquetStatus == BanquetStatusCode.Confirmed ||
                    banquetStatus == BanquetStatusCode.Cancelled ||
                    banquetStatus == BanquetStatusCode.StartedCooking)
                    throw new Exception($"Невозможно отредактировать банкет в статусе {banquetStatus.GetDescription()}");
            }
        }
    }
}
