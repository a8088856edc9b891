/*
 * Reads and writes the relay wire formats and holds the local endpoint policy. JsonField pulls
 * typed values out of control messages without throwing and rejects the wrong JSON kinds.
 * ControlJson turns one object into one newline-terminated UTF-8 frame and back, capped at 512
 * KiB. RtdsHeader encodes and checks the fixed 48-byte header in front of a data stream, and
 * RelayUuid gives ids a single lowercase text form. EndpointPolicy keeps process-wide settings:
 * they are loaded lazily from a JSON file, changed under one lock, and shadowed field by field by
 * runtime overrides that are never written back.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

public static class JsonField
{
    /// <summary>
    /// Returns null both when the key is absent and when it maps to an object, an array or JSON
    /// null, so the typed readers below treat those cases alike.
    /// </summary>
    private static JsonValue? Value(JsonObject o, string key) {
        if (!o.TryGetPropertyValue(key, out var n)) return null;
        return n as JsonValue;
    }
    /// <summary>
    /// Only a JSON string yields text; a number or bool under the key gives null rather than being
    /// converted.
    /// </summary>
    public static string? String(JsonObject o, string key) =>
        Value(o, key) is { } v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// A present key holding a non-bool value also falls back; for example, the string "true" gives
    /// fallback.
    /// </summary>
    public static bool Bool(JsonObject o, string key, bool fallback = false) =>
        Boolean(o, key) ?? fallback;
    public static bool? Boolean(JsonObject o, string key) =>
        Value(o, key) is { } v && v.TryGetValue<bool>(out var b) ? b : null;
    /// <summary>Signed wire integer. Accepts any exact integral JSON number the parser stored in
    /// long/int/ulong/double (optionally fractionless, e.g. 1e0/1.0), rejects string, bool,
    /// null, missing, and non-integral/out-of-range decimals.</summary>
    public static long? Integer(JsonObject o, string key) {
        if (Value(o, key) is not { } v) return null;
        // bool is not a number; int→long widening must not be treated as bool.
        if (v.TryGetValue<bool>(out _)) return null;
        // A value stored as an exact integer returns here; any other value falls through to the
        // next width.
        if (v.TryGetValue<long>(out var i)) return i;
        if (v.TryGetValue<int>(out var i4)) return i4;
        // Covers values above long.MaxValue, which are rejected rather than wrapped to negatives.
        if (v.TryGetValue<ulong>(out var u)) return u > long.MaxValue ? null : (long)u;
        // The upper bound is strict because long.MaxValue converts to double as exactly 2^63,
        // which would overflow the cast. Math.Round(d) == d rejects fractions: 2.5 rounds to 2 and
        // gives null, while 3.0 gives 3.
        if (v.TryGetValue<double>(out var d) && double.IsFinite(d) && Math.Round(d) == d &&
            d >= long.MinValue && d < 9223372036854775808d) return (long)d;
        return null;
    }
    /// <summary>Unsigned wire integer, same dual policy as <see cref="Integer"/>. Negative values,
    /// bool, string, missing and non-exact decimals are rejected.</summary>
    public static ulong? UInt64(JsonObject o, string key) {
        if (Value(o, key) is not { } v) return null;
        if (v.TryGetValue<bool>(out _)) return null;
        // ulong is tried first so that values above long.MaxValue are kept. Signed results below
        // are accepted only when non-negative; for example, -1 gives null.
        if (v.TryGetValue<ulong>(out var u)) return u;
        if (v.TryGetValue<long>(out var i)) return i >= 0 ? (ulong)i : null;
        if (v.TryGetValue<int>(out var i4)) return i4 >= 0 ? (ulong)i4 : null;
        // 18446744073709551616d is 2^64, the first double past ulong.MaxValue, so the strict bound
        // keeps the cast in range.
        if (v.TryGetValue<double>(out var d) && double.IsFinite(d) && Math.Round(d) == d &&
            d >= 0 && d < 18446744073709551616d) return (ulong)d;
        return null;
    }
    /// <summary>
    /// A wrong JSON kind and a missing key both give null, matching the scalar readers.
    /// </summary>
    public static JsonObject? Object(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var n) ? n as JsonObject : null;
    public static JsonArray? Array(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var n) ? n as JsonArray : null;
    /// <summary>
    /// All or nothing: one non-string element, such as a number or null, makes the whole result
    /// null rather than being skipped. An empty array gives an empty list.
    /// </summary>
    public static List<string>? StringArray(JsonObject o, string key) {
        if (Array(o, key) is not { } a) return null;
        var list = new List<string>(a.Count);
        foreach (var n in a) {
            if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return null;
            list.Add(s);
        }
        return list;
    }
}

public static class ControlJson
{
    private static readonly JsonSerializerOptions SerializerOptions = new() {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static byte[] Encode(JsonObject o) {
        var json = o.ToJsonString(SerializerOptions);
        var raw = Encoding.UTF8.GetBytes(json);
        // The cap counts the trailing newline, so 524287 bytes of JSON is the largest message
        // accepted: 524287 + 1 = 524288 passes, and one more byte throws.
        if (raw.Length + 1 > 524288)
            throw RemoteProtocolException.InvalidControlFrame("Control message exceeds 512 KiB");
        var output = new byte[raw.Length + 1];
        Buffer.BlockCopy(raw, 0, output, 0, raw.Length);
        output[raw.Length] = (byte)'\n';
        return output;
    }

    public static JsonObject Decode(ReadOnlySpan<byte> data) {
        // The cap is checked against the bytes given before parsing, so oversized input never
        // reaches the parser.
        if (data.Length > 524288)
            throw RemoteProtocolException.InvalidControlFrame("Control message exceeds 512 KiB");
        try {
            // A top-level array, string or number parses fine but is refused. A JsonException from
            // bad syntax is rethrown as an invalid-control-frame error, while this inner throw
            // passes through unchanged.
            if (JsonNode.Parse(data.ToArray()) is not JsonObject o)
                throw RemoteProtocolException.InvalidControlFrame("Control frame must be one JSON object");
            return o;
        } catch (JsonException e) {
            throw RemoteProtocolException.InvalidControlFrame(e.Message);
        }
    }

    /// <summary>
    /// Swallows every failure, including size and shape errors. On false, obj is a fresh empty
    /// object, never null.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> data, out JsonObject obj) {
        try { obj = Decode(data); return true; }
        catch { obj = new JsonObject(); return false; }
    }
}

/// <summary>
/// Layout: bytes 0-3 magic, 4 version (1), 5 kind, 6 direction, 7 flags (1), 8-23 request id, 24-31
/// offset, 32-39 length, 40-47 reserved. All multi-byte numbers are big-endian.
/// </summary>
public readonly struct RtdsHeader : IEquatable<RtdsHeader>
{
    public const int ByteCount = 48;  // 24 header + 8 offset + 8 length + 8 reserved
    private static ReadOnlySpan<byte> Magic => "RTDS"u8;

    public Guid RequestId { get; }
    public RtdsKind Kind { get; }
    public RtdsDirection Direction { get; }
    public ulong Length { get; }
    public ulong Offset { get; }

    /// <summary>
    /// Does not validate: any kind, direction, length or offset can be built and encoded, and only
    /// Decode enforces the v1 rules.
    /// </summary>
    public RtdsHeader(Guid requestId, RtdsDirection direction, ulong length,
        RtdsKind kind = RtdsKind.File, ulong offset = 0) {
        RequestId = requestId;
        Kind = kind;
        Direction = direction;
        Length = length;
        Offset = offset;
    }

    public byte[] Encode() {
        var data = new byte[ByteCount];
        Magic.CopyTo(data);
        data[4] = 1;
        data[5] = (byte)Kind;
        data[6] = (byte)Direction;
        data[7] = 1;
        // bigEndian writes the id in RFC 4122 byte order, so the version nibble lands in header
        // byte 14 (offset 6 of the id), where Decode looks for it.
        if (!RequestId.TryWriteBytes(data.AsSpan(8, 16), bigEndian: true, out _))
            throw RemoteProtocolException.InvalidDataStream("Failed to encode request_id");
        WriteNetworkUInt64(data.AsSpan(24, 8), Offset);
        WriteNetworkUInt64(data.AsSpan(32, 8), Length);
        // The reserved word is always written as zero, which Decode requires.
        WriteNetworkUInt64(data.AsSpan(40, 8), 0);
        return data;
    }

    public static RtdsHeader Decode(ReadOnlySpan<byte> data) {
        if (data.Length != ByteCount)
            throw RemoteProtocolException.InvalidDataStream("RTDS header must be exactly 48 bytes");
        // Magic, version and flags are checked before kind and direction, so a stream that is not
        // RTDS at all reports this error first.
        if (!data[..4].SequenceEqual(Magic) || data[4] != 1 || data[7] != 1)
            throw RemoteProtocolException.InvalidDataStream("Invalid RTDS magic, version, or flags");
        // Casting an unknown byte to the enum never fails, so the explicit checks below are what
        // reject values outside the defined members.
        var kind = (RtdsKind)data[5];
        var direction = (RtdsDirection)data[6];
        if (kind != RtdsKind.File) throw RemoteProtocolException.InvalidDataStream("Unsupported RTDS kind");
        if (direction is not (RtdsDirection.SourceToTarget or RtdsDirection.TargetToSource))
            throw RemoteProtocolException.InvalidDataStream("Unsupported RTDS direction");
        var raw = data.Slice(8, 16);
        if (!IsRfc4122(raw))
            throw RemoteProtocolException.InvalidDataStream("RTDS request_id is not an RFC 4122 UUID");
        var id = new Guid(raw, bigEndian: true);
        var offset = ReadNetworkUInt64(data.Slice(24, 8));
        var length = ReadNetworkUInt64(data.Slice(32, 8));
        var reserved = ReadNetworkUInt64(data.Slice(40, 8));
        // Encode writes whatever Offset holds, so only headers built with the default offset of 0
        // round-trip through Decode.
        if (offset != 0 || reserved != 0)
            throw RemoteProtocolException.InvalidDataStream("RTDS v1 offset and reserved must be zero");
        // The v1 wire cap is 4 GiB.
        if (length > 4294967296UL)
            throw RemoteProtocolException.InvalidDataStream("RTDS stream exceeds the 4 GiB wire limit");
        // Length may equal exactly 4294967296; the returned header always carries offset 0.
        return new RtdsHeader(id, direction, length, kind, offset);
    }

    /// <summary>
    /// Checks the RFC 4122 variant (the top two bits of byte 8 are 10) and a version of 1-5 (the
    /// high nibble of byte 6). For example, byte 6 = 0x4F with byte 8 = 0xA3 passes as version 4,
    /// but byte 8 = 0xC3 fails because its top bits are 11.
    /// </summary>
    private static bool IsRfc4122(ReadOnlySpan<byte> raw) {
        if ((raw[8] & 0b1100_0000) != 0b1000_0000) return false;
        var v = raw[6] >> 4;
        return v is >= 1 and <= 5;
    }

    /// <summary>
    /// Fills from index 7 down, so the most significant byte comes first; for example, 0x0102 gives
    /// 00 00 00 00 00 00 01 02.
    /// </summary>
    private static void WriteNetworkUInt64(Span<byte> dst, ulong value) {
        for (var i = 7; i >= 0; i--) {
            dst[i] = (byte)(value & 0xff);
            value >>= 8;
        }
    }

    /// <summary>
    /// The inverse of WriteNetworkUInt64: each step shifts the total left by one byte and ors in
    /// the next, so byte 0 ends up most significant.
    /// </summary>
    private static ulong ReadNetworkUInt64(ReadOnlySpan<byte> src) {
        ulong value = 0;
        for (var i = 0; i < 8; i++) value = value << 8 | src[i];
        return value;
    }

    public bool Equals(RtdsHeader other) =>
        RequestId == other.RequestId && Kind == other.Kind && Direction == other.Direction &&
        Length == other.Length && Offset == other.Offset;

    public override bool Equals(object? obj) => obj is RtdsHeader other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(RequestId, Kind, Direction, Length, Offset);
}

public static class RelayUuid
{
    /// <summary>
    /// Produces the 36-character lowercase form, the only text form that Parse accepts.
    /// </summary>
    public static string ToRelayString(this Guid id) =>
        id.ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant();

    /// <summary>
    /// Returns null for anything but the canonical form with an RFC 4122 variant and a version of
    /// 1-5, using the same bit test as RtdsHeader on the big-endian bytes. Braces or missing
    /// hyphens fail the length or the "D" format.
    /// </summary>
    public static Guid? Parse(string? value) {
        if (value is null || value.Length != 36) return null;
        // Uppercase hex is non-canonical and must be rejected (Guid.TryParse is
        // case-insensitive, so it would otherwise accept "7A10...").
        if (value != value.ToLowerInvariant()) return null;
        if (!Guid.TryParseExact(value, "D", out var guid)) return null;
        Span<byte> raw = stackalloc byte[16];
        if (!guid.TryWriteBytes(raw, bigEndian: true, out _)) return null;
        if ((raw[8] & 0b1100_0000) != 0b1000_0000) return null;
        var version = raw[6] >> 4;
        return version is >= 1 and <= 5 ? guid : null;
    }

    /// <summary>
    /// A missing or non-string field gives null, the same as a malformed id.
    /// </summary>
    public static Guid? Parse(JsonObject o, string key) => Parse(JsonField.String(o, key));
    public static Guid New() => Guid.NewGuid();
}

/// <summary>
/// Each field has two layers: a persisted value cached in _stored, and an optional runtime override
/// that wins when it is non-null. Setters of persisted fields take Gate. The Overridden flags tell
/// which layer is in effect, and the Stored properties show only the persisted layer.
/// </summary>
public static class EndpointPolicy
{
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first successful load, and null after a failed read. While it is null, every
    /// later access retries the file and Persist refuses to write.
    /// </summary>
    private static Stored? _stored;
    private static bool? _runtimeAllowExec;
    private static string[]? _runtimeRoots;
    private static bool? _runtimeAllowDelete;
    private static ulong? _runtimeMaxFileSize;
    private static HashSet<string>? _runtimeTrustedSources;
    /// <summary>Test-only hook to redirect persistence away from %AppData%.</summary>
    internal static string? StoragePathForTesting { get; set; }

    /// <summary>Test-only: force a reload on next access and clear all runtime overrides.</summary>
    internal static void ReloadForTesting() {
        lock (Gate) {
            _stored = null;
            _runtimeAllowExec = null;
            _runtimeRoots = null;
            _runtimeAllowDelete = null;
            _runtimeMaxFileSize = null;
            _runtimeTrustedSources = null;
        }
    }

    /// <summary>
    /// When no override path is set, each access creates the RelayTerm folder under the roaming
    /// application data folder.
    /// </summary>
    private static string FilePath {
        get {
            if (StoragePathForTesting is not null) return StoragePathForTesting;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RelayTerm");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "endpoint-policy.json");
        }
    }

    /// <summary>
    /// The first successful call caches the object, and the setters mutate that same cached
    /// instance before saving. A file holding JSON null deserializes to null and is replaced by
    /// cached defaults.
    /// </summary>
    private static Stored Load() {
        lock (Gate) {
            if (_stored is not null) return _stored;
            try {
                var path = FilePath;
                _stored = File.Exists(path)
                    ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) ?? new Stored()
                    : new Stored();
            } catch {
                // A file that is locked or malformed is not cached as defaults: the next access
                // reads it again, and no save writes the defaults over it.
                return new Stored();
            }
            return _stored;
        }
    }

    /// <summary>Atomically replace the policy file; return false (and the error) if the write cannot
    /// complete, in which case the on-disk value is unchanged (temp file + move-over survives a
    /// crash mid-write).</summary>
    private static bool Persist(Stored policy, out string error) {
        // A file that exists but could not be read (nothing cached) is not written over.
        if (_stored is null) { error = "策略文件无法读取。"; return false; }
        // Tracks the temp file so that finally can remove it after any failure; after a successful
        // move, that path no longer exists and the delete does nothing.
        string? tmp = null;
        try {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Same directory as the final file so the move below stays on one volume.
            tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(policy, new JsonSerializerOptions { WriteIndented = true });
            // CreateNew fails instead of reusing an existing file, and flushToDisk pushes the
            // bytes to storage before the move makes them visible.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                fs.Write(bytes);
                fs.Flush(flushToDisk: true);
            }
            // Replaces an existing file atomically, so no half-written policy is left behind.
            File.Move(tmp, path, overwrite: true);
            error = "";
            return true;
        } catch (Exception e) {
            error = e.Message;
            return false;
        } finally {
            if (tmp is not null) {
                try { File.Delete(tmp); } catch { }
            }
        }
    }

    private static void Save() {
        lock (Gate) {
            // The result is discarded: the setters that use this keep the in-memory change even
            // when the write fails. While the file can't be read, nothing is cached to write.
            if (_stored is not null) Persist(_stored, out _);
        }
    }

    /// <summary>Adds a source to the persistent trust list and durably persists it. The in-memory
    /// set only changes after the write succeeds; if persistence fails, nothing is added in memory
    /// either. Returns false (with a reason) on any failure.</summary>
    public static bool TryAddTrustedSource(string source, out string error) {
        lock (Gate) {
            error = "";
            // The getter prefers a runtime override, so an entry added to the persisted list would
            // not show while one is set.
            if (TrustedSourcesOverridden) {
                error = "信任来源由运行时覆盖，不能扩大覆盖名单。";
                return false;
            }
            if (string.IsNullOrWhiteSpace(source)) { error = "来源 ID 为空。"; return false; }
            // Mutate a copy: in-memory state must not end up with the value until persist
            // succeeds. Refresh the cache separately after a durable write.
            var snapshot = JsonSerializer.Deserialize<Stored>(JsonSerializer.Serialize(Load()))!;
            // Appending and then calling Distinct makes a repeated add leave the content
            // unchanged, though the file is still rewritten. The list stays sorted by ordinal
            // comparison: adding "b" to ["a","c"] stores ["a","b","c"].
            snapshot.TrustedSources = snapshot.TrustedSources
                .Append(source).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
            if (!Persist(snapshot, out error)) return false;
            // The cache is swapped only after the durable write, so a failed persist leaves both
            // disk and memory as they were.
            _stored = snapshot;
            return true;
        }
    }

    public static bool AllowExec {
        // Reads take no lock. Once an override is set, the setter changes only the persisted
        // layer, which this getter no longer returns.
        get => _runtimeAllowExec ?? Load().AllowExec;
        set { lock (Gate) { Load().AllowExec = value; Save(); } }
    }

    public static IReadOnlyList<string> AllowedRoots {
        // An override list is used as given (normalized, but neither deduplicated nor sorted),
        // while the stored list is the one the setter cleaned.
        get => (IReadOnlyList<string>?)_runtimeRoots ?? Load().AllowedRoots;
        set {
            // Entries that SafePath.TryNormalize rejects are dropped. Duplicates that differ only
            // in case collapse to the first one in input order, and the result is sorted
            // case-insensitively.
            var normalized = value.Select(SafePath.TryNormalize)
                .Where(p => p is not null).Select(p => p!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            lock (Gate) { Load().AllowedRoots = normalized; Save(); }
        }
    }

    public static bool AllowSyncDelete {
        get => _runtimeAllowDelete ?? Load().AllowSyncDelete;
        set { lock (Gate) { Load().AllowSyncDelete = value; Save(); } }
    }

    public static ulong MaxFileSize {
        get {
            // 0 means unset and becomes 1 GiB; any other value is clamped to 1..4294967296, the
            // same 4 GiB cap that RtdsHeader.Decode enforces. For example, 5 GiB reads back as
            // 4294967296.
            var value = (_runtimeMaxFileSize ?? Load().MaxFileSize);
            if (value == 0) value = 1073741824UL;
            return Math.Min(Math.Max(value, 1), 4294967296UL);
        }
        set { lock (Gate) { Load().MaxFileSize = value; Save(); } }
    }

    public static IReadOnlySet<string> TrustedSources {
        // Returns a fresh set on every read, so callers can modify it without touching policy
        // state.
        get { lock (Gate) return new HashSet<string>((IEnumerable<string>?)_runtimeTrustedSources ?? Load().TrustedSources, StringComparer.Ordinal); }
        // Unlike the bool setters, a failed write throws IOException and leaves memory unchanged.
        set {
            lock (Gate) {
                // Copy-mutate-persist: in-memory reads must not see the new set until it is
                // actually on disk.
                var snapshot = JsonSerializer.Deserialize<Stored>(JsonSerializer.Serialize(Load()))!;
                // Sorted by ordinal comparison for a stable file order; duplicates are not removed
                // here.
                snapshot.TrustedSources = value.OrderBy(s => s, StringComparer.Ordinal).ToList();
                if (!Persist(snapshot, out var persistError)) throw new IOException(persistError);
                _stored = snapshot;
            }
        }
    }

    public static string[] AdvertisedCapabilities =>
        ["pty", "exec.v1", "data-stream.v1", "file.v1", "sync.v1"];

    public static bool AllowExecOverridden => _runtimeAllowExec is not null;
    public static bool AllowSyncDeleteOverridden => _runtimeAllowDelete is not null;
    public static bool AllowedRootsOverridden => _runtimeRoots is not null;
    public static bool TrustedSourcesOverridden => _runtimeTrustedSources is not null;
    public static bool MaxFileSizeOverridden => _runtimeMaxFileSize is not null;
    public static bool AnyOverridden =>
        AllowExecOverridden || AllowSyncDeleteOverridden || AllowedRootsOverridden ||
        TrustedSourcesOverridden || MaxFileSizeOverridden;

    /// <summary>
    /// These ignore overrides and report only what the policy file holds; the list forms are
    /// copies.
    /// </summary>
    public static bool StoredAllowExec => Load().AllowExec;
    public static bool StoredAllowSyncDelete => Load().AllowSyncDelete;
    public static IReadOnlyList<string> StoredAllowedRoots => Load().AllowedRoots.ToArray();
    public static IReadOnlyList<string> StoredTrustedSources => Load().TrustedSources.ToArray();

    /// <summary>
    /// Splits on newline, carriage return, comma and semicolon, trims each part, and keeps first
    /// occurrences: "a, b;;a\n" gives ["a","b"]. Null input yields an empty array.
    /// </summary>
    public static string[] ParseIdList(string raw) =>
        (raw ?? "").Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim()).Where(part => part.Length > 0)
            .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>Apply explicit runtime overrides that are never persisted. Omitted values continue
    /// to use the persisted policy.</summary>
    public static void UseRuntimeOverrides(
        IEnumerable<string>? allowedRoots = null, IEnumerable<string>? trustedSources = null,
        bool? allowExec = null, bool? allowSyncDelete = null, ulong? maxFileSize = null) {
        // Each argument is independent: null leaves that field's existing override in place, so
        // repeated calls can add or replace overrides but never clear one.
        if (allowedRoots is not null)
            _runtimeRoots = allowedRoots.Select(SafePath.TryNormalize).Where(p => p is not null).Select(p => p!).ToArray();
        if (trustedSources is not null) _runtimeTrustedSources = new HashSet<string>(trustedSources, StringComparer.Ordinal);
        if (allowExec is not null) _runtimeAllowExec = allowExec;
        if (allowSyncDelete is not null) _runtimeAllowDelete = allowSyncDelete;
        if (maxFileSize is not null) _runtimeMaxFileSize = maxFileSize;
    }

    public const string EnvAllowExec = "RELAYTERM_ALLOW_EXEC";
    public const string EnvAllowSyncDelete = "RELAYTERM_ALLOW_SYNC_DELETE";
    public const string EnvAllowedRoots = "RELAYTERM_ALLOWED_ROOTS";
    public const string EnvTrustedSources = "RELAYTERM_TRUSTED_SOURCES";
    public const string EnvMaxFileSize = "RELAYTERM_MAX_FILE_SIZE";

    /// <summary>Process-env runtime overrides: these win for the corresponding field when set and
    /// are never persisted. A value that is blank or holds only separators counts as unset.</summary>
    internal static IEnumerable<string>? Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { } raw &&
        raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } parts
            ? parts
            : null;

    public static void ApplyEnvironmentOverrides() {
        // A non-blank value that is not one of the listed spellings sets the override to false
        // rather than leaving it unset; "0", "no" and "Yes" all give false. A blank value gives no
        // override.
        static bool? Flag(string name) =>
            Environment.GetEnvironmentVariable(name) is { } raw && !string.IsNullOrWhiteSpace(raw)
                ? raw.Trim() is "1" or "true" or "TRUE" or "True" or "yes"
                : null;
        var max = Environment.GetEnvironmentVariable(EnvMaxFileSize);
        ulong? maxOverride = null;
        // An unparsable or negative size is ignored, which leaves the persisted value in force.
        // "0" parses and then reads as 1 GiB through MaxFileSize.
        if (!string.IsNullOrWhiteSpace(max) && ulong.TryParse(max.Trim(), out var parsedMax))
            maxOverride = parsedMax;
        // Lists split only on ';' here, unlike ParseIdList: "a; ;b" yields two entries, and " ; "
        // counts as unset.
        UseRuntimeOverrides(
            allowedRoots: Env(EnvAllowedRoots),
            trustedSources: Env(EnvTrustedSources),
            allowExec: Flag(EnvAllowExec), allowSyncDelete: Flag(EnvAllowSyncDelete),
            maxFileSize: maxOverride);
    }

    /// <summary>
    /// The shape of the policy file, serialized with default property names. A new instance holds
    /// the defaults used when the file is missing or unreadable.
    /// </summary>
    private sealed class Stored
    {
        public bool AllowExec { get; set; }
        public bool AllowSyncDelete { get; set; }
        public List<string> AllowedRoots { get; set; } = new();
        public ulong MaxFileSize { get; set; } = 1073741824UL;
        public List<string> TrustedSources { get; set; } = new();
    }
}
