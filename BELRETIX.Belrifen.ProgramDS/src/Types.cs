/*
 * Scalar value kinds and their array forms; Any comes first, so it is the default value.
 */
using System;

namespace BELRETIX.Belrifen.ProgramDS
{
    public enum Types {
        Any, Int, String, Bool, IntArray, StringArray, BoolArray
    };
}
