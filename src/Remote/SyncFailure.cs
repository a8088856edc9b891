/*
 * Exception that carries a sync error code and an optional detail. Its message is "code: detail",
 * or just the code when the detail is empty.
 */
using System;

namespace RelayTerm.Remote;

/// <summary>A fail-closed sync failure carrying the wire error code relaySync reports verbatim.</summary>
public sealed class SyncFailure : Exception
{
    public string Code { get; }
    public string Detail { get; }

    public SyncFailure(string code, string detail = "")
        : base(detail.Length > 0 ? $"{code}: {detail}" : code)
    {
        Code = code;
        Detail = detail;
    }
}
