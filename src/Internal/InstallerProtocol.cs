/*
 * Exceptions for failed manifest verification and for restart requests a prepared update cannot
 * honour.
 */
namespace Ixvidor.Updater.Internal;

/// <summary>
/// Keeps the cryptographic cause as the inner exception.
/// </summary>
internal sealed class UpdateManifestVerificationException(System.Security.Cryptography.CryptographicException inner)
    : InvalidOperationException("The update manifest signature or target could not be verified.", inner);

internal sealed class UpdateRestartUnavailableException()
    : InvalidOperationException("The prepared update does not support restarting the application.");
