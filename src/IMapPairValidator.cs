/*
 * Declares an asynchronous, cancellable check over a pack path and identity path.
 */
namespace ACSetupWizard;

using System.Threading;
using System.Threading.Tasks;

public interface IMapPairValidator
{
    Task ValidateAsync(
        string packPath,
        string identityPath,
        CancellationToken cancellationToken);
}
