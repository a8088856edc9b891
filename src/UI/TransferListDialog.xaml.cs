/*
 * Shows transfer progress from a TransferMonitor in a window. Every 400 ms it polls the monitor's
 * snapshots and mirrors them into an observable collection bound to the list. Rows are paired with
 * snapshots by index and updated in place, and surplus rows are removed. Each Row raises a change
 * notification only when a value really differs. The timer stops when the window closes, and the
 * clear action empties the monitor and redraws at once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RelayTerm.Remote;

namespace RelayTerm.UI;

public partial class TransferListDialog : Window
{
    private readonly TransferMonitor _monitor;
    private readonly ObservableCollection<Row> _rows = new();
    private readonly System.Windows.Threading.DispatcherTimer _refresh;

    public TransferListDialog(TransferMonitor monitor)
    {
        _monitor = monitor;
        InitializeComponent();
        TransferList.ItemsSource = _rows;

        _refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _refresh.Tick += (_, _) => Redraw();
        _refresh.Start();
        // Without this, the running timer would keep calling Redraw and keep the dialog referenced
        // after it closes.
        Closed += (_, _) => _refresh.Stop();
        // Draws once right away, so the list isn't empty for the first 400 ms.
        Redraw();
    }

    private void Redraw()
    {
        var snapshots = _monitor.Rows();
        // Update rows in place so the ProgressBar animates smoothly instead of
        // being rebuilt on every tick.
        for (int i = 0; i < snapshots.Count; i++)
        {
            // Pairing is by position, so a row shows whichever snapshot now sits at its index.
            if (i < _rows.Count)
                Fill(_rows[i], snapshots[i]);
            else
                _rows.Add(ToRow(snapshots[i]));
        }
        while (_rows.Count > snapshots.Count)
            _rows.RemoveAt(_rows.Count - 1);

        int active = snapshots.Count(r => r.IsActive);
        TitleText.Text = active > 0 ? $"传输 — {active} 项进行中" : "传输";
        SubtitleText.Text = snapshots.Count == 0
            ? "还没有任何传输。relaycp / relaysync 以及对端发起的传输都会出现在这里。"
            : "relaycp / relaysync 的进度，以及对端发起、往本机写入的传输。";
    }

    private Row ToRow(TransferSnapshot snapshot)
    {
        var row = new Row();
        Fill(row, snapshot);
        return row;
    }

    private void Fill(Row row, TransferSnapshot snapshot)
    {
        // Any state other than active or done is shown as a failure, labelled with its error code
        // when there is one. The brush keys name resources that FindResource looks up, and it
        // throws if a key is missing.
        var (stateText, brushKey) = snapshot.State switch
        {
            "active" => ("进行中", "Accent"),
            "done" => ("完成", "StatusGreen"),
            _ => (string.IsNullOrEmpty(snapshot.Code) ? "失败" : snapshot.Code, "StatusRed"),
        };

        // A sync shows done/total file counts, with the deleted count appended when both are
        // non-zero. With no total it shows only the deleted count, and otherwise a generic
        // directory-sync label. Other kinds show transferred bytes over total bytes.
        var detail = snapshot.Kind == "sync"
            ? $"{(snapshot.FilesTotal > 0 ? $"{snapshot.FilesDone}/{snapshot.FilesTotal} 个文件" : snapshot.FilesDeleted > 0 ? $"已删除 {snapshot.FilesDeleted} 个" : "目录同步")}{(snapshot.FilesTotal > 0 && snapshot.FilesDeleted > 0 ? $"，已删除 {snapshot.FilesDeleted} 个" : "")}"
            : $"{Bytes(snapshot.Bytes)} / {Bytes(snapshot.Total)}";
        if (snapshot.LocalPath.Length > 0) detail += $"　本地 {snapshot.LocalPath}";
        // The start time is converted from UTC to the local clock.
        detail += $"　{snapshot.StartedUtc.ToLocalTime():HH:mm:ss}";

        row.Set(snapshot.Describe(), detail, stateText, snapshot.Percent, (Brush)FindResource(brushKey));
    }

    /// <summary>
    /// Picks the unit by powers of 1024: 1536 gives "1.5 KB" and 5 GiB gives "5.00 GB". Only GB
    /// uses two decimals.
    /// </summary>
    private static string Bytes(ulong value) => value switch
    {
        < 1024UL => $"{value} B",
        < 1024UL * 1024 => $"{value / 1024.0:F1} KB",
        < 1024UL * 1024 * 1024 => $"{value / (1024.0 * 1024):F1} MB",
        _ => $"{value / (1024.0 * 1024 * 1024):F2} GB",
    };

    private void OnClear(object sender, RoutedEventArgs e) { _monitor.Clear(); Redraw(); }

    public sealed class Row : INotifyPropertyChanged
    {
        public string Headline { get; private set; } = "";
        public string Detail { get; private set; } = "";
        public string StateText { get; private set; } = "";
        public double Percent { get; private set; }
        public Brush? StateBrush { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Set(string headline, string detail, string stateText, double percent, Brush brush)
        {
            // Skips the update when nothing changed, so bindings aren't refreshed on every tick.
            // Percent is compared within 0.0001, and the brush by reference.
            if (headline == Headline && detail == Detail && stateText == StateText
                && Math.Abs(percent - Percent) < 0.0001 && ReferenceEquals(brush, StateBrush))
                return;
            Headline = headline;
            Detail = detail;
            StateText = stateText;
            Percent = percent;
            StateBrush = brush;
            // An empty property name tells WPF bindings that every property changed, so one event
            // refreshes the whole row.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
