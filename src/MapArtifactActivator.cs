/*
 * Moves a downloaded world map pack and identity file into map/active together with the base
 * update activation. Each phase is recorded in a small JSON journal, so an interrupted run can be
 * finished or undone. ActivateAsync checks the staged pair and copies it into a per-transaction
 * next directory, then swaps it with the current active directory, which is kept as previous. It
 * then asks IBaseUpdateActivation to activate and confirm a commit under the same transaction id.
 * The journal moves from prepared to map-active to committed, and RecoverAsync reads that state to
 * choose between finishing and rolling back both sides. All work runs while an exclusive lock file
 * in the activation directory is held, and after commit the old pair may be promoted to
 * last-known-good.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ACSetupWizard;

/// <summary>
/// Promotes one manifest-bound pack/identity pair together with its base
/// update, so an offline launch can never see a new world identity
/// against an old executable/native payload or an old base identity against a
/// new map pack.
/// </summary>
public sealed class MapArtifactActivator
{
    /// <summary>
    /// Subdirectory of map that holds the journal, the lock file and one directory per transaction
    /// id.
    /// </summary>
    internal const string ActivationDirectoryName = "activation";
    /// <summary>
    /// Lives under map and receives the previous active pair after a commit, when that pair still
    /// supports the runtime's required map format.
    /// </summary>
    internal const string LastKnownGoodDirectoryName = "last-known-good";
    internal const string JournalFileName = "transaction.json";
    /// <summary>
    /// Written into every journal and required unchanged by ValidateJournal, so a journal with
    /// another schema value is rejected instead of recovered.
    /// </summary>
    internal const string JournalSchema = "soltedex.map-activation-transaction.v1";

    /// <summary>
    /// Journal states, in the order ActivateAsync writes them: prepared before any files move,
    /// map-active once the new pair sits in active, and committed once the base update reports a
    /// durable commit.
    /// </summary>
    private const string PreparedState = "prepared";
    private const string MapActiveState = "map-active";
    private const string CommittedState = "committed";
    /// <summary>
    /// Applies to both WriteJournal and LoadJournal, so any journal this class writes also fits
    /// within the bound it reads back.
    /// </summary>
    private const int MaximumJournalBytes = 4096;
    /// <summary>
    /// Used both as the FileStream buffer size and as the CopyToAsync chunk size for copies and
    /// hashing.
    /// </summary>
    private const int CopyBufferBytes = 1024 * 1024;

    private readonly IMapPairValidator _validator;
    private readonly IBaseUpdateActivation _baseActivation;
    /// <summary>
    /// Returns the free bytes on the volume holding a given path; the public constructor supplies
    /// the DriveInfo-based AvailableFreeSpace.
    /// </summary>
    private readonly Func<string, long> _availableFreeSpace;
    /// <summary>
    /// Optional hook called at named points between filesystem moves; the public constructor passes
    /// null, so those calls do nothing there.
    /// </summary>
    private readonly Action<MapActivationCheckpoint>? _checkpoint;

    /// <summary>
    /// Uses the real volume free-space query and no checkpoint hook.
    /// </summary>
    public MapArtifactActivator(
        IMapPairValidator validator,
        IBaseUpdateActivation baseActivation)
        : this(validator, baseActivation, AvailableFreeSpace, null)
    {
    }

    /// <summary>
    /// Lets callers substitute the free-space query and observe checkpoints, for example to stop a
    /// run between two directory moves and then exercise recovery.
    /// </summary>
    internal MapArtifactActivator(
        IMapPairValidator validator,
        IBaseUpdateActivation baseActivation,
        Func<string, long> availableFreeSpace,
        Action<MapActivationCheckpoint>? checkpoint)
    {
        _validator = validator;
        _baseActivation = baseActivation;
        _availableFreeSpace = availableFreeSpace;
        _checkpoint = checkpoint;
    }

    /// <summary>
    /// Repairs the map journal without loading or replacing a ready target
    /// runtime.
    /// </summary>
    public async Task<bool> RecoverInterruptedAsync(
        string installRoot,
        CancellationToken cancellationToken)
    {
        // These paths mirror the ones in ActivateAsync, so both methods find the same journal,
        // lock and active directory.
        var root = Path.GetFullPath(installRoot);
        var mapRoot = Path.Combine(root, "map");
        var activationRoot = Path.Combine(mapRoot, ActivationDirectoryName);
        var activeRoot = Path.Combine(mapRoot, "active");
        var journalPath = Path.Combine(activationRoot, JournalFileName);
        // With no activation directory there is nothing to repair, and returning here avoids
        // creating one.
        if (!Directory.Exists(activationRoot))
            return false;

        // These checks run before the lock file is created or the journal is read, so the paths
        // are inspected before anything is opened under them.
        MapArtifactDownloader.EnsureNoReparsePoints(root, activationRoot);
        MapArtifactDownloader.EnsureNoReparsePoints(root, activeRoot);
        MapArtifactDownloader.RejectReparsePoint(journalPath, "map activation journal");
        // An activation directory with no journal means no transaction is in flight, so the lock
        // is not taken.
        if (!File.Exists(journalPath))
            return false;

        // Held until the method returns; another open of the lock file fails while this handle is
        // held, because it was opened with FileShare.None.
        await using var activationLock = AcquireLock(activationRoot);
        return await RecoverAsync(
            root, mapRoot, activationRoot, activeRoot, journalPath, cancellationToken);
    }

    /// <summary>
    /// Returns Changed false when no base update is pending and the active pair already matches the
    /// manifest. Otherwise it runs a full transaction and returns Changed true, or throws after
    /// undoing both sides. Recovered reports whether an earlier interrupted transaction was settled
    /// first, and RecoveryCleanupPending reports post-commit cleanup left for a later recovery.
    /// </summary>
    public async Task<MapActivationResult> ActivateAsync(
        MapArtifactReady ready,
        string installRoot,
        CancellationToken cancellationToken)
    {
        // These three checks run before any path is created, so a bad manifest, a stage outside
        // map/staging/<pack hash>/ready, or a format range that excludes the target runtime
        // changes nothing on disk.
        MapArtifactDownloader.ValidateManifest(ready.Manifest);
        RequireExpectedStage(ready, installRoot);
        RequireCompatibleTarget(ready.Manifest);

        var root = Path.GetFullPath(installRoot);
        var mapRoot = Path.Combine(root, "map");
        var activationRoot = Path.Combine(mapRoot, ActivationDirectoryName);
        var activeRoot = Path.Combine(mapRoot, "active");
        var journalPath = Path.Combine(activationRoot, JournalFileName);

        MapArtifactDownloader.EnsureNoReparsePoints(root, activationRoot);
        // The path is checked both before and after CreateDirectory, so it is inspected as it was
        // and as it now is before the lock file is opened inside it.
        Directory.CreateDirectory(activationRoot);
        MapArtifactDownloader.EnsureNoReparsePoints(root, activationRoot);
        MapArtifactDownloader.EnsureNoReparsePoints(root, activeRoot);
        MapArtifactDownloader.RejectReparsePoint(journalPath, "map activation journal");

        // The lock stays held through recovery, validation, the whole transaction and post-commit
        // cleanup, because it is disposed only when the method exits.
        await using var activationLock = AcquireLock(activationRoot);
        // An interrupted earlier transaction is finished or rolled back first, so the single
        // journal path is free for this transaction.
        var recovered = await RecoverAsync(
            root, mapRoot, activationRoot, activeRoot, journalPath, cancellationToken);

        // The staged files are checked against the manifest lengths, hashes and identity binding
        // before anything is copied.
        await ValidatePairAsync(
            ready.Manifest,
            ready.Stage.PackPath,
            ready.Stage.IdentityPath,
            cancellationToken).ConfigureAwait(false);
        var activePack = Path.Combine(activeRoot, "soltedex.acmap");
        var activeIdentity = Path.Combine(activeRoot, "soltedex.identity.json");
        // With no pending base update, the only reason to go on is an active pair that does not
        // match the manifest. With a pending update, a full transaction always runs.
        if (!_baseActivation.HasPendingUpdate)
        {
            try
            {
                await ValidatePairAsync(
                    ready.Manifest,
                    activePack,
                    activeIdentity,
                    cancellationToken).ConfigureAwait(false);
                // A recovery pass can complete the previous transaction. When
                // no new base was staged, that durable result is the desired
                // state; do not publish a duplicate promotion.
                return new MapActivationResult(
                    Changed: false,
                    recovered,
                    RecoveryCleanupPending: false,
                    activePack,
                    activeIdentity);
            }
            catch (InvalidDataException)
            {
                // A staged base with an unchanged map artifact can repair a
                // damaged active pair. Continue through validation and ABI
                // record checks before any commit point.
            }
        }

        // Base readiness is checked before the journal exists, so a failure here leaves nothing
        // for recovery to handle.
        await _baseActivation
            .ValidateReadyAsync(cancellationToken)
            .ConfigureAwait(false);

        // This is null when there is no active directory or its pair does not support the current
        // map format. In that case the journal records HadActive false and the old active
        // directory is deleted rather than kept.
        var previous = await CaptureRollbackPairAsync(
            activeRoot, _baseActivation.CurrentMapFormat, cancellationToken);
        // Only the new pack and identity need room, because the old pair is moved rather than
        // copied. The checked context makes an overflowing sum throw OverflowException. Example: a
        // 1,000,000-byte pack and a 2,000-byte identity need 1,002,000 free bytes.
        var required = checked(ready.Manifest.Pack.Bytes + ready.Manifest.Identity.Bytes);
        if (_availableFreeSpace(activationRoot) < required)
            throw new IOException(
                $"insufficient disk space to activate the world map; need {required} bytes");

        // The 32-character lowercase hex id names the transaction directory, is passed to the base
        // activation, and is the form ValidateJournal expects on reload.
        var transactionId = Guid.NewGuid().ToString("N");
        var transactionRoot = Path.Combine(activationRoot, transactionId);
        var nextRoot = Path.Combine(transactionRoot, "next");
        var previousRoot = Path.Combine(transactionRoot, "previous");
        // The previous fields record the pair that rollback may restore. When no pair is kept,
        // they stay at the unset values that ValidateJournal requires when HadActive is false.
        var journal = new MapActivationJournal
        {
            Schema = JournalSchema,
            TransactionId = transactionId,
            State = PreparedState,
            HadActive = previous is not null,
            PackBytes = ready.Manifest.Pack.Bytes,
            PackSha256 = ready.Manifest.Pack.Sha256,
            IdentityBytes = ready.Manifest.Identity.Bytes,
            IdentitySha256 = ready.Manifest.Identity.Sha256,
            SourceIdentitySha256 = ready.Manifest.SourceIdentitySha256,
            MinimumMapFormat = ready.Manifest.MinimumMapFormat,
            MaximumMapFormat = ready.Manifest.MaximumMapFormat,
            PreviousMapFormat = previous?.MapFormat ?? _baseActivation.CurrentMapFormat,
            PreviousPackBytes = previous?.PackBytes ?? 0,
            PreviousPackSha256 = previous?.PackSha256 ?? "",
            PreviousIdentityBytes = previous?.IdentityBytes ?? 0,
            PreviousIdentitySha256 = previous?.IdentitySha256 ?? ""
        };

        // journalPublished tells the failure path whether RollbackMapAsync must sort out moved
        // directories. committed keeps the catch filter from undoing a transaction after the
        // committed journal is written.
        var journalPublished = false;
        var committed = false;
        try
        {
            // The prepared journal is on disk before any directory is created, so a crash from
            // here on leaves a record that recovery rolls back.
            WriteJournal(journalPath, journal);
            journalPublished = true;
            // The new pair is built inside the transaction directory, so a partial copy never
            // appears as active.
            Directory.CreateDirectory(nextRoot);
            MapArtifactDownloader.EnsureNoReparsePoints(root, nextRoot);

            var nextPack = Path.Combine(nextRoot, "soltedex.acmap");
            var nextIdentity = Path.Combine(nextRoot, "soltedex.identity.json");
            await CopyDurablyAsync(
                ready.Stage.PackPath, nextPack, cancellationToken).ConfigureAwait(false);
            await CopyDurablyAsync(
                ready.Stage.IdentityPath, nextIdentity, cancellationToken)
                .ConfigureAwait(false);
            // The copies are checked again, so any difference from the staged bytes is caught
            // before the swap.
            await ValidatePairAsync(
                ready.Manifest, nextPack, nextIdentity, cancellationToken)
                .ConfigureAwait(false);

            // The old active directory is kept as previous only when CaptureRollbackPairAsync
            // accepted it. Otherwise it is deleted, and a failure after this point leaves no map
            // to restore.
            if (journal.HadActive)
            {
                MapArtifactDownloader.EnsureNoReparsePoints(root, activeRoot);
                Directory.Move(activeRoot, previousRoot);
            }
            else
            {
                DeleteDirectoryIfPresent(activeRoot);
            }
            _checkpoint?.Invoke(MapActivationCheckpoint.AfterPreviousMoved);
            // Between these two moves no active directory exists. Rollback covers that case by
            // moving previous back when its hashes match the journal.
            Directory.Move(nextRoot, activeRoot);
            _checkpoint?.Invoke(MapActivationCheckpoint.AfterNextMoved);

            // The pair is validated again at its final location before the journal claims the map
            // is active.
            await ValidatePairAsync(
                ready.Manifest, activePack, activeIdentity, cancellationToken)
                .ConfigureAwait(false);

            // From map-active on, recovery asks the base activation whether this transaction
            // committed instead of rolling back straight away.
            journal.State = MapActiveState;
            WriteJournal(journalPath, journal);
            _checkpoint?.Invoke(MapActivationCheckpoint.BeforeBaseActivation);

            // The base update is activated under the same transaction id, and IsCommittedAsync
            // must then confirm a durable commit. A false answer is treated as a failure and
            // undone.
            await _baseActivation
                .ActivateAsync(transactionId, cancellationToken)
                .ConfigureAwait(false);
            if (!await _baseActivation
                    .IsCommittedAsync(transactionId, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new IOException(
                    "base update did not report a durable activation commit");
            }

            // committed is set only after the committed journal is written, so any earlier
            // exception, including one raised while writing this journal, takes the rollback path.
            journal.State = CommittedState;
            WriteJournal(journalPath, journal);
            committed = true;
        }
        catch (Exception ex) when (!committed)
        {
            // Base rollback runs first with CancellationToken.None, so a cancelled activation is
            // still undone. If it fails, the map directories and journal are left as they are for
            // the next recovery.
            try
            {
                await _baseActivation
                    .RollbackAsync(transactionId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception rollbackException)
            {
                throw new AggregateException(
                    "map/base activation failed and base rollback was incomplete; " +
                    "the recovery journal and both map generations were retained",
                    ex,
                    rollbackException);
            }

            try
            {
                // With a journal on disk, the directories may be anywhere between prepared and
                // map-active, so RollbackMapAsync decides what to keep. Without one, only the
                // transaction directory needs removing.
                if (journalPublished)
                {
                    await RollbackMapAsync(
                        root,
                        activeRoot,
                        transactionRoot,
                        previousRoot,
                        journal,
                        CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    DeleteDirectoryIfPresent(transactionRoot);
                }
                // The journal is deleted only after both rollbacks succeed, so a partial rollback
                // remains recoverable.
                DeleteFileIfPresent(journalPath);
            }
            catch (Exception rollbackException)
            {
                throw new AggregateException(
                    "map/base activation failed and map rollback was incomplete; " +
                    "the recovery journal was retained",
                    ex,
                    rollbackException);
            }
            // After a complete rollback, the original exception is rethrown with its stack trace.
            throw;
        }

        // After commit, cleanup failures and a cancelled cleanup are reported as pending and not
        // thrown. The activation is already durable, and the committed journal lets a later
        // recovery finish the cleanup.
        var cleanupPending = false;
        try
        {
            await FinalizeCommittedAsync(
                mapRoot,
                activationRoot,
                transactionRoot,
                previousRoot,
                journalPath,
                cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
            cleanupPending = true;
        }
        catch (UnauthorizedAccessException)
        {
            cleanupPending = true;
        }
        catch (OperationCanceledException)
        {
            cleanupPending = true;
        }

        // Changed is true even when cleanup is pending, because active already holds the committed
        // pair.
        return new MapActivationResult(
            Changed: true,
            recovered,
            cleanupPending,
            activePack,
            activeIdentity);
    }

    /// <summary>
    /// Settles the transaction the journal records and returns true, or returns false when no
    /// journal exists. A prepared journal, or a map-active one the base does not report as
    /// committed, is rolled back on both sides. A committed one is validated again and then
    /// finalized, or rolled back if the active pair fails. An invalid journal throws
    /// InvalidDataException rather than being acted on.
    /// </summary>
    private async Task<bool> RecoverAsync(
        string installRoot,
        string mapRoot,
        string activationRoot,
        string activeRoot,
        string journalPath,
        CancellationToken cancellationToken)
    {
        var journal = LoadJournal(journalPath);
        if (journal is null)
            return false;
        ValidateJournal(journal);

        // The id was restricted to 32 lowercase hex characters by ValidateJournal, so this always
        // names a direct child of activationRoot.
        var transactionRoot = Path.Combine(activationRoot, journal.TransactionId);
        var previousRoot = Path.Combine(transactionRoot, "previous");
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, transactionRoot);

        // A map-active journal may have been written before or after the base commit, so the base
        // activation is asked. A prepared journal never reached base activation and is always
        // rolled back.
        var baseCommitted = journal.State == CommittedState;
        if (!baseCommitted && journal.State == MapActiveState)
        {
            baseCommitted = await _baseActivation
                .IsCommittedAsync(journal.TransactionId, cancellationToken)
                .ConfigureAwait(false);
        }

        if (baseCommitted)
        {
            var activePack = Path.Combine(activeRoot, "soltedex.acmap");
            var activeIdentity = Path.Combine(activeRoot, "soltedex.identity.json");
            // The journal holds enough to rebuild the manifest, so the active pair can be checked
            // without the original download record.
            var manifest = ManifestFromJournal(journal);
            try
            {
                // RequireCompatibleTarget also throws InvalidDataException, so a required format
                // outside the journal's range leads to the same rollback as a bad pair.
                RequireCompatibleTarget(manifest);
                await ValidatePairAsync(
                    manifest,
                    activePack,
                    activeIdentity,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                // Even a committed base is rolled back when the active map fails, keeping the base
                // and the map on the same generation.
                await _baseActivation
                    .RollbackAsync(journal.TransactionId, CancellationToken.None)
                    .ConfigureAwait(false);
                await RollbackMapAsync(
                    installRoot,
                    activeRoot,
                    transactionRoot,
                    previousRoot,
                    journal,
                    CancellationToken.None).ConfigureAwait(false);
                DeleteFileIfPresent(journalPath);
                return true;
            }

            // The journal is rewritten as committed, so a failure during finalization resumes in
            // this branch next time without asking the base again.
            journal.State = CommittedState;
            WriteJournal(journalPath, journal);
            await FinalizeCommittedAsync(
                mapRoot,
                activationRoot,
                transactionRoot,
                previousRoot,
                journalPath,
                cancellationToken).ConfigureAwait(false);
            return true;
        }

        // The caller's token is not passed into the undo steps, so a cancellation does not stop
        // rollback between the base and the map.
        await _baseActivation
            .RollbackAsync(journal.TransactionId, CancellationToken.None)
            .ConfigureAwait(false);
        await RollbackMapAsync(
            installRoot,
            activeRoot,
            transactionRoot,
            previousRoot,
            journal,
            CancellationToken.None).ConfigureAwait(false);
        DeleteFileIfPresent(journalPath);
        return true;
    }

    /// <summary>
    /// Runs after a durable commit. It drops a last-known-good pair that no longer supports the
    /// required map format, promotes the previous pair when it does support it, then removes the
    /// transaction directory and journal. Each step checks whether it already happened, so a
    /// repeated call after an interruption continues from where the last one stopped.
    /// </summary>
    private async Task FinalizeCommittedAsync(
        string mapRoot,
        string activationRoot,
        string transactionRoot,
        string previousRoot,
        string journalPath,
        CancellationToken cancellationToken)
    {
        // The install root is derived from mapRoot because the reparse checks need it and this
        // method is given only mapRoot.
        var installRoot = Path.GetDirectoryName(mapRoot);
        if (installRoot is null)
            throw new IOException("map root has no install parent");

        var lastKnownGood = Path.Combine(mapRoot, LastKnownGoodDirectoryName);
        // older sits inside the transaction directory, so anything left there is removed with the
        // transaction directory.
        var older = Path.Combine(transactionRoot, "older-last-known-good");
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, lastKnownGood);
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, previousRoot);
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, older);

        // The previous base can become incompatible only after an authoritative
        // update-index elevates its minimum map format. In that case it can remain
        // marked committed for recovery, but it must not remain a supported
        // last-known-good rollback target.
        var needsPromotion =
            Directory.Exists(lastKnownGood)
            && !await IsCompatibleRetainedPairAsync(
                lastKnownGood,
                _baseActivation.RequiredMapFormat,
                cancellationToken)
                .ConfigureAwait(false);
        if (needsPromotion)
            DeleteDirectoryIfPresent(lastKnownGood);

        if (Directory.Exists(previousRoot))
        {
            var retainable = await IsCompatibleRetainedPairAsync(
                previousRoot,
                _baseActivation.RequiredMapFormat,
                cancellationToken).ConfigureAwait(false);
            // A previous pair that fails validation or the format check is deleted rather than
            // kept as a rollback target.
            if (!retainable)
            {
                DeleteDirectoryIfPresent(previousRoot);
            }
            else
            {
                // The old last-known-good is parked in older first. If the run stops here, a rerun
                // sees older present and last-known-good absent, skips this move and promotes
                // previous.
                if (Directory.Exists(lastKnownGood)
                    && !Directory.Exists(older))
                    Directory.Move(lastKnownGood, older);
                // If last-known-good still exists here, an earlier run already filled older. The
                // previous pair is then left for the transaction cleanup below to delete.
                if (!Directory.Exists(lastKnownGood))
                {
                    Directory.Move(previousRoot, lastKnownGood);
                    _checkpoint?.Invoke(MapActivationCheckpoint.AfterPreviousPromoted);
                }
            }
        }

        // The journal is deleted last, so until it is gone a rerun still knows which transaction
        // directory to clean.
        DeleteDirectoryIfPresent(older);
        DeleteDirectoryIfPresent(transactionRoot);
        DeleteFileIfPresent(journalPath);
        // The shared lock file is part of the protocol and remains. Only remove
        // the activation directory if the remaining lock was deleted externally.
        RemoveDirectoryIfEmpty(activationRoot);
    }

    /// <summary>
    /// Returns true only when both files exist, pass the injected validator, and the identity's
    /// runtime range covers requiredMapFormat. An InvalidDataException counts as false, while other
    /// exception types propagate.
    /// </summary>
    private async Task<bool> IsCompatibleRetainedPairAsync(
        string pairRoot,
        int requiredMapFormat,
        CancellationToken cancellationToken)
    {
        var packPath = Path.Combine(pairRoot, "soltedex.acmap");
        var identityPath = Path.Combine(pairRoot, "soltedex.identity.json");
        try
        {
            MapArtifactDownloader.RejectReparsePoint(packPath, "retained map pack");
            MapArtifactDownloader.RejectReparsePoint(identityPath, "retained map identity");
            if (!File.Exists(packPath) || !File.Exists(identityPath))
                return false;
            await _validator
                .ValidateAsync(packPath, identityPath, cancellationToken)
                .ConfigureAwait(false);
            return await IdentitySupportsFormatAsync(
                    identityPath, requiredMapFormat, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads runtime.minimum_map_format and runtime.maximum_map_format from the identity JSON and
    /// checks, inclusive at both ends, that they cover requiredMapFormat. Example: a range of 2 to
    /// 3 accepts 2 and 3 and rejects 4.
    /// </summary>
    private static async Task<bool> IdentitySupportsFormatAsync(
        string identityPath,
        int requiredMapFormat,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(identityPath);
        // Empty files and files above the size ceiling are rejected before being read into memory.
        if (info.Length <= 0 || info.Length > 4194304)
            return false;

        try
        {
            var bytes = await File.ReadAllBytesAsync(identityPath, cancellationToken);
            using var document = JsonDocument.Parse(bytes);
            // GetProperty throws KeyNotFoundException for a missing name and
            // InvalidOperationException for a non-object. GetInt32 throws
            // InvalidOperationException for a non-number and FormatException for a value outside
            // Int32. Each of these, like a JsonException from parsing, yields false.
            var runtime = document.RootElement.GetProperty("runtime");
            var minimum = runtime.GetProperty("minimum_map_format").GetInt32();
            var maximum = runtime.GetProperty("maximum_map_format").GetInt32();
            return minimum <= requiredMapFormat && maximum >= requiredMapFormat;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A length or hash mismatch throws InvalidDataException, the exception type that the catch
    /// blocks in ActivateAsync and RecoverAsync treat as a bad pair. The identity binding is
    /// checked next, and the injected validator runs last.
    /// </summary>
    private async Task ValidatePairAsync(
        MapArtifactManifest manifest,
        string packPath,
        string identityPath,
        CancellationToken cancellationToken)
    {
        MapArtifactDownloader.RejectReparsePoint(packPath, "map pack");
        MapArtifactDownloader.RejectReparsePoint(identityPath, "map identity");
        if (!await PairMatchesAsync(
                manifest,
                packPath,
                identityPath,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "map activation pair failed its manifest length or SHA-256 check");
        }
        // Cryptographic hashes prove the candidate is the intended bytes.
        // Its world identity must still be the exact source selected by the
        // server's compatibility schedule, or a different independently valid
        // map could be promoted under the same compatible map ABI generation.
        await MapArtifactDownloader
            .ValidateIdentityBindingAsync(manifest, identityPath, cancellationToken)
            .ConfigureAwait(false);
        await _validator
            .ValidateAsync(packPath, identityPath, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The identity file is checked only when the pack matched, because &amp;&amp; short-circuits.
    /// </summary>
    private static async Task<bool> PairMatchesAsync(
        MapArtifactManifest manifest,
        string packPath,
        string identityPath,
        CancellationToken cancellationToken)
    {
        var packMatches = await MapArtifactDownloader.FileMatchesAsync(
            packPath,
            manifest.Pack.Bytes,
            manifest.Pack.Sha256,
            cancellationToken).ConfigureAwait(false);
        return packMatches
            && await MapArtifactDownloader.FileMatchesAsync(
                identityPath,
                manifest.Identity.Bytes,
                manifest.Identity.Sha256,
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts only the fixed file names under map/staging/&lt;manifest pack SHA-256&gt;/ready,
    /// compared case-insensitively after full-path normalization. Example: a pack hash ab12…
    /// expects &lt;root&gt;/map/staging/ab12…/ready/soltedex.acmap, and any other location throws.
    /// </summary>
    private static void RequireExpectedStage(MapArtifactReady ready, string installRoot)
    {
        var stageRoot = Path.Combine(
            Path.GetFullPath(installRoot),
            "map",
            "staging",
            ready.Manifest.Pack.Sha256,
            "ready");
        var expectedPack = Path.Combine(stageRoot, "soltedex.acmap");
        var expectedIdentity = Path.Combine(stageRoot, "soltedex.identity.json");
        if (!Path.GetFullPath(ready.Stage.PackPath)
                .Equals(expectedPack, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFullPath(ready.Stage.IdentityPath)
                .Equals(expectedIdentity, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "map activation accepts only the compiled content-addressed ready path");
        }

        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, stageRoot);
    }

    /// <summary>
    /// Bounds are inclusive: with a manifest range of 2 to 3, a required format of 2 or 3 passes
    /// and 4 throws InvalidDataException.
    /// </summary>
    private void RequireCompatibleTarget(MapArtifactManifest manifest)
    {
        // Promoting the pair would make an unusable base ambiguous with a usable
        // map generation. Keep both on their last known-compatible pair.
        if (_baseActivation.RequiredMapFormat < manifest.MinimumMapFormat
            || _baseActivation.RequiredMapFormat > manifest.MaximumMapFormat)
        {
            throw new InvalidDataException(
                $"target runtime requires map format {_baseActivation.RequiredMapFormat}, " +
                $"but the staged artifact supports {manifest.MinimumMapFormat}.." +
                manifest.MaximumMapFormat);
        }
    }

    /// <summary>
    /// Copies one file into a new destination and forces it to storage before returning, so the
    /// later directory move publishes complete bytes.
    /// </summary>
    private static async Task CopyDurablyAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Never replace an existing map generation. Durable rollback depends on
        // its manifest still naming the published last-known-good pair.
        await using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            CopyBufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await source.CopyToAsync(destination, CopyBufferBytes, cancellationToken)
            .ConfigureAwait(false);
        // FlushAsync empties the stream's buffer to the operating system, and Flush(true) then
        // asks the operating system to write the file data to the device.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        destination.Flush(flushToDisk: true);
    }

    /// <summary>
    /// The returned stream is itself the lock: it is opened with FileShare.None and released when
    /// the caller disposes it.
    /// </summary>
    private static FileStream AcquireLock(string activationRoot)
    {
        var lockPath = Path.Combine(activationRoot, ".map-activation.lock");
        MapArtifactDownloader.RejectReparsePoint(lockPath, "map activation lock");
        // A buffer size of 1 turns off FileStream buffering, since no data is written and only the
        // open handle matters.
        return new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            1,
            FileOptions.None);
    }

    /// <summary>
    /// Returns null only when the file is absent. An empty, oversized or non-JSON journal, a
    /// literal null, or one with unknown members throws InvalidDataException, so recovery stops
    /// instead of guessing.
    /// </summary>
    private static MapActivationJournal? LoadJournal(string path)
    {
        if (!File.Exists(path))
            return null;
        var info = new FileInfo(path);
        if (info.Length <= 0 || info.Length > MaximumJournalBytes)
            throw new InvalidDataException("map activation journal exceeds its compiled bound");

        try
        {
            var bytes = File.ReadAllBytes(path);
            // Unknown members are treated as errors and nesting is capped at depth 8.
            return JsonSerializer.Deserialize<MapActivationJournal>(
                bytes,
                new JsonSerializerOptions
                {
                    MaxDepth = 8,
                    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
                }) ?? throw new InvalidDataException("map activation journal is null");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("map activation journal is invalid", ex);
        }
    }

    /// <summary>
    /// Checks every field before recovery relies on it. Ids and hashes must be exact-length
    /// lowercase hex, and sizes must be positive and within fixed ceilings. The format tests force
    /// the minimum, maximum and previous formats all to equal 2, since the minimum is at least 2,
    /// the maximum is at most 2 and the minimum is not above the maximum. Previous-pair fields must
    /// be fully set when HadActive is true and fully unset when it is false.
    /// </summary>
    private static void ValidateJournal(MapActivationJournal journal)
    {
        if (journal.Schema != JournalSchema
            || !IsLowerHex(journal.TransactionId, 32)
            || journal.State is not (
                PreparedState or MapActiveState or CommittedState)
            || journal.PackBytes <= 0
            || journal.PackBytes > 1610612736L
            || !IsLowerHex(journal.PackSha256, 64)
            || journal.IdentityBytes <= 0
            || journal.IdentityBytes > 4194304L
            || !IsLowerHex(journal.IdentitySha256, 64)
            || !IsLowerHex(journal.SourceIdentitySha256, 64)
            || journal.MinimumMapFormat < 2
            || journal.MaximumMapFormat > 2
            || journal.MinimumMapFormat > journal.MaximumMapFormat
            || journal.PreviousMapFormat < 2
            || journal.PreviousMapFormat > 2
            || (journal.HadActive
                && (journal.PreviousPackBytes <= 0
                    || journal.PreviousPackBytes > 1610612736L
                    || !IsLowerHex(journal.PreviousPackSha256, 64)
                    || journal.PreviousIdentityBytes <= 0
                    || journal.PreviousIdentityBytes > 4194304L
                    || !IsLowerHex(journal.PreviousIdentitySha256, 64)))
            || (!journal.HadActive
                && (journal.PreviousPackBytes != 0
                    || journal.PreviousPackSha256 != ""
                    || journal.PreviousIdentityBytes != 0
                    || journal.PreviousIdentitySha256 != "")))
        {
            throw new InvalidDataException("map activation journal has invalid fields");
        }
    }

    /// <summary>
    /// Uppercase letters fail, which is why HashFileAsync lowercases its output. Example: a Guid
    /// formatted with N passes with length 32, while the same text with an uppercase letter does
    /// not.
    /// </summary>
    private static bool IsLowerHex(string value, int length)
    {
        return value is not null
            && value.Length == length
            && value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Rebuilds a manifest from journal fields so recovery can reuse ValidatePairAsync and
    /// RequireCompatibleTarget; schema and asset id are filled with fixed values.
    /// </summary>
    private static MapArtifactManifest ManifestFromJournal(MapActivationJournal journal)
    {
        return new MapArtifactManifest
        {
            Schema = "soltedex.map-artifact-manifest.v1",
            AssetId = "world-map",
            SourceIdentitySha256 = journal.SourceIdentitySha256,
            MinimumMapFormat = journal.MinimumMapFormat,
            MaximumMapFormat = journal.MaximumMapFormat,
            Pack = new MapArtifactFile
            {
                Bytes = journal.PackBytes,
                Sha256 = journal.PackSha256
            },
            Identity = new MapArtifactFile
            {
                Bytes = journal.IdentityBytes,
                Sha256 = journal.IdentitySha256
            }
        };
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, flushes it to disk, and then moves it over the
    /// journal path, so the bytes are complete on disk before the journal name points at them.
    /// </summary>
    private static void WriteJournal(string path, MapActivationJournal journal)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(journal);
        // The size is checked before writing, so LoadJournal accepts every journal written here.
        if (bytes.Length > MaximumJournalBytes)
            throw new InvalidDataException("map activation journal exceeds its compiled bound");
        var temporaryPath = path + $".tmp-{Guid.NewGuid():N}";
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only removes a
            // leftover from a failed write or move.
            DeleteFileIfPresent(temporaryPath);
        }
    }

    /// <summary>
    /// Restores active to the pre-transaction pair when the journal's previous hashes prove it is
    /// that pair; otherwise it removes active. If previous exists and matches, it replaces active.
    /// If previous exists but does not match, both are deleted. If previous is absent, active is
    /// kept only when it still matches the previous hashes, as when the run stopped before the
    /// first move.
    /// </summary>
    private async Task RollbackMapAsync(
        string installRoot,
        string activeRoot,
        string transactionRoot,
        string previousRoot,
        MapActivationJournal journal,
        CancellationToken cancellationToken)
    {
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, activeRoot);
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, transactionRoot);
        MapArtifactDownloader.EnsureNoReparsePoints(installRoot, previousRoot);

        if (Directory.Exists(previousRoot))
        {
            // HadActive false means nothing was kept to restore, so previous is not trusted in
            // that case.
            var previousIsExpected = journal.HadActive
                && await PairMatchesPreviousJournalAsync(
                    previousRoot, journal, cancellationToken).ConfigureAwait(false);
            if (previousIsExpected)
            {
                DeleteDirectoryIfPresent(activeRoot);
                Directory.Move(previousRoot, activeRoot);
                _checkpoint?.Invoke(MapActivationCheckpoint.AfterPreviousRestored);
            }
            else
            {
                DeleteDirectoryIfPresent(activeRoot);
                DeleteDirectoryIfPresent(previousRoot);
            }
        }
        else
        {
            var activeIsExpected = journal.HadActive
                && await PairMatchesPreviousJournalAsync(
                    activeRoot, journal, cancellationToken).ConfigureAwait(false);
            if (!activeIsExpected)
                DeleteDirectoryIfPresent(activeRoot);
        }

        // Removes next and whatever else remains in the transaction directory.
        DeleteDirectoryIfPresent(transactionRoot);
    }

    /// <summary>
    /// Returns the active pair's sizes and lowercase SHA-256 hashes, with the format set to
    /// currentMapFormat, for the journal's previous fields.
    /// </summary>
    private async Task<MapRollbackPair?> CaptureRollbackPairAsync(
        string activeRoot, int currentMapFormat, CancellationToken cancellationToken)
    {
        // The old generation is retained only while it remains compatible with
        // the runtime already installed. Otherwise a base rollback could retain
        // a pack that native load correctly rejects on the next launch.
        if (!Directory.Exists(activeRoot)
            || !await IsCompatibleRetainedPairAsync(
                activeRoot,
                currentMapFormat,
                cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var packPath = Path.Combine(activeRoot, "soltedex.acmap");
        var identityPath = Path.Combine(activeRoot, "soltedex.identity.json");
        var packInfo = new FileInfo(packPath);
        var identityInfo = new FileInfo(identityPath);
        var mapFormat = currentMapFormat;
        var packBytes = packInfo.Length;
        var packSha256 = await HashFileAsync(packPath, cancellationToken);
        var identityBytes = identityInfo.Length;
        var identitySha256 = await HashFileAsync(identityPath, cancellationToken);
        return new MapRollbackPair(
            mapFormat,
            packBytes,
            packSha256,
            identityBytes,
            identitySha256);
    }

    /// <summary>
    /// Compares both files with the journal's previous sizes and hashes. The identity is checked
    /// only if the pack matched, and an InvalidDataException counts as no match.
    /// </summary>
    private static async Task<bool> PairMatchesPreviousJournalAsync(
        string pairRoot,
        MapActivationJournal journal,
        CancellationToken cancellationToken)
    {
        try
        {
            var packPath = Path.Combine(pairRoot, "soltedex.acmap");
            var identityPath = Path.Combine(pairRoot, "soltedex.identity.json");
            MapArtifactDownloader.RejectReparsePoint(packPath, "previous map pack");
            MapArtifactDownloader.RejectReparsePoint(identityPath, "previous map identity");
            return await MapArtifactDownloader.FileMatchesAsync(
                    packPath,
                    journal.PreviousPackBytes,
                    journal.PreviousPackSha256,
                    cancellationToken).ConfigureAwait(false)
                && await MapArtifactDownloader.FileMatchesAsync(
                    identityPath,
                    journal.PreviousIdentityBytes,
                    journal.PreviousIdentitySha256,
                    cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lowercase hex output passes IsLowerHex when the hash is read back from the journal.
    /// </summary>
    private static async Task<string> HashFileAsync(
        string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Measures the volume that holds the given path, which in ActivateAsync is the activation
    /// directory where the new pair is copied.
    /// </summary>
    private static long AvailableFreeSpace(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path))
            ?? throw new IOException("map activation path has no volume root");
        return new DriveInfo(root).AvailableFreeSpace;
    }

    private static void DeleteFileIfPresent(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Deletes a tree bottom-up. A reparse point, at the top or inside, is deleted as a link
    /// without entering it, so the entries it points to are left in place.
    /// </summary>
    private static void DeleteDirectoryIfPresent(string path)
    {
        if (!Directory.Exists(path))
            return;
        var directory = new DirectoryInfo(path);
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            directory.Delete();
            return;
        }

        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                entry.Delete();
            else if (entry is DirectoryInfo childDirectory)
                DeleteDirectoryIfPresent(childDirectory.FullName);
            else
                entry.Delete();
        }
        directory.Delete();
    }

    private static void RemoveDirectoryIfEmpty(string path)
    {
        // A non-recursive Delete is used, and only when no entries remain.
        if (Directory.Exists(path)
            && !Directory.EnumerateFileSystemEntries(path).Any())
        {
            Directory.Delete(path);
        }
    }
}

/// <summary>
/// JSON shape of a map artifact manifest with camelCase property names. Strings default to empty
/// and file entries to new objects, so members missing from the JSON keep those defaults instead of
/// null.
/// </summary>
public sealed class MapArtifactManifest
{
    [JsonPropertyName("schema")] public string Schema { get; set; } = "";
    [JsonPropertyName("assetId")] public string AssetId { get; set; } = "";
    [JsonPropertyName("sourceIdentitySha256")]
    public string SourceIdentitySha256 { get; set; } = "";
    [JsonPropertyName("minimumMapFormat")] public int MinimumMapFormat { get; set; }
    [JsonPropertyName("maximumMapFormat")] public int MaximumMapFormat { get; set; }
    [JsonPropertyName("pack")] public MapArtifactFile Pack { get; set; } = new();
    [JsonPropertyName("identity")] public MapArtifactFile Identity { get; set; } = new();
}
