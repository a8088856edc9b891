using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RelayTerm.Models;
using RelayTerm.Net;
using RelayTerm.Services;
using RelayTerm.UI;
using RTConn = RelayTerm.Net.ConnectionManager;

namespace RelayTerm;

public partial class MainWindow : Window
{
    /// <summary>
    /// A new policy is built on each access, so it always reflects the current agent home
    /// directory, OS and controller id. It should not be cached across connections.
    /// </summary>
    private SessionDirectoryPolicy DirectoryPolicy =>
        new(_conn.AgentHomeDir, _conn.AgentOs, ClientIdentity.Id, _conn.ControllerId);

    /// <summary>
    /// Returns null when not paired, when the agent is not alive, on timeout (8 s), or when
    /// InvalidateDirectoryOccupancy cancels the wait. Callers treat null as "occupancy unknown" and
    /// must not create anything.
    /// </summary>
    private async Task<List<PtyInfo>?> ReadSessionsAsync()
    {
        if (_conn.CurrentState != RTConn.State.Paired || !_conn.IsAgentAlive) return null;
        // RunContinuationsAsynchronously keeps OnPtyList from running the awaiting caller's
        // continuation inline while it is still iterating the waiter list.
        var completion = new TaskCompletionSource<List<PtyInfo>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the request is sent, so a fast reply cannot arrive
        // before anyone is listening.
        _ptyListWaiters.Add(completion);
        try { await _conn.ListPtyAsync(); return await completion.Task.WaitAsync(TimeSpan.FromSeconds(8)); }
        catch { return null; }
        finally { _ptyListWaiters.Remove(completion); }
    }

