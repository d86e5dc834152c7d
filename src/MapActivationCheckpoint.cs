/*
 * Defines an internal enum naming five map activation checkpoints.
 */
namespace ACSetupWizard;


internal enum MapActivationCheckpoint
{
    AfterPreviousMoved,
    AfterNextMoved,
    BeforeBaseActivation,
    AfterPreviousPromoted,
    AfterPreviousRestored
}
