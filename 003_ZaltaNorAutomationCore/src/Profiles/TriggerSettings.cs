using System.Text.Json.Serialization;

namespace ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// Holds the settings of every trigger kind together; Validate checks only the fields for the
/// current Kind, so fields for other kinds can hold anything.
/// </summary>
public sealed class TriggerSettings
{
    /// <summary>
    /// Lower and upper bounds for ScanIntervalSeconds, checked only for folder triggers.
    /// </summary>
    public const int MinimumScanIntervalSeconds = 1;

    public const int MaximumScanIntervalSeconds = 3600;

    /// <summary>
    /// Bounds for SettleMilliseconds, checked only for folder triggers; 0 means no settle wait.
    /// </summary>
    public const int MinimumSettleMilliseconds = 0;

    public const int MaximumSettleMilliseconds = 60000;

    // ---- Folder ----

    public TriggerKind Kind { get; set; }

    /// <summary>
    /// Required only for folder triggers; the other kinds leave it unchecked.
    /// </summary>
    public string Path { get; set; }

    /// <summary>Predvolene <c>*.csv</c>.</summary>
    public string FilePattern { get; set; } = "*.csv";

    public bool IncludeSubfolders { get; set; }

    public FileOrder Order { get; set; }

    public string? Encoding { get; set; }

    public string? Delimiter { get; set; }

    public bool HasHeader { get; set; } = true;

    /// <summary>Vek súboru v hodinách, po ktorom sa považuje za zastaraný.</summary>
    public int StaleAfterHours { get; set; } = 24;

    /// <summary>Interval medzi skenmi priečinka; 1 až 3600 sekúnd.</summary>
    public int ScanIntervalSeconds { get; set; } = 5;

    /// <summary>Koľko ms sa čaká na ustálenie súboru; 0 až 60000.</summary>
    public int SettleMilliseconds { get; set; } = 500;

    // ---- Database ----

    public string? ConnectionString { get; set; }

    /// <summary>
    /// Watermark requires WatermarkColumn and makes TriggerFactory keep a watermark file for the
    /// profile.
    /// </summary>
    public ClaimMode Claim { get; set; }

    /// <summary>SELECT, ktorý vráti nové riadky.</summary>
    public string? SelectSql { get; set; }

    /// <summary>
    /// Neither is checked by Validate, so either may be left empty.
    /// </summary>
    public string? OnSuccessSql { get; set; }
    public string? OnFailureSql { get; set; }

    /// <summary>Stĺpec s identitou riadka.</summary>
    public string? RowKeyColumn { get; set; }

    /// <summary>Monotónny stĺpec; používa sa pri <see cref="ClaimMode.Watermark"/>.</summary>
    public string? WatermarkColumn { get; set; }

    /// <summary>
    /// Shared by database polling and schedule triggers; both need at least 1.
    /// </summary>
    public int PollSeconds { get; set; } = 10;

    /// <summary>Najviac riadkov na jeden cyklus.</summary>
    public int BatchLimit { get; set; } = 500;

    #region TCP listener

    /// <summary>Port TCP listenera.</summary>
    public int Port { get; set; }

    /// <summary>Spôsob, ako sa určí koniec správy.</summary>
    public MessageFraming Framing { get; set; }

    /// <summary>Hodnota k <see cref="Framing"/>: dĺžka pre <see cref="MessageFraming.FixedLength"/>, ukončovač pre <see cref="MessageFraming.Terminator"/>.</summary>
    public string? FramingValue { get; set; }

    #endregion

    public void Validate()
    {
        // Checked for every kind, before the switch, even for kinds that never read it.
        if (BatchLimit < 1)
        {
            throw new InvalidOperationException(Localization.CoreText.Get("Profile_BatchLimitTooSmall"));
        }

        switch (Kind)
        {
            case TriggerKind.Folder:
                if (string.IsNullOrWhiteSpace(Path))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_FolderPathMissing"));
                }

                if (string.IsNullOrWhiteSpace(FilePattern))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_FolderPatternMissing"));
                }

                if (StaleAfterHours < 0)
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_StaleAfterNegative"));
                }

                // Inclusive bounds: 1 and 3600 are accepted. Example: 0 or 3601 throws.
                if (ScanIntervalSeconds is < MinimumScanIntervalSeconds or > MaximumScanIntervalSeconds)
                {
                    throw new InvalidOperationException(Localization.CoreText.Format(
                        "Profile_ScanIntervalOutOfRange", MinimumScanIntervalSeconds, MaximumScanIntervalSeconds));
                }

                if (SettleMilliseconds is < MinimumSettleMilliseconds or > MaximumSettleMilliseconds)
                {
                    throw new InvalidOperationException(Localization.CoreText.Format(
                        "Profile_SettleOutOfRange", MinimumSettleMilliseconds, MaximumSettleMilliseconds));
                }

                break;

            case TriggerKind.Database:
                if (string.IsNullOrWhiteSpace(ConnectionString))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_DbConnectionStringMissing"));
                }

                if (string.IsNullOrWhiteSpace(SelectSql))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_DbSelectSqlMissing"));
                }

                if (string.IsNullOrWhiteSpace(RowKeyColumn))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_DbRowKeyColumnMissing"));
                }

                if (Claim == ClaimMode.Watermark && string.IsNullOrWhiteSpace(WatermarkColumn))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_DbWatermarkColumnMissing"));
                }

                if (PollSeconds < 1)
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_DbPollSecondsTooSmall"));
                }

                break;

            case TriggerKind.Tcp:
                // Accepts only valid TCP port numbers, 1 to 65535; 0 is rejected.
                if (Port is < 1 or > 65535)
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_TcpPortOutOfRange"));
                }

                // For fixed-length framing the value must parse as an int of at least 1. Example:
                // "128" passes; "0", "-5" or "abc" throws.
                if (Framing == MessageFraming.FixedLength
                    && (!int.TryParse(FramingValue, out var fixedLength) || fixedLength < 1))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_TcpFixedLengthInvalid"));
                }

                // IsNullOrEmpty, not IsNullOrWhiteSpace, so a terminator of only whitespace
                // characters, such as a newline, is accepted.
                if (Framing == MessageFraming.Terminator && string.IsNullOrEmpty(FramingValue))
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_TcpTerminatorMissing"));
                }

                break;

            case TriggerKind.Schedule:
                if (PollSeconds < 1)
                {
                    throw new InvalidOperationException(Localization.CoreText.Get("Profile_ScheduleIntervalTooSmall"));
                }

                break;

            // Http has no settings to check.
            case TriggerKind.Http:
                break;
        }
    }
}
