/*
 * Declares UserError, an exception type that only carries a message.
 */
using System;

sealed class UserError : Exception
{
    public UserError(string m) : base(m) { }
}
