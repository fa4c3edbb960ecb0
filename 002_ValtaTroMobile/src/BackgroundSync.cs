/*
 * Runs the app's sync with the server in the background. Start launches a one-minute loop that
 * pushes pending sales, runs light passes and, less often, full catalogue passes, while Kick and
 * SyncNowAsync let the UI ask for a push or a pass at once. Every push and pass takes the
 * single-slot gate, so only one runs at a time: loop passes give up when it is busy, a blocked
 * push sets kicked so the running push repeats, and SyncNowAsync waits. Each run records lastOk or
 * lastError and recounts pending sales, and Publish raises Changed on the UI thread so Status and
 * the notice can be redrawn.
 */
using Avalonia.Threading;
using ValtaTro.Kiosk;
using ValtaTro.Sync;

namespace ValtaTro.Mobile;

public sealed class BackgroundSync
{
    public static BackgroundSync Instance { get; } = new();

    /// <summary>
    /// Non-null while a loop runs. Start uses it to refuse a second loop, and Stop cancels and
    /// clears it so a later Start begins afresh.
    /// </summary>
    private CancellationTokenSource? session;
    /// <summary>
    /// Set by a push that found the gate taken; a push holding the gate sees it and runs another
    /// round, so a sale queued mid-push goes up without waiting for the retry.
    /// </summary>
    private bool kicked;
    private string? lastError;
    private DateTime? lastOk;
    /// <summary>
    /// One slot shared by pushes and every kind of pass.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// True from Start until a full pass with photos succeeds, so each session's first good full
    /// pass pulls images and later ones skip them.
    /// </summary>
    private bool imagesPending = true;
    /// <summary>
    /// Three minutes until RunPassAsync reads the shop's setting over it.
    /// </summary>
    private TimeSpan lightEvery = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Due times are only checked on this tick, so a pass can run up to a minute after it falls
    /// due.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FullEvery = TimeSpan.FromMinutes(30);
    /// <summary>
    /// With the one-minute tick, the first light pass lands on the first tick and the first full
    /// pass on about the fifth.
    /// </summary>
    private static readonly TimeSpan FirstFullAfter = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FirstLightAfter = TimeSpan.FromMinutes(1);

    private BackgroundSync()
    {
    }

    public event Action? Changed;
    public event Action<bool>? CataloguePulled;

