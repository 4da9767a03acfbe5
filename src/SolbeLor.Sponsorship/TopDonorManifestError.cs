/*
 * Names the ways a top donor manifest check can fail, plus None.
 */
namespace SolbeLor.Sponsorship;

public enum TopDonorManifestError
{
    None,
    EnvelopeInvalid,
    SignatureInvalid,
    PayloadInvalid,
    NotCurrentlyValid,
    RollbackDetected
}
