/*
 * Internal exception type with a message-only constructor, so callers can catch this specific
 * case.
 */
using System;

namespace Resto.Front.Api.MineNor.Exceptions
{
    class PaymentNotFoundException : Exception
    {
        public PaymentNotFoundException(string message) : base(message)
        {
        }
    }
}
