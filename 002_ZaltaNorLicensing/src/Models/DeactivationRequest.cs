using System;
using System.Text.Json.Serialization;

namespace ZaltaNor.Licensing.Models;

/// <summary>
/// Žádost o deaktivaci — vygeneruje instalace při uvolnění licence
/// pro převod na jiný počítač.
/// 
/// Do souboru se ukládá i hw fingerprint, aby výrobce ověřil, že žádost
/// o deaktivaci přišla ze stejného stroje.
/// </summary>
public sealed class DeactivationRequest
{
    [JsonPropertyName("v")]
    [JsonPropertyOrder(1)]
    public int Version { get; init; } = 1;

    [JsonPropertyName("key")]
    [JsonPropertyOrder(2)]
    public string LicenseKey { get; init; } = "";

    /// <summary>ID tokenu, který se má uvolnit</summary>
    [JsonPropertyName("tid")]
    [JsonPropertyOrder(3)]
    public string TokenId { get; init; } = "";

    /// <summary>Hardware fingerprint — pro audit (verifikace že žádost přišla z původního HW)</summary>
    [JsonPropertyName("hw")]
    [JsonPropertyOrder(4)]
    public string HardwareFingerprint { get; init; } = "";

    [JsonPropertyName("mn")]
    [JsonPropertyOrder(5)]
    public string MachineName { get; init; } = "";

    [JsonPropertyName("prod")]
    [JsonPropertyOrder(6)]
    public string ProductId { get; init; } = "";

    [JsonPropertyName("created")]
    [JsonPropertyOrder(7)]
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
