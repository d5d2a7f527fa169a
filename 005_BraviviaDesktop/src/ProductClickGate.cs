/*
 * Runs an action only when none is already running and 200 ms have passed since the last accepted
 * call, and returns whether it ran.
 */
using System;

namespace Bravivia.Desktop;

/// <summary>Pure acceptance rule for unintentional double clicks.</summary>
internal sealed class ProductClickGate {
    internal const long QuietMilliseconds = 200;
    private readonly Func<long> _clock;
    private long? _lastAccepted;
    private bool _running;

    public ProductClickGate(Func<long> clock = null) {
        _clock = clock ?? (() => Environment.TickCount64);
    }

    public bool TryRun(Action action) {
        var now = _clock();
        // If a call was accepted at 1000, a call at 1150 is refused and one at 1200 runs.
        if (_running || (_lastAccepted is { } last && now - last < QuietMilliseconds)) return false;
        _lastAccepted = now;
        _running = true;
        try { action(); return true; } finally { _running = false; }
    }
}
