using System;

namespace home_file_manager;

/// <summary>
/// Runs its action once when disposed, so a using block can undo a flag or an event subscription
/// even when the block throws.
/// </summary>
public sealed class Scoped : IDisposable
{
    private Action? _action;

    public Scoped(Action action)
    {
        _action = action;
    }

    public void Dispose()
    {
        // The action is dropped before it runs, so a second Dispose does nothing.
        var action = _action;
        _action = null;
        action?.Invoke();
    }
}
