using System.Text;

namespace RelayTerm.Remote;

/// <summary>
/// Splits a UTF-8 byte stream into lines on '\n', across reads. A line whose bytes, with its
/// newline, would pass maxLineBytes is dropped whole: nothing of it becomes a line.
/// </summary>
public sealed class NdjsonFramer(int maxLineBytes)
{
    private readonly MemoryStream _line = new();
    private bool _overflow;

    public void Feed(ReadOnlySpan<byte> data, Action<string> onLine)
    {
        while (data.Length > 0)
        {
            var newline = data.IndexOf((byte)'\n');
            var part = newline < 0 ? data : data[..newline];
            if (!_overflow && _line.Length + part.Length + 1 > maxLineBytes)
            {
                _overflow = true;
                _line.SetLength(0);
            }
            if (!_overflow) _line.Write(part);
            if (newline < 0) return;
            if (!_overflow) onLine(Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length));
            _line.SetLength(0);
            _overflow = false;
            data = data[(newline + 1)..];
        }
    }

    /// <summary>Hands on a last line that ended without its newline.</summary>
    public void Flush(Action<string> onLine)
    {
        if (!_overflow && _line.Length > 0) onLine(Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length));
        _line.SetLength(0);
        _overflow = false;
    }
}
