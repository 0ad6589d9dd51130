using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>Fasáda nad <see cref="TcpMessageParser"/> — testovací beh cez TCP potrebuje presne takú istú cestu parsovania správy ako ostrý zdroj.</summary>
public static class TcpSampleParser
{
    /// <inheritdoc cref="TcpMessageParser.Parse"/>
    public static IReadOnlyList<TriggerRow> Parse(string message, IReadOnlyDictionary<string, string> systemColumns) =>
        TcpMessageParser.Parse(message, systemColumns);
}
