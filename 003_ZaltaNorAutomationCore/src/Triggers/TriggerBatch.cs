using System;
using System.Collections.Generic;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// An ordered batch of trigger rows plus its producer-facing acknowledge handle.
/// </summary>
public sealed class TriggerBatch
{
    public TriggerBatch(string batchId, IReadOnlyList<TriggerRow> rows, ITriggerAck ack)
    {
        // A blank id is rejected because it names the batch to its source.
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(ack);

        BatchId = batchId;
        // The list is kept as given, not copied, so the row order the producer read is the order
        // consumers see.
        Rows = rows;
        Ack = ack;
    }

    /// <summary>Per-source batch identity (inbox file name + fingerprint, socket dedup key, spool token, …).</summary>
    public string BatchId { get; }

    /// <summary>The rows in their original read order — the profile runner processes them in this order.</summary>
    public IReadOnlyList<TriggerRow> Rows { get; }

    /// <summary>The producer ack handle for this batch.</summary>
    public ITriggerAck Ack { get; }
}
