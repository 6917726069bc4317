/*
 * Declares UserError, an exception type that only carries a message.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

sealed class UserError : Exception
{
    public UserError(string m) : base(m) { }
}
