/*
 * Writes a Program to a file with BinaryFormatter and reads it back. Reading attaches
 * ProgramTypesBinder, which admits types from the Program assembly and a narrow set of framework
 * types and throws SerializationException for any other type.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class DumpToFile
    {
        public static Program Deserialize(string f)
        {
            // Checked up front so that a missing file gives this message instead of a
            // FileNotFoundException from FileStream.
            if(!File.Exists(f)) throw new Exception("File does not exist.");
            Stream s = new FileStream(f, FileMode.Open, FileAccess.Read);
            BinaryFormatter fmtr = new BinaryFormatter();
            fmtr.Binder = new ProgramTypesBinder();
            Program p = (Program)fmtr.Deserialize(s);
            s.Close();
            return p;
        }

        public static void Serialize(Program p, string f)
        {
            // FileMode.Create replaces any existing file at this path.
            Stream s = new FileStream(f, FileMode.Create, FileAccess.ReadWrite);
            BinaryFormatter fmtr = new BinaryFormatter();
            fmtr.Serialize(s, p);
            s.Close();
        }

        /// <summary>
        /// Only lets the program's own types and plain framework collection and value types be deserialized.
        /// </summary>
        private sealed class ProgramTypesBinder : SerializationBinder
        {
            private static readonly string[] FrameworkAssemblies = { "mscorlib", "System", "System.Core" };

            /// <summary>
            /// Returning null lets the formatter resolve the type by itself, while throwing rejects
            /// the type.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                string asm = new AssemblyName(assemblyName).Name;
                if (asm == typeof(Program).Assembly.GetName().Name)
                    return null;
                // Strips generic arguments, so "System.Collections.Generic.List`1[[...]]" is
                // judged as "System.Collections.Generic.List`1".
                string outer = typeName.Split('[')[0];
                if (Array.IndexOf(FrameworkAssemblies, asm) >= 0)
                {
                    if (outer.StartsWith("System.Collections."))
                        return null;
                    // Admits only types that sit directly in the System namespace. "System." is
                    // seven characters long, so "System.Int32" has no dot from index 7 on and
                    // passes, while "System.IO.FileInfo" has one at index 9 and falls through to
                    // the throw.
                    if (outer.StartsWith("System.") && outer.IndexOf('.', 7) < 0 && outer != "System.DelegateSerializationHolder")
                        return null;
                }
                throw new SerializationException("Type not allowed: " + typeName);
            }
        }
    }
}
