/*
 * Names eight license outcomes; NotActivated is value zero, so it is the default.
 */
namespace ZaltaNor.Licensing.Models;

public enum LicenseState
{
    NotActivated,
    Valid,
    Expired,
    HardwareMismatch,
    InvalidSignature,
    Tampered,
    ProductMismatch,
    Deactivated,
}
