using CoreTriggerRow = ZaltaNor.Automation.Core.Triggers.TriggerRow;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>Ergebnis des TCP-Beispiel-Empfangs: Absender, erkannter Text,
/// Byte-Zahl und bereits geparste Triggerzeilen.</summary>
public sealed record TcpSampleResult(
    string Remote,
    string Text,
    int ByteCount,
    IReadOnlyList<CoreTriggerRow> Rows);
