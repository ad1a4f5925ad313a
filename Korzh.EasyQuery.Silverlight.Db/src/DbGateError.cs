/*
 * Exception type for gate errors, carrying only a message.
 */
using System;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbGateError: Exception
    {
        public DbGateError(string message): base(message)
        {
        }
    }
}
