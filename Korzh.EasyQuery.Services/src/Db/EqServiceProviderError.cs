/*
 * An exception that carries only a message string, with no inner exception or extra data.
 */
using System;

namespace Korzh.EasyQuery.Services.Db
{
    public class EqServiceProviderError : Exception
    {
        public EqServiceProviderError(string message) : base(message) { }
    }
}
