/*
 * A parameterless exception that carries no message, so its type alone tells callers what failed.
 */
using System;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class UnsatisfiableException : Exception
    {
        public UnsatisfiableException()
            : base()
        { }

    }
}
