using RelayTerm.Net;

namespace RelayTerm.Services;

public enum PathValidationStart { Started, Busy, Offline }

/// <summary>
/// One pending check that a folder exists on the agent: it is resolved by the next "list" result
/// for its path, or failed with a reason when the connection changes or the dialog closes.
/// </summary>
public sealed class PathValidationCoordinator
{
    private string? _path;
    private Action<bool, string>? _onResult;

    public bool HasPending => _onResult is not null;

    public void Begin(string path, Action<bool, string> onResult)
    {
        _path = path;
        _onResult = onResult;
    }

    /// <summary>True when the result resolved the pending validation.</summary>
    public bool TryConsume(FsResult result)
    {
        if (_onResult is not { } onResult || result.Op != "list" || result.Path != _path) return false;
        _path = null;
        _onResult = null;
        onResult(result.Success, result.Success ? "" : result.Error);
        return true;
    }

    public void Fail(string reason)
    {
        if (_onResult is not { } onResult) return;
        _path = null;
        _onResult = null;
        onResult(false, reason);
    }
}
