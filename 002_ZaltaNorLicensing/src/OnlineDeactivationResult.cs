/*
 * Holds the outcome of an online deactivation in one of two shapes fixed by the private
 * constructor. Success carries a status and whether the license was already closed, while Fail
 * carries an error code and message and leaves Status null.
 */
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing;

public sealed record OnlineDeactivationResult
{
    public bool IsSuccess { get; }
    public LicenseStatus? Status { get; }
    public bool AlreadyClosed { get; }
    public string? ErrorCode { get; }
    public string? ErrorMessage { get; }

    private OnlineDeactivationResult(bool ok, LicenseStatus? status, bool alreadyClosed, string? error, string? message)
    {
        IsSuccess = ok; Status = status; AlreadyClosed = alreadyClosed; ErrorCode = error; ErrorMessage = message;
    }

    public static OnlineDeactivationResult Success(LicenseStatus status, bool alreadyClosed)
        => new(true, status, alreadyClosed, null, null);

    public static OnlineDeactivationResult Fail(string code, string message)
        => new(false, null, false, code, message);
}
