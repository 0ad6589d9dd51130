namespace ZaltaNor.Automation.Core.Ledger;

using System.Data.Common;

using ZaltaNor.Automation.Core.Localization;

/// <summary>converts SQLite's read-only write error into an actionable message</summary>
public static class LedgerAccess
{
    /// <summary>
    /// SQLite primary result codes, compared against the provider's error code.
    /// </summary>
    const int SqliteReadOnly = 8;     // attempt to write a read-only database
    const int SqliteCannotOpen = 14;  // the file can't be created here

    /// <summary>Reworded message if exception says "cannot write to this folder", otherwise the original one.</summary>
    public static string Explain(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        return IsNotWritable(exception) ? CoreText.Get("Ledger_NotWritable") : exception.Message;
    }

    /// <summary>true if the error is read-only database or no rights to the folder, anywhere in the chain</summary>
    public static bool IsNotWritable(Exception exception)
    {
        // The inner chain is walked because a wrapping exception can hide the SQLite or
        // file-access error underneath.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException)
            {
                return true;
            }

            // ErrorNumber reads the code by reflection and gives null when the exception type has
            // no SqliteErrorCode property; then this test fails and the message check below still
            // applies.
            if (current is DbException database && ErrorNumber(database) is SqliteReadOnly or SqliteCannotOpen)
            {
                return true;
            }

            // This catches read-only errors that come without a usable code, matching only by
            // message text and ignoring case.
            if (current.Message.Contains("readonly database", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("attempt to write a readonly", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>SqliteErrorCode read via reflection</summary>
    static int? ErrorNumber(DbException exception) =>
        exception.GetType().GetProperty("SqliteErrorCode")?.GetValue(exception) as int?;
}
