using System.Text.Json.Serialization;

namespace ZaltaNor.Automation.Core.Profiles;

/// <summary>What a profile's trigger watches.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<TriggerKind>))]
public enum TriggerKind
{
    /// <summary>Files landing in a folder.</summary>
    Folder,

    /// <summary>Rows appearing in a database table.</summary>
    Database,

    /// <summary>Messages arriving on a TCP listener.</summary>
    Tcp,

    /// <summary>Requests arriving on an HTTP listener.</summary>
    Http,

    /// <summary>A time window rather than an event.</summary>
    Schedule,
}

/// <summary>How a finished database job is marked so it is not fetched again.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ClaimMode>))]
public enum ClaimMode
{
    /// <summary>Updates the finished rows in the source.</summary>
    Update,

    /// <summary>Advances a stored watermark instead of touching rows.</summary>
    Watermark,

    /// <summary>Leaves the source alone — the ledger is the only record.</summary>
    None,
}

/// <summary>The order a folder trigger picks files up in.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<FileOrder>))]
public enum FileOrder
{
    /// <summary>Oldest write time first.</summary>
    OldestFirst,

    /// <summary>Ordinal, case-insensitive name order.</summary>
    ByName,
}

/// <summary>How message boundaries are found on a stream — shared by TCP and serial.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageFraming>))]
public enum MessageFraming
{
    /// <summary>One message per line.</summary>
    Newline,

    /// <summary>Messages end with a configured byte sequence.</summary>
    Terminator,

    /// <summary>Every message is exactly the same length.</summary>
    FixedLength,

    /// <summary>The stream goes quiet after a configured pause.</summary>
    IdleTimeout,
}

/// <summary>How much proof the driver had that the bytes reached the printer.</summary>
public enum PrintConfirmation
{
    /// <summary>The bytes were handed over; nothing further is proven.</summary>
    Handover,

    /// <summary>The spooler accepted the job.</summary>
    Spooled,

    /// <summary>The printer itself confirmed delivery.</summary>
    Delivered,
}
