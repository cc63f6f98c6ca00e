/*
 * Declares a fluent builder for a symbol conversion request: each configuring member returns the
 * definition itself so calls can be chained, and the GetData and GetDataAsync overloads then issue
 * the request, either synchronously or as a Task, optionally with a session, a callback or both.
 * The values set through the chain can be read back through Properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.Symbology
{
    public interface ISymbolConversionDefinition
    {
        ISymbolConversionDefinition Symbols(params string[] symbols);
        ISymbolConversionDefinition Symbols(IEnumerable<string> symbols);
        /// <summary>
        /// FromSymbolType takes a single source type, while ToSymbolType accepts several targets,
        /// matching the nullable single value and the array exposed by the parameters interface.
        /// </summary>
        ISymbolConversionDefinition FromSymbolType(SymbolConversion.SymbolType type);
        ISymbolConversionDefinition ToSymbolType(params SymbolConversion.SymbolType[] types);
        ISymbolConversionDefinition ToSymbolType(IEnumerable<SymbolConversion.SymbolType> types);
        ISymbolConversionDefinition Closure(object closure);
        ISymbolConversionResponse GetData(CancellationToken cancellationToken = default);
        ISymbolConversionResponse GetData(ISession session,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The callback receives the response together with this definition's parameters and a
        /// session.
        /// </summary>
        ISymbolConversionResponse GetData(
            Action<ISymbolConversionResponse, ISymbolConvertDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default);

        ISymbolConversionResponse GetData(ISession session,
            Action<ISymbolConversionResponse, ISymbolConvertDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default
        );

        Task<ISymbolConversionResponse> GetDataAsync(CancellationToken cancellationToken = default);

        Task<ISymbolConversionResponse> GetDataAsync(
            ISession session, CancellationToken cancellationToken = default);

        Task<ISymbolConversionResponse> GetDataAsync(
            Action<ISymbolConversionResponse, ISymbolConvertDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default);

        Task<ISymbolConversionResponse> GetDataAsync(ISession session,
            Action<ISymbolConversionResponse, ISymbolConvertDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default);

        ISymbolConvertDefinitionParams Properties { get; }
    }
}
