using System.Runtime.CompilerServices;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Runs one bounded pass of a profile against what's pending right now.
/// The trigger is consumed until no further batch arrives within the time
/// budget or the short drain window after a batch, or until the enumeration
/// ends on its own. Each batch runs through a <see cref="ProfileRunner"/>
/// against the real ledger, and every row outcome is collected.
/// </summary>
public sealed class ProfileLiveTest
{
    /// <summary>Quiet period granted after each processed batch before the pass ends.</summary>
    private static readonly TimeSpan DrainWindow = TimeSpan.FromMilliseconds(500);

    private readonly IJobLedger _ledger;
    private readonly TriggerFactory _triggers;
    private readonly IJobPrinter _printer;

    public ProfileLiveTest(IJobLedger ledger, TriggerFactory triggers, IJobPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(printer);
        _ledger = ledger;
        _triggers = triggers;
        _printer = printer;
    }

    public event Action<string>? Log;

    public async Task<ProfileLiveTestResult> RunOnceAsync(
        AutomationProfile profile, TimeSpan waitForWork, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(waitForWork);

        var source = _triggers.Create(profile);
        var rows = 0;
        var printed = 0;
        var failed = 0;
        var batches = 0;
        var details = new List<ProfileTestRunRow>();
        try
        {
            try
            {
                var enumerator = source.WatchAsync(linked.Token).GetAsyncEnumerator(linked.Token);
                await using (enumerator.ConfigureAwait(false))
                {
                    while (await enumerator.MoveNextAsync().ConfigureAwait(false))
                    {
                        var batch = enumerator.Current;
                        batches++;
                        rows += batch.Rows.Count;

                        var runner = new ProfileRunner(profile, _ledger, _printer, null);
                        runner.Log += OnRunnerLog;
                        runner.RowFinished += details.Add;
                        try
                        {
                            // This gets the caller's token, not the linked one, so an expiring
                            // drain window or budget never aborts a batch halfway. Only caller
                            // cancellation stops printing mid-batch.
                            var outcome = await runner.RunBatchAsync(batch, cancellationToken).ConfigureAwait(false);
                            printed += outcome.Printed;
                            failed += outcome.Failed;
                        }
                        finally
                        {
                            // The handlers are detached even when the batch throws, so the runner
                            // holds no reference to this pass or its list.
                            runner.Log -= OnRunnerLog;
                            runner.RowFinished -= details.Add;
                        }

                        // Each batch re-arms the linked source, so the pass ends 500 ms after the
                        // last batch unless another arrives. The original waitForWork budget is
                        // replaced, not added to, so a steady stream can keep the pass running
                        // past it.
                        linked.CancelAfter(DrainWindow);
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Our own quiet-period / overall budget expiring is how a pass ends.
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation still reports the partial counts gathered so far. Skipped
                // keeps whatever Nothing sets, because it is not recomputed here.
                return ProfileLiveTestResult.Nothing(LiveTestOutcome.Cancelled) with
                {
                    Rows = rows,
                    Printed = printed,
                    Failed = failed,
                    Batches = batches,
                    Details = details
                };
            }
        }
        finally
        {
            // The source is disposed on every exit, including the cancelled return, whichever
            // disposal interface it implements.
            if (source is IAsyncDisposable disposable) await disposable.DisposeAsync().ConfigureAwait(false);
            else if (source is IDisposable sync) sync.Dispose();
        }

        // A pass that received no batch reports NoWork, even if the enumeration ended on its own.
        return batches == 0
            ? ProfileLiveTestResult.Nothing(LiveTestOutcome.NoWork)
            : new ProfileLiveTestResult(
                LiveTestOutcome.Completed,
                Rows: rows,
                Printed: printed,
                Failed: failed,
                Skipped: Math.Max(0, rows - printed - failed),
                Batches: batches,
                Details: details);
    }

    private void OnRunnerLog(string message) => Log?.Invoke(message);
}
