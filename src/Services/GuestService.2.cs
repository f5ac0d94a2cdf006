/*
 * Looks up each customer id through the operation service and returns one anonymous guest record
 * per successful lookup, in input order. Lookups that throw are logged and skipped, so the result
 * can be shorter than the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.MineNor.Interfaces;

namespace Resto.Front.Api.MineNor.Services
{
    public class GuestService : IGuestService
    {
        public GuestService(IOperationService operations, ILog log)
        {
            _operations = operations;
            _log = log;
        }
        public object[] GetGuests(IReadOnlyList<Guid> customerIds)
        {
            var guests = new List<object>();
            // Null or empty input yields an empty array, never null.
            if (customerIds == null || (!customerIds.Any()))
                return guests.ToArray();
            foreach (var id in customerIds)
            {
                try
                {

                    var guestInfo = _operations.GetClientById(id);

                    // A null lookup result still adds a record whose fields are all null, because
                    // every member access is null-conditional; a birth date of 5 March 1990
                    // becomes "1990-03-05".
                    guests.Add(new
                    {
                        name = guestInfo?.Name,
                        phones = guestInfo?.Phones,
                        birthday = guestInfo?.BirthDate?.ToString("yyyy-MM-dd"),
                        gender = guestInfo?.Gender,
                        comment = guestInfo?.Comment
                    });
                }
                catch (Exception e)
                {
                    // The id and exception are logged, and no placeholder record is added for it.
                    _log.Error($"Не удалось найти гостя {id} ошибка {e}");
                }
            }

            return guests.ToArray();
        }

        private readonly IOperationService _operations;
        private readonly ILog _log;
    }
}
