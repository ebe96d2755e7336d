// Stand-in for the Phoenix compiler framework's symbols and types (namespaces Phx.Symbols, Phx.Types,
// Phx.Targets.Architectures): plain data classes with only what the compiler plug-in (BELRETIX.Belrifen.PhxPlugin) reads.
using System.Collections.Generic;
using Phx.IR;

namespace Phx.Symbols
{
    public enum SymbolKind { Local, NonLocalVariable, GlobalVariable, Function }

    public enum Visibility { Private, ModuleVisible, External }

    public class Symbol
    {
        public Name Name;
        public SymbolKind SymbolKind;
        public Types.Type Type;
        public Location Location;
        public bool IsToolGenerated;
        public uint LocalId;

        public string NameString { get { return (string)Name; } }
        public bool IsNonLocalVariableSymbol { get { return this is NonLocalVariableSymbol; } }
        public NonLocalVariableSymbol AsNonLocalVariableSymbol { get { return this as NonLocalVariableSymbol; } }
        public override string ToString() { return NameString; }
    }

    public class VariableSymbol : Symbol
    {
        public bool IsAuto, IsParameter;
    }

    /// <summary>A function's own symbol for a global that it uses.</summary>
    public class NonLocalVariableSymbol : VariableSymbol
    {
        public GlobalVariableSymbol GlobalSymbol;
    }

    public class GlobalVariableSymbol : Symbol
    {
        public Visibility Visibility;
        public bool IsDllImportPointer;
    }

    public class Table
    {
        public List<Symbol> AllSymbols = new List<Symbol>();
    }

    public class Location
    {
        public bool IsDataLocation { get { return this is DataLocation; } }
        public DataLocation AsDataLocation { get { return this as DataLocation; } }
    }

    public class DataLocation : Location
    {
        public DataInstruction DataInstruction;
    }
}

namespace Phx.Types
{
    public enum TypeKind { Int, Boolean, Pointer, Array, Aggregate }

    public enum SizeKind { Size, Unsized }

    public class Type
    {
        public TypeKind TypeKind;
        public uint ByteSize;
        public SizeKind SizeKind = SizeKind.Size;
        public Symbols.Symbol TypeSymbol;

        public bool IsInt { get { return TypeKind == TypeKind.Int; } }
        public bool IsBoolean { get { return TypeKind == TypeKind.Boolean; } }
        public bool IsArray { get { return TypeKind == TypeKind.Array; } }
        public bool IsPointerType { get { return TypeKind == TypeKind.Pointer; } }
        public bool IsAggregateType { get { return TypeKind == TypeKind.Aggregate; } }
        public PointerType AsPointerType { get { return this as PointerType; } }
        public AggregateType AsAggregateType { get { return this as AggregateType; } }
        public override string ToString() { return TypeKind + (ByteSize * 8).ToString(); }
    }

    public class PointerType : Type
    {
        public Type ReferentType;
    }

    public class AggregateType : Type
    {
        public Field FieldList;
    }

    public class Field
    {
        public Field Next;
        public bool IsPrimaryField;
        public Symbols.Symbol FieldSymbol;
        public Type Type;
        public int ByteOffset;
        public Type EnclosingType;
    }
}

namespace Phx.Targets.Architectures
{
    public class Register
    {
        public string NameString;
    }
}
