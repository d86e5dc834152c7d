using System.IO;

namespace ACSetupWizard;

/// <summary>
/// The manifest needs an installer that understands a newer format (for example the
/// pieced layout): this installer cannot read the artifact. The remedy is a newer
/// setup download, never more retries.
/// </summary>
public sealed class NewerSetupNeededException(string message) : IOException(message);
