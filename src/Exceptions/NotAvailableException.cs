/*
 * Dedicated exception type with the three standard constructors, so that callers can catch this
 * case separately from other failures.
 */
using System;

namespace Resto.Front.Api.MineNor.Exceptions
{
    public class NotAvailableException : Exception
    {
        public NotAvailableException(string message)
            : base(message)
        {
        }

        public NotAvailableException()
        {
        }

        public NotAvailableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
