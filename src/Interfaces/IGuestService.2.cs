/*
 * Contract for turning a list of customer ids into guest objects. The result array is untyped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.MineNor.Interfaces;
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor.Interfaces;

internal interface IGuestService
{
	object[] GetGuests(IReadOnlyList<Guid> customerIds);
}
