/*
 * Carries a LicenseState with the message so catchers can turn the failure into a status of that
 * state.
 */
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing;

public class LicenseException : Exception
{
    public LicenseState State { get; }

    public LicenseException(LicenseState state, string message) : base(message)
    { State = state; }

    public LicenseException(LicenseState state, string message, Exception inner) : base(message, inner)
    { State = state; }
}
