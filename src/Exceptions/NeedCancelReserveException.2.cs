/*
 * Exception that callers throw and catch to signal that a reservation must be cancelled; it adds
 * nothing beyond the standard constructors.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.MineNor.Exceptions;

public class NeedCancelReserveException : Exception
{
	public NeedCancelReserveException()
	{
	}

	public NeedCancelReserveException(string message)
		: base(message)
	{
	}

	public NeedCancelReserveException(string message, Exception? innerException)
		: base(message, innerException)
	{
	}
}
