/*
 * Dedicated exception type with the three standard constructors, so that callers can catch this
 * case separately from other failures.
 */
using System;

namespace Resto.Front.Api.MineNor.Exceptions
{
    public class NeedCancelReserveException : Exception
    {
        public NeedCancelReserveException()
        {
        }

        public NeedCancelReserveException(string message) : base(message)
        {
        }

        public NeedCancelReserveException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
