/*
 * Declares a transaction-style activation contract with three format and pending-update properties
 * and four async steps: readiness check, activation, commit query and rollback, each step
 * cancellable.
 */
namespace ACSetupWizard;

using System.Threading;
using System.Threading.Tasks;

public interface IBaseUpdateActivation
{
    int  CurrentMapFormat { get; }

    int  RequiredMapFormat { get; }

    bool HasPendingUpdate { get; }


    Task ValidateReadyAsync(CancellationToken cancellationToken);


    Task ActivateAsync(string transactionId, CancellationToken cancellationToken);


    Task<bool> IsCommittedAsync(
        string transactionId,
        CancellationToken cancellationToken);


    Task RollbackAsync(string transactionId, CancellationToken cancellationToken);
}