    /// <summary>
    /// Waiters are keyed by exact path string. Concurrent reads of the same path share one list,
    /// and every one of them is resolved by the first matching "list" result.
    /// </summary>
    private async Task<FsResult?> ReadDirectoryAsync(string path)
    {
        var completion = new TaskCompletionSource<FsResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_directoryListWaiters.TryGetValue(path, out var waiters))
            _directoryListWaiters[path] = waiters = new List<TaskCompletionSource<FsResult?>>();
        waiters.Add(completion);
        // If the request cannot be sent, this returns null right away and does not wait out the
        // timeout.
        try { return _conn.SendFsOp("list", path) ? await completion.Task.WaitAsync(TimeSpan.FromSeconds(8)) : null; }
        catch { return null; }
        finally
        {
            waiters.Remove(completion);
            // The path entry is dropped once its last waiter leaves, so the dictionary only holds
            // paths with pending reads.
            if (waiters.Count == 0) _directoryListWaiters.Remove(path);
        }
    }

    /// <summary>
    /// This is called on every connection loss or switch. The epoch bump makes in-flight creation
    /// flows stop at their next epoch check. Resolving all waiters with null ends their awaits at
    /// once instead of after the 8 s timeout.
    /// </summary>
    private void InvalidateDirectoryOccupancy()
    {
        _sessionEpoch++;
        _sessionsSnapshot = [];
        // Both loops use ToArray because resolving a waiter can run code that removes it from the
        // collection.
        foreach (var waiter in _ptyListWaiters.ToArray()) waiter.TrySetResult(null);
        foreach (var waiter in _directoryListWaiters.Values.SelectMany(w => w).ToArray()) waiter.TrySetResult(null);
    }

    /// <summary>
    /// Starts a terminal in a directory nobody else occupies. It first reattaches this client's own
    /// running PTYs. Then it tries the agent home directory, then the home directory's immediate
    /// subdirectories. If none is free, it opens the new-session panel. An empty string from
    /// ChooseDefault means "nothing free".
    /// </summary>
    private async Task StartAvailableDefaultSessionAsync(string? env)
    {
        int epoch = _sessionEpoch;
        var sessions = await ReadSessionsAsync();
        // The epoch is rechecked after every await. If the connection changed meanwhile, the
        // results describe the old agent and must not be acted on.
        if (sessions is null || epoch != _sessionEpoch) return;
        var own = sessions.Where(IsMine).ToList();
        if (own.Count > 0)
        {
            foreach (var session in own) await CreateTabAsync(session.PtyId, LastPathComponent(session.Cwd));
            SetFrozen(false); return;
        }
        string home = _conn.AgentHomeDir;
        string selected = DirectoryPolicy.ChooseDefault([home], sessions);
        if (selected.Length == 0)
        {
            var root = await ReadDirectoryAsync(home);
            if (epoch != _sessionEpoch) return;
            // A failed or missing listing of the home directory leaves selected empty, which falls
            // through to the manual-choice panel.
            selected = root?.Success == true ? DirectoryPolicy.ChooseDefault(root.Entries.Where(e => e.IsDirectory).Select(e => e.Path), sessions) : "";
        }
        if (epoch != _sessionEpoch) return;
        if (selected.Length == 0)
        {
            SetTermTitle("请选择未占用的工作目录", "💲");
            ShowConnectPanel(ConnectPanelMode.NewSession, null, _lastPairCode, "");
            return;
        }
        AllocateAndCreatePty(LastPathComponent(selected), env, selected);
    }

    // Runs the action once after the delay, unless the connection generation changed meanwhile.
    private void After(double seconds, Action action)
    {
        long generation = _conn.Generation;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_conn.Generation == generation) action();
        };
        timer.Start();
    }

    /// <summary>
    /// The 0.5 s delay gives the agent time to process a close before the list is re-requested.
    /// After drops the request if the connection generation changes first.
    /// </summary>
    private void ScheduleListPty() => After(0.5, () => _conn.ListPtyAsync());

    /// <summary>
    /// This is the single entry point for creating a PTY. _creationPending allows only one creation
    /// at a time; a second request made while one is pending is ignored, not queued. The occupancy
    /// list is re-read here rather than trusting the tree's snapshot.
    /// </summary>
    private async void AllocateAndCreatePty(string title, string? envCommands, string sessionPath, string? postRevealCommand = null, bool directoryExplicitlySelected = false)
    {
        if (_creationPending) return;
        _creationPending = true;
        int epoch = _sessionEpoch;
        try
        {
            var sessions = await ReadSessionsAsync();
            if (sessions is null || epoch != _sessionEpoch)
            {
                // The error is shown only when the read itself failed. An epoch change means the
                // user already switched connections, so returning quietly is correct.
                if (epoch == _sessionEpoch) ShowError("未能读取最新目录占用情况，未创建会话，请重试");
                return;
            }
            string normalized = NormalizeAgentPath(sessionPath);
            var occupants = DirectoryPolicy.Occupants(normalized, sessions);
            var others = occupants.Where(p => !IsMine(p)).ToList();
            if (others.Count > 0)
            {
                // An implicit default choice never takes over another user's directory. Takeover
                // needs an explicit selection plus the confirmation below.
                if (!directoryExplicitlySelected)
                {
                    SetTermTitle("目录已被占用，请手工选择其他目录", "💲");
                    StatusInfo.Text = "默认目录已被其他用户占用，未接管。请手工选择其他目录。";
                    return;
                }
                // Occupant names come from the session list when the PTY is known there, otherwise
                // from the raw controller id.
                string names = string.Join("、", others.Select(p => _sessions.FirstOrDefault(u => u.PtyId == p.PtyId)?.Name ?? p.ControllerId));
                if (MessageBox.Show(this, $"目录：{sessionPath}\n占用者：{names}\n\n是否踢出并接管此目录？", "确认踢出并接管",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes || epoch != _sessionEpoch)
                    return;
                // Occupancy is read again after the modal dialog, because the user may have left
                // it open for a long time.
                var latest = await ReadSessionsAsync();
                if (latest is null || epoch != _sessionEpoch) return;
                var latestOthers = DirectoryPolicy.Occupants(normalized, latest).Where(p => !IsMine(p)).ToList();
                // The comparison is by sorted "ptyId:clientId:controllerId" keys. Takeover
                // proceeds only if the occupants are exactly the set the user confirmed. Any
                // added, removed or replaced occupant aborts the takeover.
                if (!latestOthers.Select(OwnerKey).Order().SequenceEqual(others.Select(OwnerKey).Order()))
                {
                    ShowError("目录占用者已改变，未接管。请重新选择并确认。");
                    return;
                }
            }
            else
            {
                // If this client already owns a PTY in the directory, that PTY is reused and
                // focused instead of creating a second one.
                var own = occupants.FirstOrDefault(IsMine);
                if (own is not null)
                {
                    if (!_tabs.Any(t => t.PtyId == own.PtyId)) await CreateTabAsync(own.PtyId, title);
                    await SwitchTabAsync(own.PtyId);
                    SetFrozen(false);
                    FocusTerminal(own.PtyId);
                    return;
                }
            }
            // Last gate before side effects. Nothing below runs against an agent that went away
            // during the awaits.
            if (epoch != _sessionEpoch || !_conn.IsAgentAlive) return;

            // The id is allocated client-side. OnPtyList keeps _nextPtyId above every id the agent
            // reports, so a fresh id does not collide with a listed PTY.
            int ptyId = _nextPtyId++;
            _activeSessions[ptyId] = sessionPath;
            _pendingSetup[ptyId] = new PtySetupContext { Title = title, EnvCommands = envCommands, SessionPath = sessionPath, PostRevealCommand = postRevealCommand };
            // The PTY is registered in _acceptedOutput before creation is requested. Without this,
            // its first output, including the setup sentinel, would be filtered out in
            // WireConnectionEvents.
            _acceptedOutput[ptyId] = 0;
            await _conn.CreatePtyAsync(ptyId, 80, 24, normalized);
            // Setup commands are sent 0.3 s after the create request, and only if neither the
            // epoch nor the connection generation has changed.
            After(0.3, () =>
            {
                if (epoch == _sessionEpoch) SendSetupCommands(ptyId);
            });
        }
        finally { _creationPending = false; }
    }

    /// <summary>
    /// This is the identity key used to compare occupant sets before a takeover.
    /// </summary>
    private static string OwnerKey(PtyInfo p) => $"{p.PtyId}:{p.ClientId}:{p.ControllerId}";

    /// <summary>
    /// Sends the environment lines, then "clear", then an echo of the sentinel, all joined with
    /// "&amp;&amp;". The sentinel therefore appears only if every environment command succeeded.
    /// Blank and whitespace-only lines are dropped so they cannot produce an empty "&amp;&amp;
    /// &amp;&amp;" segment.
    /// </summary>
    private void SendSetupCommands(int ptyId)
    {
        if (!_pendingSetup.TryGetValue(ptyId, out var ctx)) return;
        var commands = new List<string>();
        if (!string.IsNullOrEmpty(ctx.EnvCommands))
        {
            foreach (var line in ctx.EnvCommands.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0) commands.Add(trimmed);
            }
        }
        commands.Add("clear");
        commands.Add(SentinelCommand);
        _conn.ExecCommandAsync(ptyId, string.Join(" && ", commands));
        // The timeout starts only after the commands are sent. It is per PTY and is replaced on
        // retry.
        StartSetupTimer(ptyId, ctx);
    }

    /// <summary>
    /// The timer is bound to the connection generation at start. A tick after a generation change
    /// stops the timer without treating it as a setup failure.
    /// </summary>
    private void StartSetupTimer(int ptyId, PtySetupContext ctx)
    {
        ctx.Timer?.Stop();
        ctx.Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SetupTimeoutSeconds) };
        long generation = _conn.Generation;
        ctx.Timer.Tick += (_, _) =>
        {
            if (_conn.Generation == generation) { HandleSetupTimeout(ptyId); return; }
            ctx.Timer?.Stop();
        };
        ctx.Timer.Start();
    }

    /// <summary>
    /// Setup gets one retry that re-echoes only the sentinel. That makes two 3 s windows, about 6 s
    /// in total. If the sentinel still has not appeared, the PTY is closed on the agent and an
    /// error is shown.
    /// </summary>
    private void HandleSetupTimeout(int ptyId)
    {
        if (!_pendingSetup.TryGetValue(ptyId, out var ctx)) return;
        ctx.Timer?.Stop();
        if (ctx.RetryCount == 0)
        {
            ctx.RetryCount = 1;
            _conn.ExecCommandAsync(ptyId, SentinelCommand);
            StartSetupTimer(ptyId, ctx);
            return;
        }
        CleanupSetup(ptyId);
        _activeSessions.Remove(ptyId);
        _conn.ClosePtyAsync(ptyId);
        ShowError("终端初始化失败：链路不通");
    }

    private void CleanupSetup(int ptyId)
    {
        if (!_pendingSetup.TryGetValue(ptyId, out var ctx)) return;
        ctx.Timer?.Stop();
        _pendingSetup.Remove(ptyId);
        // The output filter entry is kept if a tab already exists for this id, because the tab
        // still needs its output.
        if (!_tabs.Any(t => t.PtyId == ptyId)) _acceptedOutput.TryRemove(ptyId, out _);
    }

    /// <summary>
    /// Abandons every pending setup at once, on disconnect, kick or reset. Timers are stopped
    /// before the map is cleared, so no tick can act on a cleared entry.
    /// </summary>
    private void CleanupAllSetup()
    {
        foreach (var ctx in _pendingSetup.Values) ctx.Timer?.Stop();
        foreach (var id in _pendingSetup.Keys)
        {
            if (!_tabs.Any(t => t.PtyId == id)) _acceptedOutput.TryRemove(id, out _);
        }
        _pendingSetup.Clear();
    }

    /// <summary>
    /// Runs when the sentinel is seen. Removing the entry from _pendingSetup first switches
    /// OnPtyOutput from sentinel scanning to normal output, and lets CanUseTerminal accept input.
    /// </summary>
    private async void CompletePtySetup(int ptyId)
    {
        if (!_pendingSetup.TryGetValue(ptyId, out var ctx)) return;
        ctx.Timer?.Stop();
        _pendingSetup.Remove(ptyId);
        await CreateTabAsync(ptyId, ctx.Title);
        SetFrozen(false);
        await SwitchTabAsync(ptyId);
        // A second "clear" wipes the echoed setup commands and sentinel from the newly shown
        // terminal.
        _ = _conn.ExecCommandAsync(ptyId, "clear");
        string? postReveal = ctx.PostRevealCommand;
        // Resize and focus wait 0.2 s, so the tab has been created and switched in the WebView
        // first. The post-reveal command runs 0.1 s after that, once the terminal has its real
        // size.
        After(0.2, () =>
        {
            TriggerResize(ptyId);
            FocusTerminal(ptyId);
            if (!string.IsNullOrEmpty(postReveal))
                After(0.1, () => _conn.ExecCommandAsync(ptyId, postReveal));
        });
        _ = _conn.ListPtyAsync();
    }

    /// <summary>
    /// While setup is pending, output is only scanned for the sentinel and never written to the
    /// terminal. Setup noise therefore stays hidden. Output that is not valid base64 or UTF-8 is
    /// ignored.
    /// </summary>
    private async void OnPtyOutput(int ptyId, string base64Data)
    {
        if (_pendingSetup.ContainsKey(ptyId))
        {
            try
            {
                if (System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64Data)).Contains(SentinelMarker))
                    CompletePtySetup(ptyId);
            }
            catch { }
            return;
        }
        var tab = _tabs.FirstOrDefault(t => t.PtyId == ptyId);
        // Output for masked or unknown tabs is dropped.
        if (tab is null || tab.IsTerminated) return;
        await WriteTerminalAsync(ptyId, base64Data);
    }

    /// <summary>
    /// An exit during setup is handled quietly, with no tab and no message. For a visible tab, the
    /// tab is masked rather than removed. Exit code -1 is shown as a takeover.
    /// </summary>
    private async void OnPtyExited(int ptyId, int exitCode)
    {
        if (_pendingSetup.ContainsKey(ptyId))
        {
            CleanupSetup(ptyId);
            _activeSessions.Remove(ptyId);
            return;
        }
        _activeSessions.Remove(ptyId);
        if (_tabs.Any(t => t.PtyId == ptyId))
        {
            string message = exitCode == -1 ? "会话已被接管" : $"会话已终止 (exit {exitCode})";
            await MaskTabAsync(ptyId, message);
        }
        _ = _conn.ListPtyAsync();
    }

    /// <summary>
    /// An agent error closes the tab locally. During setup there is no tab yet, so only the setup
    /// state is cleared.
    /// </summary>
    private async void OnPtyErrorMsg(int ptyId, string reason)
    {
        if (_pendingSetup.ContainsKey(ptyId))
        {
            CleanupSetup(ptyId);
            _activeSessions.Remove(ptyId);
            ShowError(reason);
            return;
        }
        _activeSessions.Remove(ptyId);
        await CloseTabLocalAsync(ptyId);
        ShowError(reason);
    }

    /// <summary>
    /// The PTY list reply is the single source of truth for running sessions. It rebuilds the local
    /// map, session list, panel and tree occupancy, then resolves every ReadSessionsAsync waiter.
    /// </summary>
    private async void OnPtyList(List<PtyInfo> list)
    {
        int maxId = list.Count > 0 ? list.Max(p => p.PtyId) : 0;
        // This keeps client-side id allocation ahead of the agent. For example, listed ids 1 and 4
        // make the next id at least 5. The value is never lowered.
        if (maxId + 1 > _nextPtyId) _nextPtyId = maxId + 1;

        var running = list.Where(p => p.State == "running").ToList();
        _activeSessions.Clear();
        // An empty cwd is shown and stored as "~".
        foreach (var p in running) _activeSessions[p.PtyId] = p.Cwd.Length == 0 ? "~" : p.Cwd;
        RebuildSessionList(running);
        _openPanel?.UpdateSessions(running);
        UpdateMainDirectoryOccupancy(running);
        foreach (var waiter in _ptyListWaiters.ToArray()) waiter.TrySetResult(running);

        // Reconnect recovery is resolved by the first list after recovery starts. It takes
        // precedence over auto-create, so surviving PTYs are reattached and never recreated.
        if (_pendingReconnectRecover)
        {
            // After a transport drop: mask tabs whose PTY did not survive, keep the rest.
            _pendingReconnectRecover = false;
            var myIds = running.Where(IsMine).Select(p => p.PtyId).ToHashSet();
            foreach (var tab in _tabs.ToList())
            {
                if (myIds.Contains(tab.PtyId)) continue;
                await MaskTabAsync(tab.PtyId, "会话已丢失 (Agent 重启)");
                _activeSessions.Remove(tab.PtyId);
            }
            ClearOfflineFrozen();
            // Surviving terminals are resized after 0.3 s so the agent-side PTY size matches the
            // current view again.
            After(0.3, () =>
            {
                foreach (var tab in _tabs)
                    if (myIds.Contains(tab.PtyId) && !tab.IsTerminated) TriggerResize(tab.PtyId);
            });
            return;
        }

        // This is the first-pair path: reattach this client's PTYs if any exist, otherwise pick a
        // free default directory. The flag is cleared before awaiting, so a second list reply
        // cannot start another creation.
        if (_pendingAutoCreate)
        {
            _pendingAutoCreate = false;
            var env = _pendingEnvCommands;
            _pendingEnvCommands = null;
            var mine = running.Where(IsMine).ToList();
            if (mine.Count == 0)
            {
                await StartAvailableDefaultSessionAsync(env);
            }
            else
            {
                foreach (var p in mine)
                    await CreateTabAsync(p.PtyId, LastPathComponent(p.Cwd.Length == 0 ? "~" : p.Cwd));
                SetFrozen(false);
                After(0.3, () =>
                {
                    foreach (var p in mine) TriggerResize(p.PtyId);
                    if (mine.Count > 0) FocusTerminal(_activePtyId);
                });
            }
        }
    }

    /// <summary>
    /// A non-empty ClientId decides ownership on its own, even when the controller ids match. The
    /// controller id is used only when ClientId is empty, and an empty controller id never counts
    /// as a match.
    /// </summary>
    private bool IsMine(PtyInfo p)
    {
        if (p.ClientId.Length > 0) return p.ClientId == ClientIdentity.Id;
        return p.ControllerId.Length > 0 && p.ControllerId == _conn.ControllerId;
    }

    private void RebuildSessionList(List<PtyInfo> running)
    {
        var fresh = new List<SessionUser>(running.Count);
        foreach (var p in running)
        {
            bool self = IsMine(p);
            string folder = LastPathComponent(p.Cwd.Length == 0 ? "~" : p.Cwd);
            string name;
            if (self)
            {
                name = string.IsNullOrEmpty(_settings.LastNickname) ? Environment.UserName : _settings.LastNickname;
            }
            else
            {
                string id = p.ControllerId.Length > 0 ? p.ControllerId : p.ClientId;
                // Nicknames come from history, which OnControllerLeft does not clear. This lets
                // PTYs of departed controllers keep a readable name. Otherwise the first 8
                // characters of the id are used.
                name = _controllerNicknameHistory.TryGetValue(p.ControllerId, out var nick) && nick.Length > 0 ? nick
                    : id.Length > 8 ? id[..8] : id.Length > 0 ? id : "未知用户";
            }
            // The avatar is the first two characters upper-cased, for example "alice" becomes
            // "AL". A one-character name is used whole.
            string avatar = name.Length >= 2 ? name[..2].ToUpperInvariant() : name.ToUpperInvariant();
            fresh.Add(new SessionUser
            {
                PtyId = p.PtyId,
                Cwd = p.Cwd.Length == 0 ? "~" : p.Cwd,
                Name = folder + " (" + name + ")",
                Avatar = avatar,
                IsSelf = self,
                IsActive = p.PtyId == _activePtyId
            });
        }

        // If ids, names and ownership match in order, the collection is left in place and only the
        // highlight changes. This avoids resetting the list's selection and scrolling on every 0.5
        // s list refresh.
        bool unchanged = fresh.Count == _sessions.Count
                         && fresh.Zip(_sessions).All(z => z.First.PtyId == z.Second.PtyId && z.First.Name == z.Second.Name && z.First.IsSelf == z.Second.IsSelf);
        if (unchanged)
        {
            HighlightSession(_activePtyId);
        }
        else
        {
            _sessions.Clear();
            foreach (var s in fresh) _sessions.Add(s);
        }
        UpdateSessionsHeader();
    }

    private void UpdateSessionsHeader() => SessionsHeader.Text = $"本机会话 ({_sessions.Count}/8)";

    private void HighlightSession(int ptyId)
    {
        foreach (var s in _sessions) s.IsActive = s.PtyId == ptyId;
    }

    private async void OnSessionClicked(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement finds the clicked row. Clicks on empty list space are ignored.
        if (ItemsControl.ContainerFromElement(SessionList, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: SessionUser u })
            return;
        if (u.IsSelf)
        {
            if (_tabs.Any(t => t.PtyId == u.PtyId))
            {
                await SwitchTabAsync(u.PtyId);
                FocusTerminal(u.PtyId);
            }
            else
            {
                await CreateTabAsync(u.PtyId, LastPathComponent(u.Cwd));
                SetFrozen(false);
                await SwitchTabAsync(u.PtyId);
                int pid = u.PtyId;
                After(0.2, () =>
                {
                    TriggerResize(pid);
                    FocusTerminal(pid);
                });
            }
            return;
        }
        // Clicking another user's session goes through the creation path with an explicit
        // selection, which leads to the takeover confirmation.
        AllocateAndCreatePty(LastPathComponent(u.Cwd), null, u.Cwd, null, true);
    }

    private void OnSessionMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Suppressing the menu off a row prevents a stale menu with the previous row's actions.
        if (ItemsControl.ContainerFromElement(SessionList, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: SessionUser session })
        {
            e.Handled = true;
            return;
        }
        var menu = SessionList.ContextMenu;
        menu.Items.Clear();

        var edit = new MenuItem { Header = "⚙ 编辑环境变量…" };
        string cwd = session.Cwd;
        edit.Click += (_, _) => ShowConnectPanel(ConnectPanelMode.EditSession, null, "", cwd);
        menu.Items.Add(edit);
        menu.Items.Add(new Separator());

        var close = new MenuItem { Header = "✕ 关闭会话" };
        int pid = session.PtyId;
        close.Click += (_, _) => CloseAndCleanupPty(pid);
        menu.Items.Add(close);

        if (session.IsSelf)
        {
            var delete = new MenuItem
            {
                Header = "🗑 删除会话（含环境变量）",
                Foreground = (System.Windows.Media.Brush)FindResource("StatusRed")
            };
            delete.Click += (_, _) =>
            {
                if (MessageBox.Show(this, "将关闭终端并清除保存的环境变量配置，此操作不可撤销。", "确认删除会话？",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // Environment settings are keyed by agent machine id and cwd.
                _envStore.Delete(_conn.AgentMachineId, cwd);
                CloseAndCleanupPty(pid);
            };
            menu.Items.Add(delete);
        }
    }

    private async void CloseAndCleanupPty(int ptyId)
    {
        _activeSessions.Remove(ptyId);
        await _conn.ClosePtyAsync(ptyId);
        if (_tabs.Any(t => t.PtyId == ptyId))
        {
            // Closing the last tab resets to the frozen empty state. It does not switch to a
            // neighbour.
            if (_tabs.Count == 1)
            {
                await RemoveAllTabsAsync();
                SetFrozen(true);
                SetTermTitle("选择目录以启动终端", "💲");
            }
            else
            {
                await CloseTabLocalAsync(ptyId);
            }
        }
        ScheduleListPty();
    }

    private void OnAddSession(object sender, RoutedEventArgs e)
    {
        if (_conn.CurrentState != RTConn.State.Paired || !_conn.IsAgentAlive)
        {
            MessageBox.Show(this, "请先双击一个受控端建立连接", "添加新的本机会话", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ShowConnectPanel(ConnectPanelMode.NewSession, null, _lastPairCode, "");
    }

    // ---- Directory tree ----

    private void RefreshDirectoryTree()
    {
        bool live = _conn.CurrentState == RTConn.State.Paired && _conn.IsAgentAlive;
        DirTree.IsEnabled = live;
        DirRefreshButton.IsEnabled = live;
        if (!live) return;
        _directoryRootPath = _conn.AgentHomeDir.Length > 0 ? _conn.AgentHomeDir : ".";
        _dirRoots.Clear();
        _conn.SendFsOp("list", _directoryRootPath);
    }

    /// <summary>
    /// LoadRequested prevents duplicate list requests while one is outstanding. It is reset on send
    /// failure and on a failed result, so the node can be retried.
    /// </summary>
    private void OnDirExpanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not TreeViewItem { DataContext: DirNode node }) return;
        if (node.IsPlaceholder || node.Loaded || node.LoadRequested) return;
        node.LoadRequested = true;
        if (!_conn.SendFsOp("list", node.Path)) node.LoadRequested = false;
    }

    /// <summary>
    /// Every fs result is offered to the panel and the path validator first. Only "list" results go
    /// on to the waiters and the tree.
    /// </summary>
    private void OnFsResult(FsResult result)
    {
        _openPanel?.HandleDirectoryResult(result);
        _validator.TryConsume(result);
        if (result.Op != "list") return;

        if (_directoryListWaiters.TryGetValue(result.Path, out var waiters))
            foreach (var waiter in waiters.ToArray()) waiter.TrySetResult(result);

        if (!result.Success)
        {
            var failed = FindDirNode(_dirRoots, result.Path);
            if (failed is not null) failed.LoadRequested = false;
            StatusInfo.Text = "目录加载失败：" + result.Error;
            return;
        }

        var children = result.Entries.Where(en => en.IsDirectory).Select(en => DirNode.WithPlaceholder(en.Name, en.Path)).ToList();
        // Only a result for the current root path replaces the top level. Other paths are attached
        // under their node if it is still in the tree, otherwise discarded.
        if (result.Path == _directoryRootPath)
        {
            _dirRoots.Clear();
            foreach (var child in children) _dirRoots.Add(child);
        }
        else
        {
            FindDirNode(_dirRoots, result.Path)?.SetChildren(children);
        }
        // Freshly loaded nodes get occupancy from the last session snapshot, without a new list
        // request.
        UpdateMainDirectoryOccupancy(_sessionsSnapshot);
    }

    /// <summary>
    /// Occupancy is applied recursively to every loaded node. The list passed in becomes the
    /// snapshot for later tree loads.
    /// </summary>
    private void UpdateMainDirectoryOccupancy(List<PtyInfo> sessions)
    {
        void Update(IEnumerable<DirNode> nodes)
        {
            foreach (var node in nodes)
            {
                node.OccupiedByOthers = DirectoryPolicy.OccupiedByOthers(node.Path, sessions);
                Update(node.Children);
            }
        }
        _sessionsSnapshot = sessions;
        Update(_dirRoots);
    }

    private static DirNode? FindDirNode(IEnumerable<DirNode> nodes, string path)
    {
        foreach (var node in nodes)
        {
            if (node.Path == path) return node;
            var found = FindDirNode(node.Children, path);
            if (found is not null) return found;
        }
        return null;
    }

    private void OnRefreshDirectoryTree(object sender, RoutedEventArgs e) => RefreshDirectoryTree();

    private void OnNewSessionInDirectory(object sender, RoutedEventArgs e)
    {
        var node = (sender as FrameworkElement)?.DataContext as DirNode;
        if (node is null || node.IsPlaceholder || _conn.CurrentState != RTConn.State.Paired || !_conn.IsAgentAlive) return;
        ShowConnectPanel(ConnectPanelMode.NewSession, null, _lastPairCode, node.Path);
    }

    private void OnDirDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_conn.CurrentState != RTConn.State.Paired || !_conn.IsAgentAlive) return;
        // The walk goes up the visual tree, using the logical parent for non-visual elements such
        // as text runs, and stops at the tree itself.
        for (var current = e.OriginalSource as DependencyObject;
             current is not null && !ReferenceEquals(current, DirTree);
             current = current is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            // Double-clicking the expander arrow only toggles the node.
            if (current is System.Windows.Controls.Primitives.ToggleButton) return;
            if (current is TreeViewItem { DataContext: DirNode { IsPlaceholder: false } node })
            {
                e.Handled = true;
                ShowConnectPanel(ConnectPanelMode.NewSession, null, _lastPairCode, node.Path);
                return;
            }
        }
    }

    private void OnDirMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var node = (sender as FrameworkElement)?.DataContext as DirNode;
        if (node is null || node.IsPlaceholder) e.Handled = true;
    }

    private void OnLaunchKimi(object sender, RoutedEventArgs e) => LaunchAi(sender, "Kimi", "kimi");

    private void OnLaunchClaude(object sender, RoutedEventArgs e) => LaunchAi(sender, "Claude", "claude");

    private void LaunchAi(object sender, string title, string command)
    {
        var node = (sender as MenuItem)?.DataContext as DirNode;
        if (node is null || node.IsPlaceholder) return;
        AllocateAndCreatePty(title, null, node.Path, command, true);
    }

    private string NormalizeAgentPath(string path) => DirectoryPolicy.Normalize(path);

    // ---- Terminal output pump ----

    private void ResetOutputPump()
    {
        _output.Reset();
        _outputFailed = false;
    }

    /// <summary>
    /// At most one pump is posted at a time. Pumping stops entirely after a failure until
    /// ResetOutputPump.
    /// </summary>
    private void ScheduleOutput()
    {
        if (_outputPosted || !_webviewReady || _outputFailed) return;
        _outputPosted = true;
        Dispatcher.BeginInvoke(async () =>
        {
            _outputPosted = false;
            await PumpOutputAsync();
        });
    }

    /// <summary>
    /// Sends one batch to the terminal page and waits for its ACK through "termOutputAck". Each
    /// batch carries a token and a generation, so late replies for replaced batches are ignored.
    /// </summary>
    private async Task PumpOutputAsync()
    {
        if (!_webviewReady || _outputFailed) return;
        var batch = _output.Begin(_conn.Generation, _activePtyId, UiNow());
        if (batch is null) return;
        try
        {
            string payload = JsonSerializer.Serialize(new
            {
                token = batch.Token,
                generation = batch.Generation,
                chunks = batch.Chunks.Select(c => new { ptyId = c.PtyId, data = c.Data })
            });
            // A non-"true" reply counts as failure only if this batch is still the current one. A
            // batch superseded by a reset is not an error.
            if (await RunJsAsync("writeOutputBatch(" + payload + ")") != "true" && _output.Matches(batch.Token, batch.Generation))
                throw new InvalidOperationException("terminal output bridge rejected batch");
        }
        catch (Exception ex)
        {
            if (_conn.Generation == batch.Generation && _output.Matches(batch.Token, batch.Generation))
                FailOutput("xterm batch: " + ex.Message);
        }
    }

    /// <summary>
    /// This is the single failure latch for the output path. It freezes input and reports to the
    /// connection once, no matter how many errors follow.
    /// </summary>
    private void FailOutput(string error)
    {
        if (_outputFailed) return;
        _outputFailed = true;
        StatusInfo.Text = error;
        SetOfflineFrozen(error);
        _conn.ReportClientFailure(error);
    }

    private async Task InitializeTerminalAsync()
    {
        try
        {
            await TerminalWebView.EnsureCoreWebView2Async();
            string resources = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
            if (!System.IO.Directory.Exists(resources))
            {
                StatusInfo.Text = "Resources 目录不存在: " + resources;
                return;
            }
            TerminalWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("relayterm.local", resources, CoreWebView2HostResourceAccessKind.Allow);
            TerminalWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // After a renderer crash, all terminals on the page are gone. The created set is
            // cleared so "termReady" on the reloaded page recreates them.
            TerminalWebView.CoreWebView2.ProcessFailed += (_, _) =>
            {
                _webviewReady = false;
                _terminalsCreated.Clear();
                FailOutput("WebView2 process failed");
                try { TerminalWebView.CoreWebView2.Reload(); }
                catch (Exception ex) { StatusInfo.Text = "WebView2 reload: " + ex.Message; }
            };
            // Every 250 ms the watchdog checks whether the current batch has waited too long for
            // its ACK. The timeout is decided in the buffer; the message cites 5 s.
            _outputWatchdog = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _outputWatchdog.Tick += (_, _) =>
            {
                if (_output.TimedOut(UiNow())) FailOutput("xterm consumption ACK missing after 5s");
            };
            _outputWatchdog.Start();
            Closed += (_, _) => _outputWatchdog.Stop();
            TerminalWebView.CoreWebView2.Navigate("https://relayterm.local/terminal.html");
        }
        catch (Exception ex)
        {
            StatusInfo.Text = "WebView2 init: " + ex.Message;
        }
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebView2 may deliver the message as a JSON string that itself contains JSON, or as
            // the object directly. Both are unwrapped to the same document.
            string raw = e.WebMessageAsJson;
            using var outer = JsonDocument.Parse(raw);
            string json = outer.RootElement.ValueKind == JsonValueKind.String ? outer.RootElement.GetString() ?? "" : raw;
            using var doc = JsonDocument.Parse(json);
            string handler = doc.RootElement.GetProperty("handler").GetString() ?? "";
            var data = doc.RootElement.GetProperty("data");
            switch (handler)
            {
                case "termReady":
                    _webviewReady = true;
                    // On (re)load, every existing tab gets its terminal created again, and the
                    // active one is switched back in before output resumes.
                    foreach (var tab in _tabs.ToList()) await EnsureTerminalCreatedAsync(tab.PtyId);
                    if (_activePtyId != 0) await RunJsAsync($"switchTerminal({_activePtyId})");
                    ScheduleOutput();
                    break;
                case "termOutputAck":
                    if (_output.Ack(data.GetProperty("token").GetInt64(), data.GetProperty("generation").GetInt64(), UiNow()))
                        ScheduleOutput();
                    break;
                case "termOutputError":
                    if (_output.Matches(data.GetProperty("token").GetInt64(), data.GetProperty("generation").GetInt64()))
                        FailOutput("xterm: " + data.GetProperty("error").GetString());
                    break;
                case "termInput":
                {
                    string input = data.GetProperty("data").GetString() ?? "";
                    // A message without ptyId is treated as PTY 1.
                    int pid = data.TryGetProperty("ptyId", out var pidElement) ? pidElement.GetInt32() : 1;
                    var tab = _tabs.FirstOrDefault(t => t.PtyId == pid);
                    // Input is dropped while frozen or offline, for masked or unknown tabs, and
                    // during setup, so keystrokes cannot mix with setup commands.
                    if (_frozen || _offlineFrozen || tab is null || tab.IsTerminated || !_terminalsCreated.Contains(pid) || _pendingSetup.ContainsKey(pid))
                        break;
                    await _conn.SendInputAsync(pid, input);
                    break;
                }
                case "termResize":
                {
                    int cols = data.GetProperty("cols").GetInt32();
                    int rows = data.GetProperty("rows").GetInt32();
                    int pid = data.TryGetProperty("ptyId", out var pidElement) ? pidElement.GetInt32() : 1;
                    await _conn.SendResizeAsync(pid, cols, rows);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            StatusInfo.Text = "webmsg: " + ex.Message;
        }
    }

    /// <summary>
    /// Before the page reports ready, scripts are skipped and resolve to an empty string, which
    /// callers must not read as success.
    /// </summary>
    private Task<string> RunJsAsync(string script)
    {
        if (!_webviewReady || TerminalWebView.CoreWebView2 is null) return Task.FromResult("");
        return TerminalWebView.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// This escapes for embedding in a single-quoted JavaScript literal. Backslash is replaced
    /// first so the added escapes are not doubled.
    /// </summary>
    private static string JsEscape(string s)
        => s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");

    // ---- Tabs ----

    private async Task EnsureTerminalCreatedAsync(int ptyId)
    {
        // The id is recorded before the script runs, so concurrent callers do not create the same
        // terminal twice.
        if (!_webviewReady || _terminalsCreated.Contains(ptyId)) return;
        _terminalsCreated.Add(ptyId);
        await RunJsAsync($"createTerminal({ptyId})");
    }

    /// <summary>
    /// Creating a tab also opens the output filter for its PTY. Calling this for an existing tab
    /// does nothing.
    /// </summary>
    private async Task CreateTabAsync(int ptyId, string title)
    {
        if (_tabs.Any(t => t.PtyId == ptyId)) return;
        _acceptedOutput[ptyId] = 0;
        _tabs.Add(new PtyTab { PtyId = ptyId, Title = title });
        await EnsureTerminalCreatedAsync(ptyId);
        await SwitchTabAsync(ptyId);
        UpdateTabBarVisibility();
    }

    private async Task SwitchTabAsync(int ptyId)
    {
        var tab = _tabs.FirstOrDefault(t => t.PtyId == ptyId);
        if (tab is null) return;
        await EnsureTerminalCreatedAsync(ptyId);
        await RunJsAsync($"switchTerminal({ptyId})");
        _activePtyId = ptyId;
        // The frozen state is recomputed only while paired with a live agent, so switching tabs
        // cannot lift an offline freeze.
        if (!_offlineFrozen && _conn.CurrentState == RTConn.State.Paired && _conn.IsAgentAlive)
            SetFrozen(!CanUseTerminal(tab));
        foreach (var t in _tabs) t.IsActive = t.PtyId == ptyId;
        SetTermTitle(tab.Title, "💲");
        HighlightSession(ptyId);
    }

    private async Task CloseTabLocalAsync(int ptyId)
    {
        int idx = -1;
        for (int i = 0; i < _tabs.Count; i++)
        {
            if (_tabs[i].PtyId == ptyId) { idx = i; break; }
        }
        if (idx < 0) return;
        _acceptedOutput.TryRemove(ptyId, out _);
        _output.Remove(ptyId);
        await RunJsAsync($"removeTerminal({ptyId})");
        _terminalsCreated.Remove(ptyId);
        _tabs.RemoveAt(idx);
        UpdateTabBarVisibility();
        if (_tabs.Count == 0)
        {
            SetFrozen(true);
            SetTermTitle("选择目录以启动终端", "💲");
            return;
        }
        // After closing the active tab, the tab to its left is activated, or the first tab if it
        // was leftmost.
        if (_activePtyId == ptyId)
            await SwitchTabAsync(_tabs[Math.Max(0, idx - 1)].PtyId);
    }

    private async Task RemoveAllTabsAsync()
    {
        ResetOutputPump();
        foreach (var id in _terminalsCreated.ToList())
        {
            try { await RunJsAsync($"removeTerminal({id})"); } catch { }
        }
        _terminalsCreated.Clear();
        _acceptedOutput.Clear();
        _tabs.Clear();
        _activePtyId = 0;
        UpdateTabBarVisibility();
    }

    private async Task MaskTabAsync(int ptyId, string message)
    {
        var tab = _tabs.FirstOrDefault(t => t.PtyId == ptyId);
        if (tab is null) return;
        tab.IsTerminated = true;
        _acceptedOutput.TryRemove(ptyId, out _);
        await RunJsAsync($"maskTerminal({ptyId},'{JsEscape(message)}')");
    }

    private Task WriteTerminalAsync(int ptyId, string base64)
    {
        try
        {
            _output.Append(ptyId, Convert.FromBase64String(base64));
            ScheduleOutput();
        }
        catch (Exception ex)
        {
            FailOutput(ex.Message);
        }
        return Task.CompletedTask;
    }

    private void TriggerResize(int ptyId) => RunJsAsync($"resizeTerminal({ptyId})");

    private void FocusTerminal(int ptyId) => RunJsAsync($"focusTerminal({ptyId})");

    private void UpdateTabBarVisibility()
        => TabBarBorder.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

    private async void OnTabClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: int pid }) return;
        await SwitchTabAsync(pid);
        FocusTerminal(pid);
        e.Handled = true;
    }

    private async void OnTabClose(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: int pid }) return;
        e.Handled = true;
        // The last remaining tab cannot be closed from its ✕. Closing it is done from the session
        // menu.
        if (_tabs.Count <= 1) return;
        var tab = _tabs.FirstOrDefault(t => t.PtyId == pid);
        if (tab is null) return;
        // A masked tab's PTY is already gone, so only the local tab is removed.
        if (!tab.IsTerminated)
        {
            _activeSessions.Remove(pid);
            await _conn.ClosePtyAsync(pid);
            ScheduleListPty();
        }
        await CloseTabLocalAsync(pid);
    }

    // ---- Terminal header / frozen overlay ----

    private void SetTermTitle(string title, string icon)
    {
        TermTitleText.Text = title;
        TermTitleIcon.Text = icon;
    }

    /// <summary>
    /// Any normal freeze or unfreeze also clears the offline state. Callers that must keep an
    /// offline overlay avoid calling this while offline.
    /// </summary>
    private void SetFrozen(bool frozen)
    {
        _frozen = frozen;
        _offlineFrozen = false;
        TerminalWebView.Visibility = frozen ? Visibility.Hidden : Visibility.Visible;
        FrozenOverlay.Visibility = frozen ? Visibility.Visible : Visibility.Collapsed;
        FrozenIcon.Text = "⏸";
        FrozenMessage.Text = "选择目录或添加会话以启动终端";
        FrozenHint.Text = "在左侧目录树右键可快速启动 AI CLI";
        TermStatusDot.Fill = (System.Windows.Media.Brush)FindResource(frozen ? "TextHint" : "StatusGreen");
        if (frozen)
        {
            LatencyText.Text = "";
            SetTermTitle("未连接", "💲");
        }
    }

    private void SetOfflineFrozen(string reason)
    {
        _offlineFrozen = true;
        TerminalWebView.Visibility = Visibility.Hidden;
        FrozenOverlay.Visibility = Visibility.Visible;
        FrozenIcon.Text = "⚠";
        FrozenMessage.Text = reason switch
        {
            "stream_closed" => "Agent 连接中断",
            "heartbeat_timeout" => "Agent 心跳超时(机器无响应)",
            "kicked" => "Agent 被管理员踢出",
            "replaced" => "Agent 被新进程替代",
            "agent_dead_at_pair" => "Agent 已离线",
            _ => "Agent 离线 (" + reason + ")"
        };
        FrozenHint.Text = "输入已暂停,等待 Agent 重新连接…";
        TermStatusDot.Fill = (System.Windows.Media.Brush)FindResource("StatusRed");
    }

    private bool CanUseTerminal(PtyTab? tab)
        => tab is not null && !tab.IsTerminated && _terminalsCreated.Contains(tab.PtyId) && !_pendingSetup.ContainsKey(tab.PtyId);

    private void ClearOfflineFrozen()
    {
        _offlineFrozen = false;
        SetFrozen(!CanUseTerminal(_tabs.FirstOrDefault(t => t.PtyId == _activePtyId)));
    }

    private void SetRTT(RTTMeasurements measurements)
    {
        static string Sample(double? ms) => ms.HasValue ? $"{ms.Value:F1}ms" : "未采样";

        if (_conn.CurrentState != RTConn.State.Paired) return;
        LatencyText.Text = measurements.Text;
        var queue = _conn.SendQueue;
        LatencyText.ToolTip = measurements.Explanation + "\n"
                              + $"发送排队 {queue.Bytes}B / {queue.Frames}帧，队首 {queue.AgeMs:F1}ms；Dispatcher {Sample(_dispatcherMilliseconds)}\n"
                              + $"终端待消费 {_output.PendingBytes}B；最近一批消费确认 {Sample(_output.LastConsumptionMilliseconds)}（含桥接/Dispatcher，不代表像素呈现）";
        // Red means a timeout or any sample at or above 300 ms. Orange means stale samples or
        // 100–299 ms. Green means all fresh and under 100 ms. For example, a maximum of 150 ms
        // with all samples fresh shows orange.
        string brush = measurements.HasTimeout || measurements.Maximum >= 300 ? "StatusRed"
            : !measurements.AllFresh ? "StatusOrange"
            : measurements.Maximum < 100 ? "StatusGreen"
            : "StatusOrange";
        LatencyText.Foreground = (System.Windows.Media.Brush)FindResource(brush);
    }

    private void RegisterConnectionForIpc() => App.ActiveConnection = _conn;

    // ---- Sessions & PTY ----

    private const string SentinelMarker = "__RELAYTERM_READY__";
    // The empty quotes keep the marker out of the terminal's echo of the typed line, so only the
    // shell's output of the echo holds it.
    private const string SentinelCommand = "echo __RELAYTERM_''READY__";
    private const double SetupTimeoutSeconds = 3;

    // The protocol has no "allocate id" request, so PTY ids are allocated client-side.
    private int _nextPtyId = 1;
    private readonly Dictionary<int, string> _activeSessions = new(); // local ptyId -> cwd
    // PTY setup state machine: ptyId -> context while waiting for agent ready.
    // PTY is NOT added to _tabs or a visible tab until setup completes.
    private readonly Dictionary<int, PtySetupContext> _pendingSetup = new();
    // Multiple callers (auto-create on first PAIRED, "+" button, session panel) can each be awaiting
    // the async pty.list response at the same time, so a single completion-source field isn't safe
    // — each caller registers its own source here before sending, and OnPtyList resolves all of them.
    private readonly List<TaskCompletionSource<List<PtyInfo>?>> _ptyListWaiters = new();
    private readonly Dictionary<string, List<TaskCompletionSource<FsResult?>>> _directoryListWaiters = new();
    private string _directoryRootPath = ".";
    private List<PtyInfo> _sessionsSnapshot = [];
    private bool _frozen = true;
    private readonly HashSet<int> _terminalsCreated = new();
    private readonly TerminalOutputBuffer _output = new();
    private readonly EnvVarStore _envStore = new();
    private readonly RTConn _conn = new() { AutomaticRecovery = true, DirectedPtyRouting = true };
    private readonly PathValidationCoordinator _validator = new();
    private readonly ObservableCollection<HostInfo> _hosts = [];
    private readonly ObservableCollection<SessionUser> _sessions = []; // local PTY sessions (本机会话)
    private readonly ObservableCollection<PtyTab> _tabs = [];
    private readonly ObservableCollection<DirNode> _dirRoots = [];
    private readonly Dictionary<string, string> _controllerNicknames = new();
    private readonly Dictionary<string, string> _controllerNicknameHistory = new();
    private string _lastPairCode = "";

    private bool _pendingAutoCreate;
    private bool _pendingReconnectRecover;
    private string? _pendingEnvCommands;
    private int _sessionEpoch;
    private bool _creationPending;
    private bool _webviewReady;
    private bool _offlineFrozen;
    private int _activePtyId;
    private bool _outputPosted;
    private DispatcherTimer? _outputWatchdog;
    private bool _outputFailed;
    private readonly AdminApiClient _admin;
    private readonly AppSettings _settings;
    private DispatcherTimer? _pollTimer;
    private bool _pollInFlight;
    private HostInfo? _currentHost;
    private ConnectPanel? _openPanel;

    // Accepts output only from PTYs under our own setup/tab lifetime; entries are removed when
    // their tab closes, is masked, or setup is abandoned.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte> _acceptedOutput = new();
    private readonly object _uiGate = new();
    private readonly Queue<(long Generation, Action Work, int Bytes, double EnqueuedAt)> _uiPending = new();
    private int _uiBytes;
    private bool _uiPosted;
    private double? _dispatcherMilliseconds;
    private TransferListDialog? _transfersWindow;

    public MainWindow(AdminApiClient admin, AppSettings settings)
    {
        _admin = admin;
        _settings = settings;
        _lastPairCode = settings.LastPairCode;

        InitializeComponent();
        HostList.ItemsSource = _hosts;
        SessionList.ItemsSource = _sessions;
        TabStrip.ItemsSource = _tabs;
        DirTree.ItemsSource = _dirRoots;
        _hosts.CollectionChanged += (_, _) => UpdateHostEmptyState();
        UpdateHostEmptyState();

        SetStatusBar(BarState.Idle);
        StatusInfo.Text = $"已登录 {_admin.CurrentUsername} · {_settings.ServerHost}:{_settings.AdminPort}";
        VersionText.Text = "RelayTerm v" + ProductVersion();
        _conn.Consent.PromptAsync = (request, ct) => EndpointTrustDialog.AskAsync(this, request, ct);
        _conn.Consent.SaveFailed = error => Dispatcher.BeginInvoke(() => MessageBox.Show(this, "永久信任保存失败，请求已拒绝：\n" + error, "RelayTerm", MessageBoxButton.OK, MessageBoxImage.Error));
        WireConnectionEvents();
        RegisterConnectionForIpc();

        Loaded += async (_, _) =>
        {
            await PollAsync();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _pollTimer.Tick += async (_, _) => await PollAsync();
            _pollTimer.Start();
            StartTransferIndicator();
            await InitializeTerminalAsync();
        };
        Closed += async (_, _) =>
        {
            _pollTimer?.Stop();
            _pollTimer = null;
            App.ClearConnection(_conn);
            try { await _conn.DisposeAsync(); } catch { }
        };
    }

    /// <summary>
    /// This is a monotonic time in seconds, unaffected by wall-clock changes. Queue and output
    /// timings subtract two of these values.
    /// </summary>
    private static double UiNow() => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Every connection event is queued through here with a byte cost of at least 128, or the
    /// connection's event size if larger. The budget is 16384 queued events or 16 MiB in total.
    /// That total counts queued UI work plus terminal output not yet consumed. For example, 15 MiB
    /// of unconsumed output leaves about 1 MiB for queued events. When the budget would be
    /// exceeded, the event is not queued and the connection is told of a client failure instead.
    /// </summary>
    private void PostConnectionUi(Action work, int bytes = 0)
    {
        var overflow = false;
        const int maxEvents = 16384, maxBytes = 16 * 1024 * 1024;
        // Byte accounting must match what DrainConnectionUi subtracts. The item carries this same
        // adjusted value, so _uiBytes returns to zero once the queue is empty.
        bytes = Math.Max(128, Math.Max(bytes, _conn.EventBytes));
        lock (_uiGate)
        {
            if (_uiPending.Count >= maxEvents || _uiBytes + (long)bytes + _output.PendingBytes > maxBytes)
            {
                overflow = true;
            }
            else
            {
                _uiPending.Enqueue((_conn.EventGeneration, work, bytes, UiNow()));
                _uiBytes += bytes;
                // Only one drain is posted at a time. _uiPosted is cleared only by the drain, and
                // only after it finds the queue empty under the lock, so an enqueue racing with
                // the last dequeue still gets drained.
                if (!_uiPosted) { _uiPosted = true; Dispatcher.BeginInvoke(DrainConnectionUi); }
            }
        }
        if (overflow) _conn.ReportClientFailure("Dispatcher/output backlog exceeded budget");
    }

    /// <summary>
    /// Runs on the dispatcher and handles at most 256 items per pass, then re-posts itself. This
    /// lets input and rendering run between batches of connection events.
    /// </summary>
    private void DrainConnectionUi()
    {
        for (var i = 0; i < 256; i++)
        {
            (long Generation, Action Work, int Bytes, double EnqueuedAt) item;
            lock (_uiGate)
            {
                // Clearing _uiPosted under the same lock as the emptiness check keeps
                // PostConnectionUi from seeing a stale "posted" flag and leaving work stranded.
                if (_uiPending.Count == 0) { _uiPosted = false; return; }
                item = _uiPending.Dequeue();
            }

            try
            {
                // Events raised under an older connection generation are dropped without running.
                // Their bytes are still released by the finally block.
                if (item.Generation != _conn.Generation) continue;
                // This records how long the item waited in the queue, in milliseconds. SetRTT
                // shows it in the latency tooltip.
                _dispatcherMilliseconds = Math.Max(0, (UiNow() - item.EnqueuedAt) * 1000);
                item.Work();
            }
            finally { lock (_uiGate) _uiBytes -= item.Bytes; }
        }

        // Preserve the user's input/render loop; never starve it by draining the full budget.
        Dispatcher.BeginInvoke(DrainConnectionUi);
    }

    private void WireConnectionEvents()
    {
        _conn.RecoveryScheduled += (attempt, seconds) => PostConnectionUi(() => StatusText.Text = $"正在重连（第 {attempt} 次，{seconds}s 后）");
        _conn.Paired += info => PostConnectionUi(() => OnPaired(info));
        _conn.PairFailed += msg => PostConnectionUi(() => OnPairFailed(msg));
        _conn.Disconnected += msg => PostConnectionUi(() => OnDisconnected(msg));
        _conn.LogError += msg => PostConnectionUi(() => StatusInfo.Text = msg);
        // Output is filtered before queueing, so only PTYs with an _acceptedOutput entry consume
        // budget. The cost passed is the base64 length.
        _conn.PtyOutput += (id, b64) => { if (_acceptedOutput.ContainsKey(id)) PostConnectionUi(() => OnPtyOutput(id, b64), b64.Length); };
        // Buffer-sparing notifications use a small fixed cost; list responses are API-bounded.
        _conn.PtyListReceived += list => PostConnectionUi(() => OnPtyList(list));
        _conn.PtyExited += (id, code) => PostConnectionUi(() => OnPtyExited(id, code));
        _conn.PtyError += (id, reason) => PostConnectionUi(() => OnPtyErrorMsg(id, reason));
        _conn.LatencyMeasured += (rtt, cpu, mem) => PostConnectionUi(() => OnLatency(rtt, cpu, mem));
        _conn.RTTUpdated += measurements => PostConnectionUi(() => SetRTT(measurements));
        _conn.AgentOffline += reason => PostConnectionUi(() => OnAgentOffline(reason));
        _conn.AgentOnline += mid => PostConnectionUi(() => OnAgentOnline(mid));
        _conn.Kicked += (reason, by) => PostConnectionUi(() => OnKicked(reason, by));
        // The modal dialog is shown after this drain returns, so events keep draining while it is open.
        _conn.ControllerListReceived += (list, limit, cur) => PostConnectionUi(() => Dispatcher.BeginInvoke(() => OnControllerList(list, limit, cur)));
        _conn.ControllerJoined += (id, nick) => PostConnectionUi(() => OnControllerJoined(id, nick));
        _conn.ControllerLeft += id => PostConnectionUi(() => OnControllerLeft(id));
        _conn.FsResultReceived += result => PostConnectionUi(() => OnFsResult(result));
    }

    // Runs every 5s independently of the pairing state machine and refreshes the host list.
    private async Task PollAsync()
    {
        // This skips a tick while the previous fetch is still running, since a fetch can take
        // longer than the 5 s interval.
        if (_pollInFlight) return;
        _pollInFlight = true;
        try
        {
            var list = await _admin.FetchAgentsAsync();
            MergeHostList(list);
        }
        catch (Exception ex)
        {
            // A failure after the session has expired sends the user back to login instead of
            // showing the error.
            if (!_admin.IsLoggedIn)
            {
                ((App)Application.Current).Relogin();
                return;
            }
            StatusInfo.Text = "刷新失败: " + ex.Message;
        }
        finally { _pollInFlight = false; }
    }

    /// <summary>
    /// The prefixes keep a machine id from ever colliding with an equal-looking pairing code.
    /// </summary>
    private static string HostKey(HostInfo h) => h.MachineId.Length > 0 ? "m:" + h.MachineId : "c:" + h.Code;

    private void MergeHostList(List<HostInfo> fresh)
    {
        // Sorting by machine id, or by code when there is no machine id, gives newly added hosts a
        // stable order.
        fresh.Sort((a, b) => string.CompareOrdinal(a.MachineId.Length > 0 ? a.MachineId : a.Code, b.MachineId.Length > 0 ? b.MachineId : b.Code));
        var byKey = new Dictionary<string, HostInfo>();
        foreach (var existing in _hosts)
            byKey[HostKey(existing)] = existing;
        var freshKeys = new HashSet<string>();
        foreach (var host in fresh)
        {
            var key = HostKey(host);
            freshKeys.Add(key);
            if (byKey.TryGetValue(key, out var existing))
            {
                // Same Agent, new pairing code: update in place so selection/HostList stays stable.
                existing.Code = host.Code;
                existing.Owner = host.Owner;
                existing.ProtocolVersion = host.ProtocolVersion;
                existing.AppVersion = host.AppVersion;
                existing.HomeDir = host.HomeDir;
                existing.Os = host.Os;
                existing.Cpu = host.Cpu;
                existing.Mem = host.Mem;
                existing.ControllerCount = host.ControllerCount;
                existing.Controllers = host.Controllers;
                existing.Payload = host.Payload;
                existing.ConnectTime = host.ConnectTime;
            }
            else
            {
                _hosts.Add(host);
            }
        }
        // Removal runs backwards so RemoveAt does not shift items still to be checked. A removed
        // host also clears the current host reference.
        for (var i = _hosts.Count - 1; i >= 0; i--)
        {
            if (freshKeys.Contains(HostKey(_hosts[i]))) continue;
            if (ReferenceEquals(_hosts[i], _currentHost)) _currentHost = null;
            _hosts.RemoveAt(i);
        }
    }

    private void UpdateHostEmptyState()
        => HostListEmpty.Visibility = _hosts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnHostSelected(object sender, SelectionChangedEventArgs e)
    {
        if (HostList.SelectedItem is not HostInfo h) return;
        _currentHost = h;
        Title = "Nexus Client - " + h.DisplayName;
    }

    // Double-click on a host: no code -> empty new-host dialog; unknown Agent -> new-host dialog
    // prefilled with its code; known Agent -> connect straight away.
    private void OnHostDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HostList.SelectedItem is not HostInfo h) return;
        if (string.IsNullOrEmpty(h.Code))
        {
            ShowConnectPanel(ConnectPanelMode.NewHost, h);
            return;
        }
        if ((h.MachineId.Length > 0 && _settings.ConfirmedMachines.Contains(h.MachineId)) || _settings.ConfirmedAgentCodes.Contains(h.Code))
            DirectConnect(h);
        else
            ShowConnectPanel(ConnectPanelMode.NewHost, h, h.Code);
    }

    private void OnAddHost(object sender, RoutedEventArgs e) => ShowConnectPanel(ConnectPanelMode.NewHost);

    private async void DirectConnect(HostInfo host)
    {
        await ResetSessionStateAsync();
        _currentHost = host;
        _lastPairCode = host.Code;
        host.Status = HostStatus.Connecting;
        Title = "Nexus Client - " + host.DisplayName;
        SetStatusBar(BarState.Connecting);
        var nickname = string.IsNullOrEmpty(_settings.LastNickname) ? Environment.UserName : _settings.LastNickname;
        await _conn.ConnectAndPairAsync(_settings.ServerHost, _settings.QuicPort, host.Code, nickname);
    }

    /// <summary>
    /// Old flows are invalidated before the connection is disposed, so their awaits end instead of
    /// acting on the new connection. PTY ids restart at 1 for the next agent.
    /// </summary>
    private async Task ResetSessionStateAsync()
    {
        InvalidateDirectoryOccupancy();
        DirTree.IsEnabled = false;
        DirRefreshButton.IsEnabled = false;
        _validator.Fail("连接正在切换，请重新验证路径");
        try { await _conn.DisposeAsync(); } catch { }
        _nextPtyId = 1;
        _activeSessions.Clear();
        CleanupAllSetup();
        _pendingAutoCreate = false;
        _pendingReconnectRecover = false;
        ResetOutputPump();
        _pendingEnvCommands = null;
        _controllerNicknames.Clear();
        _sessions.Clear();
        UpdateSessionsHeader();
        _dirRoots.Clear();
        await RemoveAllTabsAsync();
        SetFrozen(true);
    }

    private void ShowConnectPanel(ConnectPanelMode mode, HostInfo? host = null, string prefillCode = "", string cwd = "", string? failMessage = null)
    {
        // For new hosts, only the given code is used. Other modes fall back to the last pairing
        // code.
        var initialCode = mode == ConnectPanelMode.NewHost ? prefillCode : prefillCode.Length > 0 ? prefillCode : _lastPairCode;
        var machineId = host?.MachineId ?? _conn.AgentMachineId;
        var os = host?.Os ?? _conn.AgentOs;
        var initialCwd = mode == ConnectPanelMode.EditSession ? cwd : (cwd.Length > 0 ? cwd : (host?.HomeDir ?? _conn.AgentHomeDir));
        var onLiveAgent = _conn.CurrentState == RTConn.State.Paired && _conn.IsAgentAlive;

        var panel = new ConnectPanel(mode, _settings, _envStore, initialCode, initialCwd, os, machineId,
                                     onLiveAgent, _conn.AgentHomeDir, cwd.Length > 0) { Owner = this };
        panel.RequestPair = (code, nick) => StartPanelPairAsync(code, nick);
        panel.ValidatePath = BeginPathValidation;
        panel.RequestDirectory = path => _conn.SendFsOp("list", path);
        panel.ControllerId = _conn.ControllerId;
        panel.RequestSessions = () => _conn.ListPtyAsync();
        _openPanel = panel;

        if (failMessage is not null)
            panel.Loaded += (_, _) => panel.PairFailed(failMessage);

        bool confirmed = panel.ShowDialog() == true;
        // Any validation still pending when the dialog closes is failed, so its callback cannot
        // reach a closed panel.
        _validator.Fail("路径验证已取消");
        _openPanel = null;
        if (!confirmed) return;

        if (mode is ConnectPanelMode.NewHost or ConnectPanelMode.NewSession or ConnectPanelMode.EditSession)
        {
            _lastPairCode = panel.PairCode;
            _settings.LastPairCode = panel.PairCode;
            _settings.Save();
        }

        switch (mode)
        {
            case ConnectPanelMode.NewSession:
            case ConnectPanelMode.NewHost:
                // Creation runs only after the dialog closes, using the directory and
                // explicit-choice flag confirmed in it.
                AllocateAndCreatePty(LastPathComponent(panel.Cwd), panel.EnvCommands, panel.Cwd, directoryExplicitlySelected: panel.DirectoryExplicitlySelected);
                if (mode == ConnectPanelMode.NewHost)
                    _conn.SendFsOp("list", ".");
                break;
            case ConnectPanelMode.EditSession:
                break;
        }
    }

    private async Task StartPanelPairAsync(string code, string nickname)
    {
        _lastPairCode = code;
        await ResetSessionStateAsync();
        _currentHost = _hosts.FirstOrDefault(h => h.Code == code);
        if (_currentHost is not null) _currentHost.Status = HostStatus.Connecting;
        SetStatusBar(BarState.Connecting);
        await _conn.ConnectAndPairAsync(_settings.ServerHost, _settings.QuicPort, code, nickname);
    }

    private PathValidationStart BeginPathValidation(string path, Action<bool, string> onResult)
    {
        // Only one path validation may be outstanding at a time. A list request that cannot be
        // sent reports offline without registering a validation.
        if (_validator.HasPending) return PathValidationStart.Busy;
        if (!_conn.SendFsOp("list", path)) return PathValidationStart.Offline;
        _validator.Begin(path, onResult);
        return PathValidationStart.Started;
    }

    // ---- Connection event handlers ----

    private void OnPaired(PairedInfo info)
    {
        // A pending reconnect means tabs must be checked against the agent's PTY list before the
        // offline overlay is lifted. OnPtyList clears it then.
        bool reconnect = _pendingReconnectRecover;
        // Agent is back and paired again — ensure no stale OFFLINE overlay lingers.
        if (!reconnect) ClearOfflineFrozen();
        var host = _hosts.FirstOrDefault(h => h.MachineId == info.MachineId && info.MachineId.Length > 0)
                   ?? _hosts.FirstOrDefault(h => h.Code == info.Code);
        if (host is not null)
        {
            if (host.MachineId.Length == 0) host.MachineId = info.MachineId;
            host.Status = HostStatus.Online;
            _currentHost = host;
        }
        // A successfully paired machine id and code are remembered, so a later double-click
        // connects without the dialog.
        if (info.MachineId.Length > 0 && !_settings.ConfirmedMachines.Contains(info.MachineId))
        {
            _settings.ConfirmedMachines.Add(info.MachineId);
            _settings.Save();
        }
        if (info.Code.Length > 0 && !_settings.ConfirmedAgentCodes.Contains(info.Code))
        {
            _settings.ConfirmedAgentCodes.Add(info.Code);
            _settings.Save();
        }
        SetStatusBar(BarState.Connected, _currentHost?.DisplayName ?? info.Os);

        if (_openPanel is not null)
        {
            _openPanel.ControllerId = _conn.ControllerId;
            _openPanel.PairSucceeded(info.HomeDir, info.Os, info.MachineId);
        }
        else
        {
            // Pairing succeeded without the dialog: create the init PTY on first pair;
            // after a transport drop, confirm which PTYs survived before recreating anything.
            _pendingAutoCreate = !reconnect;
        }
        // (Re)populate the directory tree's single root at this session's HomeDir.
        RefreshDirectoryTree();
        PollAsync(); // immediately reflect online state in the local host list
    }

    private void OnPairFailed(string msg)
    {
        // A pair failure while a path validation is pending is treated as that validation failing.
        // Host status and the dialog are left alone.
        if (_validator.HasPending) { _validator.Fail("路径验证失败，请重试"); return; }
        if (_currentHost is not null) _currentHost.Status = HostStatus.Offline;
        SetStatusBar(BarState.Disconnected);

        if (_openPanel is not null)
        {
            // Pairing failed on the open dialog's own attempt — surface it there instead of
            // stacking a second dialog.
            _openPanel.PairFailed(msg);
            return;
        }
        // Pairing failed without the dialog — reopen it with the failure shown inline. It is
        // shown after this drain returns, so the panel's own pairing events still reach it.
        Dispatcher.BeginInvoke(() => ShowConnectPanel(ConnectPanelMode.NewHost, failMessage: msg));
    }

    private void OnDisconnected(string msg)
    {
        // Tabs are kept for recovery. Setup and output state are dropped, because they belong to
        // the old connection generation.
        InvalidateDirectoryOccupancy();
        DirTree.IsEnabled = false;
        DirRefreshButton.IsEnabled = false;
        _validator.Fail("连接已中断，请在重连后验证路径");
        _pendingAutoCreate = false;
        _pendingReconnectRecover = true;
        CleanupAllSetup();
        ResetOutputPump();
        // Tabs stay on disconnect; only tab closes and pty.exited/pty.error remove or mask them.
        LatencyText.Text = "";
        LatencyText.Foreground = (System.Windows.Media.Brush)FindResource("StatusOrange");
        LatencyText.ToolTip = "上一代 RTT 已失效，连接恢复后重新采样。";
        SetOfflineFrozen(msg);
        SetStatusBar(_conn.IsRecovering ? BarState.Reconnecting : BarState.Disconnected);
    }

    private async void OnKicked(string reason, string by)
    {
        InvalidateDirectoryOccupancy();
        DirTree.IsEnabled = false;
        DirRefreshButton.IsEnabled = false;
        _openPanel?.PairFailed("控制端连接已结束，请重新连接");
        _validator.Fail("连接已中断，请重试路径验证");
        CleanupAllSetup();
        SetFrozen(true);
        await RemoveAllTabsAsync();
        if (_currentHost is not null) _currentHost.Status = HostStatus.Offline;
        SetStatusBar(BarState.Disconnected);
        ShowError($"被踢出: {reason} (by {by})");
    }

    // Agent offline while our own connection stays open — freeze terminal, show OFFLINE badge.
    private void OnAgentOffline(string reason)
    {
        InvalidateDirectoryOccupancy();
        DirTree.IsEnabled = false;
        DirRefreshButton.IsEnabled = false;
        _openPanel?.PairFailed("Agent 已离线，请等待恢复连接");
        _validator.Fail("Agent 已离线，请在重连后重试");
        SetOfflineFrozen(reason);
        SetStatusBar(BarState.Reconnecting);
        if (_currentHost is not null) _currentHost.Status = HostStatus.Offline;
    }

    private void OnAgentOnline(string machineId)
    {
        _openPanel?.RestoreConnection(_conn.AgentHomeDir, _conn.AgentOs, machineId);
        // The overlay stays until OnPtyList has checked which PTYs survived the agent restart.
        SetOfflineFrozen("正在核对原有会话");
        SetStatusBar(BarState.Connected, _currentHost?.DisplayName ?? "");
        if (_currentHost is not null) _currentHost.Status = HostStatus.Online;
        _pendingReconnectRecover = true;
        RefreshDirectoryTree();
    }

    // MARK: - Kick/Takeover UI

    private void OnControllerList(List<RelayControllerInfo> list, int limit, int current)
    {
        var dlg = new ControllerListDialog(list, limit, current) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            var target = list.FirstOrDefault(c => c.Id == dlg.SelectedControllerId);
            _conn.TakeoverAsync(dlg.SelectedControllerId);
            SetTermTitle("接管: " + (target?.Nickname ?? dlg.SelectedControllerId), "🔄");
        }
        else
        {
            // Declining the takeover ends this connection.
            _conn.DisposeAsync().AsTask();
            if (_currentHost is not null) _currentHost.Status = HostStatus.Offline;
        }
    }

    private void OnControllerJoined(string id, string nickname)
    {
        _controllerNicknames[id] = nickname;
        _controllerNicknameHistory[id] = nickname;
        PollAsync();
    }

    private void OnControllerLeft(string id)
    {
        _controllerNicknames.Remove(id);
        PollAsync();
    }

    private void OnLatency(int rttMs, double cpu, double mem)
    {
        // Zero or negative values mean "not reported" and leave the previous figures unchanged.
        if (_currentHost is null || (cpu <= 0 && mem <= 0)) return;
        if (cpu > 0) _currentHost.Cpu = cpu;
        if (mem > 0) _currentHost.Mem = mem;
    }

    // MARK: - Statusbar

    private void SetStatusBar(BarState state, string agentName = "")
    {
        switch (state)
        {
            case BarState.Idle:
                StatusIcon.Text = "";
                StatusText.Text = "";
                break;
            case BarState.Connecting:
                StatusIcon.Text = "◦";
                StatusIcon.Foreground = (System.Windows.Media.Brush)FindResource("TextSecond");
                StatusText.Text = "正在连接…";
                break;
            case BarState.Connected:
                StatusIcon.Text = "●";
                StatusIcon.Foreground = (System.Windows.Media.Brush)FindResource("StatusGreen");
                StatusText.Text = agentName.Length > 0 ? "已连接 — " + agentName : "已连接";
                break;
            case BarState.Disconnected:
                StatusIcon.Text = "⚠";
                StatusIcon.Foreground = (System.Windows.Media.Brush)FindResource("StatusOrange");
                StatusText.Text = "连接已断开";
                break;
            case BarState.Reconnecting:
                StatusIcon.Text = "⟳";
                StatusIcon.Foreground = (System.Windows.Media.Brush)FindResource("StatusOrange");
                StatusText.Text = "正在重连…";
                break;
        }
    }

    private void OnLightningClicked(object sender, MouseButtonEventArgs e)
    {
        var menu = (ContextMenu)FindResource("LightningMenu");
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void OnPreferences(object sender, RoutedEventArgs e)
    {
        var dlg = new PreferencesDialog(_settings) { Owner = this };
        if (dlg.ShowDialog() == true) ((App)Application.Current).Relogin();
    }

    private void OnShowTransfers(object sender, RoutedEventArgs e)
    {
        if (_transfersWindow is not null) { _transfersWindow.Activate(); return; }
        _transfersWindow = new TransferListDialog(_conn.Transfers) { Owner = this };
        _transfersWindow.Closed += (_, _) => _transfersWindow = null;
        _transfersWindow.Show();
    }
    private void StartTransferIndicator()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            var n = _conn.Transfers.ActiveCount;
            TransferIndicator.Text = n > 0 ? $"⇅ {n}" : "";
            TransferIndicator.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }
    private static string ProductVersion() => RelayTerm.Remote.BuildIdentity.ProductVersion;

    private void OnAbout(object sender, RoutedEventArgs e)
        => MessageBox.Show(this, "RelayTerm Windows Client\n" +
                                 $"Version {ProductVersion()}\n" +
                                 "Protocol 2.3.0\n" +
                                 $"Build {RelayTerm.Remote.BuildIdentity.Sha256[..Math.Min(16, RelayTerm.Remote.BuildIdentity.Sha256.Length)]}\n\n" +
                                 "Remote Terminal Relay System\n远程终端中继 · 多端协同 · 实时接管",
                           "关于 RelayTerm", MessageBoxButton.OK, MessageBoxImage.Information);
    private void OnLogout(object sender, RoutedEventArgs e) => ((App)Application.Current).Relogin();
    private void OnExit(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    private void ShowError(string message)
        => MessageBox.Show(this, message, "连接错误", MessageBoxButton.OK, MessageBoxImage.Warning);

    private static string LastPathComponent(string path)
    {
        // Trailing separators are stripped first. For example, "/home/u/proj/" gives "proj", and
        // "/" gives "~". Both '/' and '\' are treated as separators.
        string trimmed = path.TrimEnd('/', '\\');
        if (trimmed.Length == 0) return "~";
        int idx = trimmed.LastIndexOfAny(['/', '\\']);
        if (idx < 0 || idx >= trimmed.Length - 1) return trimmed;
        return trimmed[(idx + 1)..];
    }

    private sealed class PtySetupContext
    {
        public string? EnvCommands;
        public string? PostRevealCommand;
        public int RetryCount;
        public DispatcherTimer? Timer;
        public string Title = "";
        public string SessionPath = "~";
    }

    private enum BarState
    {
        Idle,
        Connecting,
        Connected,
        Disconnected,
        Reconnecting,
    }
}
