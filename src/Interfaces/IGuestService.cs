/*
 * Contract for fetching guest data for a list of customer ids, returned as untyped objects.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.MineNor.Interfaces
{
    interface IGuestService
    {
        object[] GetGuests(IReadOnlyList<Guid> customerIds);
    }
}
