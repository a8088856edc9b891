using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

/// <summary>The RTDS header's kind byte; version 1 carries files only.</summary>
public enum RtdsKind : byte { File = 1 }

/// <summary>Which way an RTDS payload flows between the two endpoints of a request.</summary>
public enum RtdsDirection : byte { SourceToTarget = 1, TargetToSource = 2 }

/// <summary>The code a data connection is reset with.</summary>
public enum RtdsErrorCode : long { Cancelled = 1, InvalidRequest = 2 }

/// <summary>
/// What the endpoint services need from the relay connection: control frames out, and data
/// connections for the RTDS payloads.
/// </summary>
public interface IRemoteTransport
{
    bool IsConnected { get; }
    void SendControl(JsonObject message);
    Task<IRemoteDataStream> OpenDataStreamAsync(RtdsHeader header, CancellationToken ct);
}

/// <summary>One RTDS: the header, then exactly Header.Length payload bytes one way.</summary>
public interface IRemoteDataStream : IAsyncDisposable
{
    RtdsHeader Header { get; }
    Task SendHeaderAsync(CancellationToken ct);
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct);
    /// <summary>0 once the peer has finished its side.</summary>
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct);
    Task CompleteWritesAsync(CancellationToken ct);
    void Abort(long errorCode);
}
