/*
 * Declares an exception type that carries no message or data beyond the base Exception.
 */
using System;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class UnsatisfiableException : Exception{
        public UnsatisfiableException() : base()
        {

        }

    }
}
