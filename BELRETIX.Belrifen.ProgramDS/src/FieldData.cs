/*
 * Plain serializable record of a field's name, offset and size.
 */
using System;

namespace BELRETIX.Belrifen.ProgramDS
{
    [Serializable]
    public class FieldData
    {
        public String fieldname;
        public int offset;
        public uint size;
    }
}
