namespace ACSetupWizard;

/// <summary>Setup will not go on here, for a reason meant for the player to read.</summary>
public sealed class SetupRefusalException(string message) : Exception(message);
