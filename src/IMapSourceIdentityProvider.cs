/*
 * Declares an asynchronous computation of a MapSourceObservation from a dat directory.
 */
namespace ACSetupWizard;

using System.Threading;
using System.Threading.Tasks;

public interface IMapSourceIdentityProvider
{
    Task<MapSourceObservation> ComputeAsync(
        string datDirectory,
        CancellationToken cancellationToken);
}
