/*
 * Implements IBaseUpdateActivation as a no-op through one shared instance. It reports equal
 * current and required map formats, no pending update, and every transaction as committed.
 * Validation and activation only check for cancellation.
 */
namespace ACSetupWizard;

public sealed class InstalledRuntimeActivation : IBaseUpdateActivation
{
    public static InstalledRuntimeActivation Instance { get; } = new();

    public int CurrentMapFormat => 2;
    public int RequiredMapFormat => 2;
    public bool HasPendingUpdate => false;

    /// <summary>
    /// The private constructor keeps Instance as the only object of this type.
    /// </summary>
    private InstalledRuntimeActivation()
    {
    }

    public Task ValidateReadyAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task ActivateAsync(
        string transactionId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true for any transaction id, including unknown ones; only a cancelled token makes it
    /// throw.
    /// </summary>
    public Task<bool> IsCommittedAsync(
        string transactionId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Unlike the other methods, this ignores the token and returns a completed task even if it is
    /// cancelled.
    /// </summary>
    public Task RollbackAsync(
        string transactionId,
        CancellationToken cancellationToken) => Task.CompletedTask;
}
