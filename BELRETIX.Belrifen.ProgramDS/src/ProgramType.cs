/*
 * Kinds of program values; Unknown comes first, so it is the default value.
 */
using System;

namespace BELRETIX.Belrifen.ProgramDS
{
    public enum ProgramType 
    {
        Unknown, Int, Char, Boolean, Array, Pointer
    };
}
