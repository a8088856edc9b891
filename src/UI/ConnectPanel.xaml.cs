/*
 * Runs a dialog that collects a pair code, nickname, working directory and environment variables
 * in one of three modes, reaching a remote agent only through callbacks the owner assigns. OnPair
 * saves settings, starts a 10-second timeout and invokes RequestPair, and the owner answers with
 * PairSucceeded, PairFailed or RestoreConnection. These set _isPaired, which gates almost every
 * handler, and increment _connectionRevision. Once paired, RequestSessions and BrowseDirectory ask
 * for the session list and directory listings, which come back through UpdateSessions and
 * HandleDirectoryResult. Those feed DirectoryPolicy to pick a default path and flag directories
 * that others occupy. Confirm checks the path format, optionally waits for the asynchronous
 * ValidatePath, then fills the public result properties and closes with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RelayTerm.Models;
using RelayTerm.Net;
using RelayTerm.Services;

namespace RelayTerm.UI;

/// <summary>
/// NewHost pairs from a typed code. NewSession starts from an existing connection with the code
/// read-only. EditSession shows a fixed path, hides the directory tree and leaves only the
/// environment variables editable.
/// </summary>
public enum ConnectPanelMode { NewHost, NewSession, EditSession }

public partial class ConnectPanel : Window
{
    private readonly ConnectPanelMode _mode;
    private readonly AppSettings _settings;
    private readonly EnvVarStore _envStore;
    private bool _isPaired;
    private bool _isPairing;
    /// <summary>
    /// Incremented on every pair attempt, success and failure, so a path-validation callback can
    /// tell it belongs to an earlier connection and drop its result.
    /// </summary>
    private int _connectionRevision;
    private DispatcherTimer? _pairTimer;
    /// <summary>
    /// Recorded by PairSucceeded; in NewHost mode RestoreConnection re-pairs only when both still
    /// match the current machine and typed code.
    /// </summary>
    private string _pairedMachineId = "";
    private string _pairedCode = "";
    private string _machineId;
    private string _agentOs;
    private string _browsePath = "";
    private string _homeDirectory = "";
    /// <summary>
    /// Pending directory listings keyed by exact path. A result whose path does not match a key
    /// ordinally is ignored.
    /// </summary>
    private readonly Dictionary<string, DirNode> _directoryRequests = new(StringComparer.Ordinal);
    private DispatcherTimer? _directoryTimer;
    private readonly ObservableCollection<DirNode> _directories = [];
    /// <summary>
    /// Last path filled in without user action; OnCwdLostFocus treats any text differing from it as
    /// the user's own choice.
    /// </summary>
    private string _automaticDirectory = "";
    /// <summary>
    /// Becomes true only when UpdateSessions delivers the session list; until then Confirm stays
    /// disabled outside EditSession.
    /// </summary>
    private bool _occupancyReady;
    private bool _selectDefaultWhenReady = true;
    private List<PtyInfo> _sessions = [];
    /// <summary>
    /// Child paths of the home listing, used as extra default candidates; null until the home
    /// directory's listing arrives.
    /// </summary>
    private List<string>? _homeCandidates;

    public string ControllerId { get; set; } = "";
    public Action? RequestSessions;
    public bool DirectoryExplicitlySelected { get; private set; }
    /// <summary>
    /// Built anew on each access, so it always reflects the current home directory, OS and ids.
    /// </summary>
    private SessionDirectoryPolicy DirectoryPolicy => new(_homeDirectory, _agentOs, ClientIdentity.Id, ControllerId);
    private bool _envExpanded;
    public ObservableCollection<EnvVar> EnvVars { get; } = [];

    public string PairCode { get; private set; } = "";
    public string Nickname { get; private set; } = "";
    public string Cwd { get; private set; } = "";
    public string? EnvCommands { get; private set; }
    public ConnectPanelMode Mode => _mode;

    /// <summary>
    /// Returns whether the listing request was sent; false or a missing handler rolls the request
    /// back.
    /// </summary>
    public Func<string, bool>? RequestDirectory;
    public Action<string, string>? RequestPair;
    /// <summary>
    /// Takes the path and a completion callback (success flag, failure reason) and reports whether
    /// the check could start.
    /// </summary>
    public Func<string, Action<bool, string?>, PathValidationStart>? ValidatePath;

    public ConnectPanel(ConnectPanelMode mode, AppSettings settings, EnvVarStore envStore,
        string code = "", string cwdOrHome = "", string agentOs = "", string machineId = "",
        bool connectionReady = true, string homeDirectory = "", bool directoryExplicitlySelected = false)
    {
        _mode = mode;
        DirectoryExplicitlySelected = directoryExplicitlySelected;
        _selectDefaultWhenReady = !directoryExplicitlySelected;
        _settings = settings;
        _envStore = envStore;
        _machineId = machineId;
        _agentOs = agentOs;
        // An empty homeDirectory falls back to cwdOrHome, e.g. homeDirectory "" with cwdOrHome
        // "/srv/app" gives a home of "/srv/app".
        _homeDirectory = homeDirectory.Length > 0 ? homeDirectory : cwdOrHome;
        _automaticDirectory = cwdOrHome;
        InitializeComponent();
        EnvList.ItemsSource = EnvVars;
        DirectoryTree.ItemsSource = _directories;
        // Typing, deleting, cut, paste, undo and paste via the clipboard all mark the path as
        // user-chosen, so later session or listing updates stop overwriting it.
        CwdInput.PreviewTextInput += (_, _) => MarkDirectoryEdited();
        CwdInput.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Delete or Key.Back
                || (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                    && e.Key is Key.X or Key.V or Key.Z))
            {
                MarkDirectoryEdited();
            }
        };
        DataObject.AddPastingHandler(CwdInput, (_, _) => MarkDirectoryEdited());

        CodeInput.Text = code;
        NicknameInput.Text = string.IsNullOrEmpty(_settings.LastNickname) ? Environment.UserName : _settings.LastNickname;

        switch (_mode)
        {
            case ConnectPanelMode.NewHost:
                Title = "添加受控端";
                _isPaired = false;
                // Any id or OS passed in is discarded, so saved variables and path rules wait for
                // a fresh pairing.
                _machineId = "";
                _agentOs = "";
                CwdInput.ToolTip = "连接成功后加载工作目录";
                SetCwdEditable(false);
                ConfirmButton.IsEnabled = false;
                UpdatePairButton();
                break;
            case ConnectPanelMode.NewSession:
                Title = "添加新的本机会话";
                // connectionReady decides whether the session fields start enabled and the Loaded
                // handler below begins loading.
                _isPaired = connectionReady;
                CodeInput.IsReadOnly = true;
                CodeInput.Foreground = (Brush)FindResource("TextHint");
                PairButton.Visibility = Visibility.Collapsed;
                CwdInput.Text = cwdOrHome;
                UpdatePathPlaceholder();
                break;
            case ConnectPanelMode.EditSession:
                Title = "编辑会话";
                _isPaired = connectionReady;
                PairButton.Visibility = Visibility.Collapsed;
                NicknameRow.Visibility = Visibility.Collapsed;
                CwdInput.Text = cwdOrHome;
                CwdInput.IsReadOnly = true;
                CwdInput.Foreground = (Brush)FindResource("TextHint");
                ConfirmButton.Content = "保存";
                _envExpanded = true;
                EnvListBorder.Visibility = Visibility.Visible;
                break;
        }

        SetSessionFieldsEnabled(_isPaired);
        LoadSavedEnvVars();
        UpdateEnvHeader();

        Loaded += (_, _) =>
        {
            // Focus goes to the code while unpaired and to the path once paired; EditSession sets
            // neither because its path is read-only.
            if (!_isPaired)
                CodeInput.Focus();
            else if (_mode != ConnectPanelMode.EditSession)
                CwdInput.Focus();
        };
        // Clean up dispatcher resources if the window is closed externally
        // (owner close, etc.) rather than through the dialog buttons.
        Closed += (_, _) =>
        {
            StopPairTimer();
            StopDirectoryTimer();
        };
        // Already paired when the window was created: request sessions and
        // browse the home directory once the window has loaded.
        Loaded += (_, _) =>
        {
            if (!_isPaired || _mode == ConnectPanelMode.EditSession) return;
            // Confirm waits for the session list, which UpdateSessions uses to re-enable it.
            ConfirmButton.IsEnabled = false;
            RequestSessions?.Invoke();
            BrowseDirectory(_homeDirectory.Length > 0 ? _homeDirectory : CwdInput.Text);
        };
    }

    // MARK: - Pairing

    private void OnCodeChanged(object sender, TextChangedEventArgs e) => UpdatePairButton();

    private void UpdatePairButton()
    {
        if (_mode != ConnectPanelMode.NewHost) return;
        var code = (CodeInput.Text ?? "").Trim();
        // The trimmed code must be exactly six digits, e.g. " 123456 " enables the button and
        // "12345a" does not.
        PairButton.IsEnabled = !_isPaired && !_isPairing && code.Length == 6 && code.All(char.IsDigit);
    }

    private void OnPair(object sender, RoutedEventArgs e)
    {
        if (_mode != ConnectPanelMode.NewHost || _isPaired || _isPairing) return;
        var code = (CodeInput.Text ?? "").Trim();
        if (code.Length != 6 || !code.All(char.IsDigit)) return;
        _isPairing = true;
        // Bumping the revision here makes any validation still running for an earlier connection
        // discard its result.
        _connectionRevision++;
        CodeInput.IsReadOnly = true;
        SetSessionFieldsEnabled(false);

        var nickname = (NicknameInput.Text ?? "").Trim();
        if (nickname.Length == 0) nickname = Environment.UserName;

        PairButton.Content = "连接中…";
        PairButton.IsEnabled = false;
        SetPairStatus("", null);

        // Persist the nickname (and code) now, on attempt, so the saved host
        // survives even if the connection never completes.
        _settings.LastPairCode = code;
        _settings.LastNickname = nickname;
        _settings.Save();

        // Only one timeout is ever pending; a tick calls PairFailed, which stops the timer, so it
        // fires at most once.
        StopPairTimer();
        _pairTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _pairTimer.Tick += (_, _) => PairFailed("连接超时，请检查配对码和网络");
        _pairTimer.Start();

        RequestPair?.Invoke(code, nickname);
    }

    /// <summary>
    /// Resets all per-connection state before loading anything for the new agent. Only NewHost
    /// drops an earlier explicit directory choice; other modes keep what the caller passed.
    /// </summary>
    public void PairSucceeded(string homeDir, string agentOs, string machineId)
    {
        _isPaired = true;
        _occupancyReady = false;
        _homeCandidates = null;
        _sessions.Clear();
        if (_mode == ConnectPanelMode.NewHost)
        {
            DirectoryExplicitlySelected = false;
            _selectDefaultWhenReady = true;
        }
        _isPairing = false;
        _connectionRevision++;
        _agentOs = agentOs;
        _machineId = machineId;
        _homeDirectory = homeDir;
        _pairedMachineId = machineId;
        // Remembered so RestoreConnection can check that a reconnect is the same pairing.
        _pairedCode = CodeInput.Text.Trim();
        // Listings still pending from an earlier connection are forgotten, so their late results
        // are ignored.
        _directoryRequests.Clear();
        StopDirectoryTimer();
        StopPairTimer();

        PairButton.Content = "已连接";
        PairButton.IsEnabled = false;
        CodeInput.IsReadOnly = true;
        CodeInput.Foreground = (Brush)FindResource("TextHint");
        SetPairStatus("✓ 连接成功", (Brush)FindResource("StatusGreen"));

        // NewHost always starts at the agent's home; other modes keep a supplied path and fall
        // back to home only when it is empty.
        if (_mode == ConnectPanelMode.NewHost || string.IsNullOrEmpty(CwdInput.Text))
            CwdInput.Text = homeDir;
        if (!DirectoryExplicitlySelected) _automaticDirectory = CwdInput.Text;

        SetSessionFieldsEnabled(true);
        UpdatePathPlaceholder();
        LoadSavedEnvVars();
        UpdateEnvHeader();

        // Outside EditSession, Confirm stays off until UpdateSessions reports which directories
        // are in use.
        ConfirmButton.IsEnabled = _mode == ConnectPanelMode.EditSession;
        RequestSessions?.Invoke();
        BrowseDirectory(_homeDirectory.Length > 0 ? _homeDirectory : CwdInput.Text);
        CwdInput.Focus();
    }

    public void PairFailed(string message)
    {
        _isPaired = false;
        _occupancyReady = false;
        _homeCandidates = null;
        _isPairing = false;
        _connectionRevision++;
        StopPairTimer();

        SetSessionFieldsEnabled(false);
        // Rows are cleared without saving, and the tree and pending listings are dropped, so
        // nothing from this connection is shown once it is gone.
        EnvVars.Clear();
        _directories.Clear();
        _directoryRequests.Clear();
        StopDirectoryTimer();
        DirectoryStatus.Text = "连接后加载可选目录";
        if (_mode == ConnectPanelMode.NewHost)
        {
            _machineId = "";
            _agentOs = "";
            CwdInput.Text = "";                  // clear the previous directory, to avoid leaking to another machine
            CwdInput.ToolTip = "连接成功后加载工作目录";
            CodeInput.IsReadOnly = false;
            CodeInput.Foreground = (Brush)FindResource("TextPrimary");
        }
        UpdateEnvHeader();

        PairButton.Content = "连接";
        UpdatePairButton();
        SetPairStatus("✗ " + message, (Brush)FindResource("StatusRed"));
    }

    // Reconnect after a blip: restore the paired state. Only restores if the
    // pairing identity still matches the one that paired — if a different
    // machine took over in the meantime, a stale dropped connection must not
    // unlock this panel's directory-dependent actions against the wrong target.
    public void RestoreConnection(string homeDir, string agentOs, string machineId)
    {
        // In NewSession and EditSession no identity check is made; any restore while neither
        // paired nor pairing re-runs PairSucceeded.
        if (_isPaired || _isPairing) return;
        if (_mode == ConnectPanelMode.NewHost
            && (_pairedMachineId.Length == 0
                || _pairedMachineId != machineId
                || _pairedCode != CodeInput.Text.Trim()))
            return;
        PairSucceeded(homeDir, agentOs, machineId);
    }

    private void StopPairTimer()
    {
        _pairTimer?.Stop();
        _pairTimer = null;
    }

    private void SetPairStatus(string text, Brush? color)
    {
        PairStatusLabel.Text = text;
        // A null color falls back to the hint brush, and empty text collapses the label.
        PairStatusLabel.Foreground = color ?? (Brush)FindResource("TextHint");
        PairStatusLabel.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetCwdEditable(bool editable)
    {
        CwdInput.IsReadOnly = !editable;
        CwdInput.Foreground = (Brush)FindResource(editable ? "TextPrimary" : "TextHint");
    }

    // Gates the Path/Env/Cancel/Confirm group on whether pairing has completed.
    private void SetSessionFieldsEnabled(bool enabled)
    {
        CwdInput.IsEnabled = enabled;
        SetCwdEditable(enabled && _mode != ConnectPanelMode.EditSession);
        EnvHeaderRow.IsEnabled = enabled;
        EnvHeaderRow.Opacity = enabled ? 1.0 : 0.5;
        EnvListBorder.IsEnabled = enabled;
        AddEnvButton.IsEnabled = enabled;
        // Cancel deliberately stays enabled so the user can always back out.
        ConfirmButton.IsEnabled = enabled && (_mode == ConnectPanelMode.EditSession || _occupancyReady);
        // EditSession never browses, so the section is disabled and collapsed there regardless of
        // pairing.
        DirectorySection.IsEnabled = enabled && _mode != ConnectPanelMode.EditSession;
        DirectorySection.Opacity = enabled ? 1.0 : 0.5;
        DirectorySection.Visibility = _mode == ConnectPanelMode.EditSession ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdatePathPlaceholder()
    {
        // The tooltip shows an example absolute path in the agent OS's format.
        CwdInput.ToolTip = _agentOs == "windows" ? @"C:\Users\user" : "/home/user";
    }

    // MARK: - Directory tree

    private void BrowseDirectory(string path)
    {
        // Replaces the whole tree with a single root for the path. Pending requests are forgotten,
        // so listings for the old tree are ignored when they arrive.
        if (!_isPaired || _mode == ConnectPanelMode.EditSession || string.IsNullOrWhiteSpace(path)) return;
        _browsePath = path;
        // Going up stops at the home directory, where the parent button is disabled.
        ParentDirectoryButton.IsEnabled = !SameDirectory(path, _homeDirectory);
        foreach (var request in _directoryRequests.Values) request.LoadRequested = false;
        _directoryRequests.Clear();
        StopDirectoryTimer();
        _directories.Clear();
        var root = DirNode.WithPlaceholder(path, path);
        _directories.Add(root);
        RequestDirectoryNode(root);
        // The root's container exists only after layout, so expansion is deferred to a later
        // dispatcher pass.
        Dispatcher.BeginInvoke(() =>
        {
            DirectoryTree.UpdateLayout();
            if (DirectoryTree.ItemContainerGenerator.ContainerFromItem(root) is TreeViewItem item)
                item.IsExpanded = true;
        });
    }

    /// <summary>
    /// All pending listings share one 8-second timer. It is started by the first request and
    /// stopped when the map empties, and later requests do not restart it.
    /// </summary>
    private void RequestDirectoryNode(DirNode node)
    {
        if (!_isPaired || node.LoadRequested) return;
        node.LoadRequested = true;
        _directoryRequests[node.Path] = node;
        DirectoryStatus.Text = "正在加载目录…";
        if (_directoryTimer == null)
        {
            _directoryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _directoryTimer.Tick += OnDirectoryTimeout;
            _directoryTimer.Start();
        }
        if (RequestDirectory?.Invoke(node.Path) != true)
        {
            _directoryRequests.Remove(node.Path);
            node.LoadRequested = false;
            if (_directoryRequests.Count == 0) StopDirectoryTimer();
            DirectoryStatus.Text = "目录请求未发送，请检查连接后刷新";
            return;
        }
    }

    public void HandleDirectoryResult(FsResult result)
    {
        // Results are dropped unless paired, for a "list" operation and for a pending path; Remove
        // both checks the path and yields the node.
        if (!_isPaired || result.Op != "list" || !_directoryRequests.Remove(result.Path, out var node)) return;
        node.LoadRequested = false;
        if (_directoryRequests.Count == 0) StopDirectoryTimer();
        if (result.Success)
        {
            // Only directories become children, each with a placeholder so the tree shows it as
            // expandable.
            node.SetChildren(result.Entries.Where(e => e.IsDirectory)
                .Select(e => DirNode.WithPlaceholder(e.Name, e.Path)));
            // The home listing provides the candidates ChooseSafeDefault offers after the home
            // directory itself.
            if (SameDirectory(result.Path, _homeDirectory))
                _homeCandidates = node.Children.Select(n => n.Path).ToList();
            // Occupancy flags are set first, then the default may change the path, then the status
            // text describes the final path.
            UpdateDirectoryOccupancy();
            ChooseSafeDefault();
            UpdateDirectoryStatus();
        }
        else
        {
            DirectoryStatus.Text = result.Error.Length > 0 ? result.Error : "目录加载失败，请刷新重试";
        }
    }

    private void StopDirectoryTimer()
    {
        _directoryTimer?.Stop();
        _directoryTimer = null;
    }

    private void OnDirectoryTimeout(object? sender, EventArgs e)
    {
        // One timeout abandons every pending listing; a refresh or re-expansion asks again.
        foreach (var request in _directoryRequests.Values) request.LoadRequested = false;
        _directoryRequests.Clear();
        StopDirectoryTimer();
        DirectoryStatus.Text = "目录加载超时，请刷新重试";
    }

    private void OnDirectoryExpanded(object sender, RoutedEventArgs e)
    {
        if (!_isPaired) return;
        if (e.OriginalSource is not TreeViewItem item || item.DataContext is not DirNode node) return;
        // Placeholders are never requested, and loaded or already pending nodes are skipped.
        if (!node.IsPlaceholder && !node.Loaded && !node.LoadRequested) RequestDirectoryNode(node);
    }

    private void OnDirectorySelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Picking a real node makes it the path and stops further automatic defaults.
        if (!_isPaired || _mode == ConnectPanelMode.EditSession || e.NewValue is not DirNode node || node.IsPlaceholder) return;
        DirectoryExplicitlySelected = true;
        _selectDefaultWhenReady = false;
        CwdInput.Text = node.Path;
        LoadSavedEnvVars();
        UpdateEnvHeader();
        UpdateDirectoryStatus();
        ConfirmButton.IsEnabled = _occupancyReady;
    }

    private bool SameDirectory(string left, string right) =>
        string.Equals(left.TrimEnd('/', '\\'), right.TrimEnd('/', '\\'),
            _agentOs == "windows" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private void OnRefreshDirectory(object sender, RoutedEventArgs e)
    {
        RequestSessions?.Invoke();
        // The tree is rebuilt at the typed path, or at the last browsed path when the box is
        // empty.
        BrowseDirectory(CwdInput.Text.Length > 0 ? CwdInput.Text : _browsePath);
    }

    public void UpdateSessions(List<PtyInfo> sessions)
    {
        if (!_isPaired) return;
        // The list is copied, so later changes by the caller do not affect the occupancy checks.
        _sessions = [.. sessions];
        _occupancyReady = true;
        ChooseSafeDefault();
        UpdateDirectoryOccupancy();
        UpdateDirectoryStatus();
        ConfirmButton.IsEnabled = _mode == ConnectPanelMode.EditSession || !string.IsNullOrWhiteSpace(CwdInput.Text);
    }

    /// <summary>
    /// Runs after both the session list and each listing arrive, so a second pass can use home's
    /// children. It stops once the user makes a choice or the caller passed an explicit directory.
    /// </summary>
    private void ChooseSafeDefault()
    {
        if (!_occupancyReady || !_selectDefaultWhenReady || _mode == ConnectPanelMode.EditSession) return;
        // Candidates are the home directory followed by its children, e.g. "/home/u", "/home/u/a",
        // "/home/u/b". Whatever ChooseDefault returns becomes the path and the new automatic
        // directory; an empty result leaves Confirm disabled.
        var candidates = new[] { _homeDirectory }.Concat(_homeCandidates ?? []);
        var path = DirectoryPolicy.ChooseDefault(candidates, _sessions);
        _automaticDirectory = path;
        CwdInput.Text = path;
        LoadSavedEnvVars();
        UpdateEnvHeader();
        ConfirmButton.IsEnabled = path.Length > 0;
    }

    private void UpdateDirectoryOccupancy()
    {
        // Walks every loaded node recursively; before the session list arrives, all flags are
        // cleared.
        void Update(IEnumerable<DirNode> nodes)
        {
            foreach (var node in nodes)
            {
                node.OccupiedByOthers = _occupancyReady && DirectoryPolicy.OccupiedByOthers(node.Path, _sessions);
                Update(node.Children);
            }
        }
        Update(_directories);
    }

    private void UpdateDirectoryStatus()
    {
        // Messages are checked in priority order: occupancy unknown, then no path, then path
        // occupied by others, then the normal hint.
        if (!_occupancyReady)
            DirectoryStatus.Text = "正在读取目录占用情况；确认前不会创建会话";
        else if (string.IsNullOrWhiteSpace(CwdInput.Text))
            DirectoryStatus.Text = "没有可用的默认目录，请展开并手工选择其他目录";
        else if (DirectoryPolicy.OccupiedByOthers(CwdInput.Text, _sessions))
            DirectoryStatus.Text = "此目录已被其他用户占用；创建前必须确认踢出并接管";
        else
            DirectoryStatus.Text = "已避开其他用户占用的目录；点击选择，展开浏览下级目录";
    }

    /// <summary>
    /// Walks one level up within the agent's path syntax and refuses to pass the home directory.
    /// </summary>
    private void OnParentDirectory(object sender, RoutedEventArgs e)
    {
        if (!_isPaired || SameDirectory(_browsePath, _homeDirectory)) return;
        var trimmed = _browsePath.TrimEnd('/', '\\');
        // A UNC path splitting into at most two parts, e.g. "\\server\share", is treated as the
        // top.
        if (_agentOs == "windows" && trimmed.StartsWith("\\\\")
            && trimmed.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length <= 2)
            return; // a UNC share is the top-level boundary
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        // Examples: "/home/user/src" gives "/home/user"; "/srv" has its separator at index 0 and
        // gives "/"; Windows "C:\Users" gives "C:", made "C:\" below; "C:\" trims to "C:" with no
        // separator, keeps the browse path, and nothing is browsed.
        var parent = cut > 0 ? trimmed[..cut] : (_agentOs == "windows" ? _browsePath : "/");
        if (_agentOs == "windows" && parent.Length == 2 && parent[1] == ':') parent += "\\";
        if (parent != _browsePath) BrowseDirectory(parent);
    }

    /// <summary>
    /// The header does nothing until paired, so the list cannot open without saved values loaded.
    /// </summary>
    private void OnToggleEnv(object sender, MouseButtonEventArgs e)
    {
        if (!_isPaired) return;
        _envExpanded = !_envExpanded;
        EnvListBorder.Visibility = _envExpanded ? Visibility.Visible : Visibility.Collapsed;
        UpdateEnvHeader();
    }

    private void OnAddEnvVar(object sender, RoutedEventArgs e)
    {
        if (!_isPaired) return;
        if (!_envExpanded)
        {
            _envExpanded = true;
            EnvListBorder.Visibility = Visibility.Visible;
        }
        // A new blank row starts empty; a row whose key stays blank is skipped by
        // GatherEnvCommands.
        EnvVars.Add(new EnvVar { Key = "", Value = "" });
        UpdateEnvHeader();
    }

    private void OnRemoveEnvVar(object sender, RoutedEventArgs e)
    {
        if (!_isPaired) return;
        if (sender is FrameworkElement fe && fe.DataContext is EnvVar ev)
        {
            EnvVars.Remove(ev);
            UpdateEnvHeader();
        }
    }

    private void MarkDirectoryEdited()
    {
        // Before pairing or in EditSession, edits are not counted, because defaults cannot apply
        // there yet.
        if (!_isPaired || _mode == ConnectPanelMode.EditSession) return;
        DirectoryExplicitlySelected = true;
        _selectDefaultWhenReady = false;
    }

    private void OnCwdLostFocus(object sender, RoutedEventArgs e)
    {
        if (!_isPaired || _mode == ConnectPanelMode.EditSession) return;
        if (CwdInput.Text != _automaticDirectory)
        {
            DirectoryExplicitlySelected = true;
            _selectDefaultWhenReady = false;
        }
        // Saved variables are keyed by machine and directory, so leaving the box reloads them for
        // the typed path and discards unsaved rows.
        LoadSavedEnvVars();
        UpdateEnvHeader();
        UpdateDirectoryStatus();
        ConfirmButton.IsEnabled = _occupancyReady && !string.IsNullOrWhiteSpace(CwdInput.Text);
    }

    private void UpdateEnvHeader()
    {
        var chevron = _envExpanded ? "▼" : "▶";
        // Shows the row count while paired, e.g. three rows expanded gives "▼" with (3).
        EnvHeaderText.Text = _isPaired ? $"{chevron} 环境变量 ({EnvVars.Count})" : "▶ 环境变量（连接后加载）";
    }

    /// <summary>
    /// Always clears first; it is called each time the path changes, so rows belong to the current
    /// machine and directory only.
    /// </summary>
    private void LoadSavedEnvVars()
    {
        EnvVars.Clear();
        if (!_isPaired || string.IsNullOrEmpty(_machineId)) return;     // RequestPair has not produced the fresh identity yet
        var cwd = (CwdInput.Text ?? "").Trim();
        foreach (var v in _envStore.Load(_machineId, cwd)) EnvVars.Add(v);
    }

    private void SaveEnvVars()
    {
        // Without a machine id there is no key to store under, so nothing is written.
        if (string.IsNullOrEmpty(_machineId)) return;
        var cwd = (CwdInput.Text ?? "").Trim();
        _envStore.Save(_machineId, cwd, EnvVars);
    }

    private string? GatherEnvCommands()
    {
        var lines = new List<string>();
        foreach (var ev in EnvVars)
        {
            var key = (ev.Key ?? "").Trim();
            // Rows with an empty key, or a key that is no shell variable name, are skipped; the
            // result is null when no rows remain, not an empty string.
            if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$")) continue;
            var value = (ev.Value ?? "").Trim();
            // Single quotes pass the value to the shell as typed, with nothing expanded.
            lines.Add($"export {key}='{value.Replace("'", "'\\''")}'");
        }
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // EditSession needs only a connection; other modes also need the session list.
        if (!_isPaired || (_mode != ConnectPanelMode.EditSession && !_occupancyReady)) return;
        if (_mode == ConnectPanelMode.EditSession)
        {
            SaveEnvVars();
            PairCode = (CodeInput.Text ?? "").Trim();
            Cwd = (CwdInput.Text ?? "").Trim();
            EnvCommands = GatherEnvCommands();
            DialogResult = true;
            Close();
            return;
        }

        var cwd = (CwdInput.Text ?? "").Trim();
        var error = ValidatePathFormat(cwd);
        if (error != null)
        {
            SetStatus(error, (Brush)FindResource("StatusRed"));
            CwdInput.Focus();
            return;
        }

        // Without a validator, a path that passes the format check is accepted at once.
        if (ValidatePath == null)
        {
            ProceedWithConfirm();
            return;
        }

        // Disable Confirm until validation resolves so a slow check can't be
        // double-submitted. The callback is marshalled onto the dispatcher.
        ConfirmButton.IsEnabled = false;
        SetStatus("正在验证路径…", (Brush)FindResource("TextHint"));
        // Captured so the callback can spot a reconnect or pairing that happened during the check.
        var revision = _connectionRevision;
        var start = ValidatePath(cwd, (ok, reason) => Dispatcher.Invoke(() =>
        {
            // The result is dropped if the connection changed, was lost or the window closed.
            if (!_isPaired || revision != _connectionRevision || !IsVisible) return;
            // A success for a path the user has since edited is not accepted; the user must
            // confirm again.
            if (ok && (CwdInput.Text ?? "").Trim() == cwd)
                ProceedWithConfirm();
            else
            {
                SetStatus(ok ? "路径已改变，请重新确认" : reason, (Brush)FindResource("StatusRed"));
                ConfirmButton.IsEnabled = true;
            }
        }));
        // Busy and Offline mean the check did not start, so Confirm is re-enabled for a retry.
        if (start == PathValidationStart.Busy)
        {
            SetStatus("已有路径验证正在进行，请稍候重试", (Brush)FindResource("StatusRed"));
            ConfirmButton.IsEnabled = true;
        }
        else if (start == PathValidationStart.Offline)
        {
            SetStatus("Agent 当前离线或连接已断开，请重试", (Brush)FindResource("StatusRed"));
            ConfirmButton.IsEnabled = true;
        }
    }

    // OS-aware format check.
    private string? ValidatePathFormat(string path)
    {
        // Windows needs a drive letter, a colon and a separator, so "C:/x" passes but "C:" and
        // "\\server\share" fail; other OSes need a leading "/".
        if (path.Length == 0) return "请输入工作目录的绝对路径";
        if (_agentOs == "windows")
        {
            var looksAbsolute = path.Length >= 3
                && char.IsLetter(path[0])
                && path[1] == ':'
                && (path[2] == '\\' || path[2] == '/');
            return looksAbsolute ? null : @"请输入 Windows 绝对路径，如 C:\Users\user";
        }
        return path.StartsWith('/') ? null : "请输入绝对路径，如 /home/user";
    }

    /// <summary>
    /// Saves the nickname, falling back to the user name, and this directory's variables before the
    /// result properties are filled from the trimmed inputs.
    /// </summary>
    private void ProceedWithConfirm()
    {
        if (!_isPaired) return;
        var nickname = (NicknameInput.Text ?? "").Trim();
        if (nickname.Length == 0) nickname = Environment.UserName;
        _settings.LastNickname = nickname;
        _settings.Save();
        SaveEnvVars();
        PairCode = (CodeInput.Text ?? "").Trim();
        Nickname = nickname;
        Cwd = (CwdInput.Text ?? "").Trim();
        EnvCommands = GatherEnvCommands();
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cancel closes with DialogResult false and leaves the result properties empty.
        DialogResult = false;
        Close();
    }

    private void SetStatus(string text, Brush color)
    {
        StatusLabel.Text = text;
        StatusLabel.Foreground = color;
    }
}
