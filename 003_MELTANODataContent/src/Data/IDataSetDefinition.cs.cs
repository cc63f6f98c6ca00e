/*
 * Declares the four ways to fetch a data-set response: blocking or task-based, each either with an
 * explicit session or without one, in which case the shown implementation uses the default
 * session.
 */
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Core;

namespace MELTANO.Data.Content.Data
{
    /// Definition of method to retrieve data.
    public interface IDataSetDefinition
    {
        IDataSetResponse GetData(CancellationToken cancellationToken = default);

        IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default);

        Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default);

        Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);
    }
}
