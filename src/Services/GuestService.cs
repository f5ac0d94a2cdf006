/*
 * Looks up customers by id through the operation service and turns each one into an anonymous
 * record of name, phones, birthday, gender and comment, kept in the order of the ids given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.MineNor.CustomExtensions;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Services
{
    public class GuestService : IGuestService
    {
        private readonly IOperationService _operations;
        private readonly ILog _log;

        public GuestService(IOperationService operations, ILog log)
        {
            _operations = operations;
            _log = log;
        }

        public object[] GetGuests(IReadOnlyList<Guid> customerIds)
        {
            var guests = new List<object>();
            // Null or empty input yields an empty array, not null.
            if (customerIds == null || !customerIds.Any())
                return guests.ToArray();

            foreach (var customerId in customerIds)
            {
                try
                {
                    var client = _operations.GetClientById(customerId);
                    // A null client still adds an entry with every field null; birthday is
                    // formatted year-month-day.
                    guests.Add(new
                    {
                        name = client?.Name,
                        phone = client?.Phones,
                        birthday = client?.BirthDate?.ToString("yyyy-MM-dd"),
                        gender = client?.Gender,
                        comment = client?.Comment,
                    });
                }
                catch (Exception e)
                {
                    // A failed lookup is logged and skipped, so the result can be shorter than the
                    // id list.
                    _log.Error($"Не удалось найти гостя {customerId} ошибка {e}");
                }
            }
            return guests.ToArray();
        }
    }
}
