/*
 * Internal exception, built only with a message, for payments that cannot be found.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.MineNor.Exceptions;

internal class PaymentNotFoundException : Exception
{
	public PaymentNotFoundException(string message)
		: base(message)
	{
	}
}
