/*
 * Exception that signals that something is not available; it offers the standard empty, message
 * and inner-exception constructors.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.MineNor.Exceptions;

public class NotAvailableException : Exception
{
	public NotAvailableException(string message)
		: base(message)
	{
	}

	public NotAvailableException()
	{
	}

	public NotAvailableException(string message, Exception? innerException)
		: base(message, innerException)
	{
	}
}
