namespace ACSetupWizard;

/// <summary>Maps map-stage exceptions to the setup CLI's stable exit codes.</summary>
public static class MapStageFailurePolicy
{
    /// <summary>Returns minus one for user cancellation, two for configuration errors, otherwise one.</summary>
    public static int ExitCode(Exception exception, bool callerCancellationRequested)
    {
        // Cancellation counts only when the caller asked for it, so timeouts surfacing as
        // cancellation map to 1; nested and aggregate inner exceptions are searched.
        if (callerCancellationRequested && ContainsCancellation(exception))
            return -1;
        // Bad data, refusals and missing files map to 2 because retrying without changing input
        // will not help.
        if (exception is InvalidDataException or SetupRefusalException or
            FileNotFoundException or DirectoryNotFoundException)
            return 2;
        return 1;
    }

    private static bool ContainsCancellation(Exception exception) =>
        exception is OperationCanceledException ||
        exception is AggregateException aggregate &&
            aggregate.InnerExceptions.Any(ContainsCancellation) ||
        exception.InnerException is not null && ContainsCancellation(exception.InnerException);
}
