/*
 * Carries protocol failures as one exception type tagged with a kind, so handlers can branch on
 * Kind rather than on message text. The factories pair each kind with a message supplied by the
 * caller, except Disconnected, whose message is fixed.
 */
using System;

namespace RelayTerm.Remote;

public sealed class RemoteProtocolException : Exception
{
    public RemoteProtocolErrorKind Kind { get; }
    public RemoteProtocolException(RemoteProtocolErrorKind kind, string message) : base(message) {
        Kind = kind;
    }

    public static RemoteProtocolException InvalidControlFrame(string m) =>
        new(RemoteProtocolErrorKind.InvalidControlFrame, m);
    public static RemoteProtocolException InvalidRequest(string m) =>
        new(RemoteProtocolErrorKind.InvalidRequest, m);
    public static RemoteProtocolException InvalidDataStream(string m) =>
        new(RemoteProtocolErrorKind.InvalidDataStream, m);
    public static RemoteProtocolException Disconnected() =>
        new(RemoteProtocolErrorKind.Disconnected, "Relay connection is not available");
}

public enum RemoteProtocolErrorKind { InvalidControlFrame, InvalidRequest, InvalidDataStream, Disconnected }
