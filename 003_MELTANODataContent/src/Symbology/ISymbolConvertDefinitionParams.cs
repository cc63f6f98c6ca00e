/*
 * Read-only view of a conversion request's symbols, optional source type, target types and
 * caller-supplied closure object.
 */
using System;

namespace MELTANO.Data.Content.Symbology
{
    public interface ISymbolConvertDefinitionParams
    {
        string[] Symbols { get; }
        SymbolConversion.SymbolType? FromSymbolType { get; }
        SymbolConversion.SymbolType[] ToSymbolType { get; }
        Object Closure { get; }
    }
}