    /// <summary>
    /// Raised directly when already on the UI thread, otherwise posted there; photos tells
    /// listeners whether images came with the catalogue.
    /// </summary>
    public void NotifyCataloguePulled(bool photos = true)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            CataloguePulled?.Invoke(photos);
        }
        else
        {
            Dispatcher.UIThread.Post(() => CataloguePulled?.Invoke(photos));
        }
    }

    public int Pending { get; private set; }
    public bool IsRunning { get; private set; }
    public DateTime? LastOk => lastOk;
    public string? LastError => lastError;
    public bool ChargeOpen { get; set; }
    public string VersionNotice { get; private set; } = string.Empty;

    public string Status
    {
        get
        {
            if (IsRunning)
            {
                return Pending > 0 ? Tr.T("Sending {0} up...", Pending) : Tr.T("Syncing...");
            }

            return Describe(lastOk, lastError, Pending);
        }
    }

    private const int ErrorShownChars = 80;

    /// <summary>
    /// Joins its parts with " · ". In the untranslated wording, error "timeout", last good 14:05
    /// and 3 pending give "Sync failed: timeout · last good at 14:05 · 3 to send up"; no error, no
    /// success and nothing pending give an empty string.
    /// </summary>
    public static string Describe(DateTime? lastOk, string? lastError, int pending)
    {
        var line = string.Empty;
        if (lastError is not null)
        {
            line = Tr.T("Sync failed: {0}", Shorten(lastError));
            if (lastOk is not null)
            {
                line += " · " + Tr.T("last good at {0}", lastOk.Value.ToString("HH:mm"));
            }
        }
        else if (lastOk is not null)
        {
            line = Tr.T("Synced at {0}", lastOk.Value.ToString("HH:mm"));
        }

        if (pending > 0)
        {
            line += (line.Length > 0 ? " · " : string.Empty) + Tr.T("{0} to send up", pending);
        }

        return line;
    }

    private static string Shorten(string error)
    {
        var single = error.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces first; a 120-character error keeps its first 79 characters
        // plus the ellipsis, 80 in all.
        return single.Length <= ErrorShownChars ? single : single[..(ErrorShownChars - 1)] + "…";
    }

    public bool HasProblem => lastError is not null;
    public bool HasVersionNotice => VersionNotice.Length > 0;

    // Shown at once, from inside the tile that just noticed: it cannot
    // wait for the next shift tick, and putting it on the sync line would
    // bury it under "synced N ago".
    public void ShowVersionNotice(string message)
    {
        // A null message is stored as empty, which HasVersionNotice reads as no notice.
        VersionNotice = message ?? string.Empty;
        Publish();
    }

    public void DismissVersionNotice()
    {
        if (!HasVersionNotice)
        {
            return;
        }

        VersionNotice = string.Empty;
        Publish();
    }

    // A real judgement the Mobile never needed before: in the shift window
    // the whole support exchange is downloading updates, so here it only
    // warns — a cashier mid-sale cannot be taken off the till to be told.
    private void CheckVersion()
    {
        // Runs on every tick, so while the verdict stays Warn a dismissed notice returns a minute
        // later; other verdicts leave the notice as it is.
        var verdict = MinimumVersionCheck.Evaluate(firstOfSession: false, now: DateTime.Now);
        if (verdict != MinimumVersionVerdict.Warn)
        {
            return;
        }

        VersionNotice = MinimumVersionCheck.Message(verdict);
        Publish();
    }

    public void Start()
    {
        if (session is not null)
        {
            return;
        }

        session = new CancellationTokenSource();
        // A new session pulls photos again on its first full pass.
        imagesPending = true;
        _ = Loop(session.Token);
    }

    public void Stop()
    {
        // Cancelling ends the loop's delay and any push or pass holding this token; a Kick after
        // Stop runs with CancellationToken.None.
        session?.Cancel();
        session = null;
    }

    public async Task WaitIdleAsync()
    {
        // Returns once the gate is free at that moment; another run may take it straight after.
        await gate.WaitAsync();
        gate.Release();
    }

    /// <summary>
    /// Recounts pending sales, then pushes after two seconds; if the gate is busy that push only
    /// sets kicked.
    /// </summary>
    public void Kick() => _ = KickAsync(session?.Token ?? CancellationToken.None);

    private async Task KickAsync(CancellationToken ct)
    {
        await RefreshPendingAsync();
        await PushAsync(TimeSpan.FromSeconds(2), ct);
    }

    public Task RefreshPendingAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                // Any failure keeps the previous count.
                Pending = KioskSync.PendingSales();
            }
            catch
            {
                // the window is still closing; the next visit recounts
            }

            Publish();
        });
    }

    /// <summary>A button can wait for the answer; the app's loop cannot.</summary>
    public async Task<SyncOutcome?> SyncNowAsync(CancellationToken ct = default)
    {
        // Waits for the gate instead of giving up, so the result is only null when the pass itself
        // yields none; cancellation surfaces as OperationCanceledException.
        var run = await RunPassAsync(
            "sync now",
            wait: true,
            photos: false,
            () => KioskSync.RunLightAsync(Log, ct, checkTickets: true),
            ct);

        return run?.Outcome;
    }

    private async Task Loop(CancellationToken ct)
    {
        var nextFull = DateTime.Now + FirstFullAfter;
        var nextLight = DateTime.Now + FirstLightAfter;
        var nextRetry = DateTime.Now + RetryEvery;

        // Sales left from before Start go up at once instead of waiting for the first retry.
        await RefreshPendingAsync();
        if (Pending > 0)
        {
            await PushAsync(TimeSpan.Zero, ct);
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Tick, ct);
                CheckVersion();

                // From approach to end of charge the station shows the
                // totals and nothing may be fetched into it: a catalogue
                // pass replaces the whole database under the drawer and
                // burns the timeout cashiers are racing.
                if (ChargeOpen)
                {
                    continue;
                }

                var now = DateTime.Now;

                // Each tick does at most one thing, in this order: full pass, light pass, retry
                // push. A pass refused for a busy gate keeps its due time and is tried next tick,
                // but one that ran and failed still waits its full interval.
                if (now >= nextFull)
                {
                    if (await FullAsync(ct))
                    {
                        nextFull = now + FullEvery;
                        nextLight = now + lightEvery;
                    }

                    continue;
                }

                if (now >= nextLight)
                {
                    if (await LightAsync(ct))
                    {
                        nextLight = now + lightEvery;
                    }

                    continue;
                }

                // nextRetry moves before the push, so a push that finds the gate busy still waits
                // two more minutes.
                if (Pending > 0 && now >= nextRetry)
                {
                    nextRetry = now + RetryEvery;
                    await PushAsync(TimeSpan.Zero, ct);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop carries on at the next tick.
                Log("loop: " + ex.GetBaseException().Message);
            }
        }
    }

    private async Task PushAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, ct);
            }

            // A zero timeout never waits: the push already holding the gate will repeat because of
            // kicked.
            if (!await gate.WaitAsync(0, ct))
            {
                kicked = true;
                return;
            }

            try
            {
                do
                {
                    // Clearing the flag before pushing means a kick arriving during this round
                    // causes exactly one more.
                    kicked = false;
                    IsRunning = true;
                    Publish();

                    var outcome = await Task.Run(() => KioskSync.PushAsync(Log, ct), ct);
                    Record("push", outcome);

                    Pending = await Task.Run(KioskSync.PendingSales, ct);
                }
                while (kicked && !ct.IsCancellationRequested);
            }
            finally
            {
                IsRunning = false;
                gate.Release();
                Publish();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures outside the push outcome, such as the recount throwing, still reach the
            // status line.
            lastError = ex.GetBaseException().Message;
            Log("push: " + lastError);
            Publish();
        }
    }

    private async Task<bool> LightAsync(CancellationToken ct)
    {
        // No waiting, no photos flag, and no ticket check.
        var run = await RunPassAsync("light pass", false, false, () => KioskSync.RunLightAsync(Log, ct, false), ct);
        return run is not null;
    }

    private async Task<bool> FullAsync(CancellationToken ct)
    {
        // Captured before the pass so the flag is cleared only when this very pass asked for
        // images.
        var withPhotos = imagesPending;
        var run = await RunPassAsync(
            "full pass",
            false,
            withPhotos,
            async () =>
            {
                var full = await KioskSync.RunSavedAsync(Log, ct, pullImages: withPhotos);
                return full?.Outcome;
            },
            ct);
        if (run?.Outcome?.Ok == true && withPhotos)
        {
            imagesPending = false;
        }

        return run is not null;
    }

    // One pass at a time, and all of it under the gate: the catalogue fetch
    // is the longest of the three and writes the whole database, so a push
    // that slipped under it would land beside a catalogue its new sale may
    // not exist in yet.
    private async Task<PassRun?> RunPassAsync(
        string name,
        bool wait,
        bool photos,
        Func<Task<SyncOutcome?>> pass,
        CancellationToken ct)
    {
        // Waiting callers queue for the gate; the others get null, which the loop reads as not
        // run.
        if (wait)
        {
            await gate.WaitAsync(ct);
        }
        else if (!await gate.WaitAsync(0, ct))
        {
            return null;
        }

        try
        {
            IsRunning = true;
            Publish();

            SyncOutcome? outcome;
            try
            {
                // The cadence comes from the shop's settings, read before
                // the pass so the next pause is already the shop's words.
                outcome = await Task.Run(async () =>
                {
                    try
                    {
                        // Read before the pass but used by the loop only after it returns: a
                        // setting of 5 puts the next light pass 5 minutes after this one.
                        lightEvery = TimeSpan.FromMinutes(KioskSync.LightPassMinutes);
                    }
                    catch
                    {
                        // unread settings keep the cadence already in hand
                    }

                    return await pass();
                }, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips Record and the recount; the finally still releases the gate.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a failed outcome, recorded like one the pass returned.
                outcome = SyncOutcome.Failed(ex.GetBaseException().Message);
            }

            Record(name, outcome);

            Pending = await Task.Run(KioskSync.PendingSales, ct);
            // Listeners are told even when the outcome failed after the catalogue had landed.
            if (outcome?.CatalogueLanded == true)
            {
                NotifyCataloguePulled(photos);
            }

            return new PassRun(outcome);
        }
        finally
        {
            IsRunning = false;
            gate.Release();
            Publish();
        }
    }

    private void Record(string name, SyncOutcome? outcome)
    {
        // A pass with no outcome clears the error but does not move lastOk.
        if (outcome is null)
        {
            lastError = null;
            return;
        }

        if (outcome.Ok)
        {
            lastError = null;
            lastOk = DateTime.Now;
            Log(name + " finished: " + outcome.Operations + " operation(s) up" + (outcome.CatalogueLanded ? ", catalogue refreshed" : string.Empty));
        }
        else
        {
            lastError = outcome.Error ?? Tr.T("no detail");
            Log(name + " failed: " + lastError + (outcome.CatalogueLanded ? " (the catalogue had already landed)" : string.Empty));
        }
    }

    private static void Log(string line) => DeviceLog.Write("sync", line);

    /// <summary>
    /// Every state change goes through here so Changed is always raised on the UI thread.
    /// </summary>
    private void Publish()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Changed?.Invoke();
        }
        else
        {
            Dispatcher.UIThread.Post(() => Changed?.Invoke());
        }
    }

    /// <summary>
    /// Wrapping the outcome lets a null run (gate busy) differ from a run whose outcome was null.
    /// </summary>
    private sealed record PassRun(SyncOutcome? Outcome);
}
