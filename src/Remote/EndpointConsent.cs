using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
namespace RelayTerm.Remote;

public sealed record ConsentRequest(string SourceId, string Summary);
public sealed record ConsentResult(bool Trusted, string Error = "");

/// <summary>First-contact approval for a relay endpoint with no trust configuration of its own.
/// Concurrent callers for the SAME source share one prompt and outcome: the owner prompts once and
/// every waiter gets the same result. Unlike the daemon, the agent has no open handshake to join,
/// so each inbound stream awaits here instead. Cancelling every waiter withdraws the prompt
/// (nothing trusted); save failures keep their distinct message for every joiner.</summary>
public sealed class EndpointConsent
{
    private sealed class Pending
    {
        public int Waiters;
        public readonly CancellationTokenSource Cancel = new();
        public readonly TaskCompletionSource<ConsentResult> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public Func<ConsentRequest, CancellationToken, Task<bool>>? PromptAsync { get; set; }
    public Action<string>? SaveFailed { get; set; }

    // Serialises the pending dictionary and the waiter count so a late arrival and the last of a
    // withdrawing waiter cannot race (one sees 0 and the token already fired, the other 1).
    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    public async Task<ConsentResult> EnsureTrustedAsync(string source, string summary, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(source)) return new ConsentResult(false);
        if (EndpointPolicy.TrustedSources.Contains(source)) return new ConsentResult(true);
        // Non-interactive contexts have no prompt: stay closed. A configured trust set was decided
        // authoritatively at load, so it never prompts.
        if (EndpointPolicy.TrustedSourcesOverridden || PromptAsync is null) return new ConsentResult(false);

        // The first caller for a source becomes owner and starts the prompt; later callers only
        // join its outcome.
        bool owner = false;
        Pending pending;
        lock (_gate)
        {
            // Rechecked under the lock so a source trusted by a prompt that just finished does not
            // prompt again.
            if (EndpointPolicy.TrustedSources.Contains(source)) return new ConsentResult(true);
            if (!_pending.TryGetValue(source, out pending!))
            {
                pending = new Pending();
                _pending[source] = pending;
                owner = true;
            }
            // Counted under the same lock as the lookup, so a joiner cannot attach to an entry
            // that is being withdrawn.
            pending.Waiters++;
        }
        if (owner)
        {
            // Off-loop: a blocking prompt (sync UI action, slow callback) must not stall the relay
            // accept/handshake loop, and the 55 s backstop must fire without a consent event.
            _ = Task.Run(() => ResolveAsync(source, summary, pending));
        }
        // Cancelling ct detaches only this caller; the shared prompt continues while any other
        // waiter remains.
        try { return await pending.Done.Task.WaitAsync(ct).ConfigureAwait(false); }
        finally
        {
            lock (_gate)
            {
                pending.Waiters--;
                // ReferenceEquals guards against removing a newer Pending created for the same
                // source after this one finished.
                if (pending.Waiters == 0 && _pending.TryGetValue(source, out var current) && ReferenceEquals(current, pending))
                {
                    _pending.Remove(source);
                    // The last waiter leaving withdraws the prompt, which makes ResolveAsync hit
                    // its cancellation path.
                    pending.Cancel.Cancel();
                }
            }
        }
    }

    /// <summary>Test seam: how many streams are currently attached to one source's shared consent.</summary>
    internal int PendingWaiterCountForTesting(string source)
    {
        lock (_gate) return _pending.TryGetValue(source, out var p) ? p.Waiters : 0;
    }

    private async Task ResolveAsync(string source, string summary, Pending pending)
    {
        var result = new ConsentResult(false);
        try
        {
            // Hard backstop under the prompt timeout, shortened by withdrawal.
            pending.Cancel.CancelAfter(TimeSpan.FromSeconds(55));
            // WaitAsync enforces the token even when the prompt callback ignores it.
            bool trust = await PromptAsync!(new ConsentRequest(source, summary), pending.Cancel.Token)
                .WaitAsync(pending.Cancel.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // Trust is saved only if the prompt said yes, was not withdrawn and still has a
                // waiter attached, and this entry is still current.
                if (!pending.Cancel.IsCancellationRequested && pending.Waiters > 0 && trust && _pending.TryGetValue(source, out var current) && ReferenceEquals(current, pending))
                {
                    result = EndpointPolicy.TryAddTrustedSource(source, out var error)
                        ? new ConsentResult(true)
                        : new ConsentResult(false, error);
                }
            }
        }
        catch (OperationCanceledException) { return; }   // withdrawn: nothing trusted
        catch (Exception exc) { result = new ConsentResult(false, exc.Message); }
        finally
        {
            lock (_gate)
            {
                // Removed before the result is set, so a caller arriving afterwards starts a fresh
                // prompt instead of reading a stale outcome.
                if (_pending.TryGetValue(source, out var current) && ReferenceEquals(current, pending)) _pending.Remove(source);
                pending.Done.TrySetResult(result);
            }
            // The Cancel fires before Dispose so a pending CancelAfter timer does not touch a
            // disposed source.
            pending.Cancel.Cancel();
            pending.Cancel.Dispose();
            // A failing SaveFailed handler is swallowed so that it cannot escape the background
            // task.
            if (result.Error.Length > 0) try { SaveFailed?.Invoke(result.Error); } catch { }
        }
    }
}
