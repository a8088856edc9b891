/*
 * Edits connection settings and the endpoint policy, saving both and closing itself shortly after
 * a successful save. The constructor fills the inputs from AppSettings and from the stored, not
 * the effective, EndpointPolicy values. ShowOverrides lists any policy that an environment
 * variable currently overrides. OnSave validates host and ports, saves AppSettings, then checks
 * the directory list before assigning the policy values; any failed check stops the save at that
 * step and reports it through SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using RelayTerm.Remote;
using RelayTerm.Services;

namespace RelayTerm.UI
{
    public partial class PreferencesDialog : Window
    {
        private readonly AppSettings _settings;

        public PreferencesDialog(AppSettings settings)
        {
            _settings = settings;
            InitializeComponent();

            HostInput.Text = settings.ServerHost;
            QuicPortInput.Text = settings.QuicPort.ToString();
            AdminPortInput.Text = settings.AdminPort.ToString();
            PasswordInput.Password = settings.PendingLoginPassword ?? settings.LastPassword;

            AllowExecCheck.IsChecked = EndpointPolicy.StoredAllowExec;
            AllowDeleteCheck.IsChecked = EndpointPolicy.StoredAllowSyncDelete;
            RootsInput.Text = string.Join(Environment.NewLine, EndpointPolicy.StoredAllowedRoots);
            TrustedInput.Text = string.Join(Environment.NewLine, EndpointPolicy.StoredTrustedSources);

            ShowOverrides();
            PolicyHint.Text = "本机 CLI 管道:" + IpcPipeName.Default() + "\n" +
                              "这些设置立即生效,不需要重新登录。环境变量 RELAYTERM_ALLOW_EXEC / RELAYTERM_ALLOWED_ROOTS / RELAYTERM_TRUSTED_SOURCES / RELAYTERM_ALLOW_SYNC_DELETE / RELAYTERM_MAX_FILE_SIZE 会在本次运行中覆盖这里的值。";
        }

        /// <summary>
        /// Each overridden setting adds one line showing the value actually in force; an empty
        /// override list is spelled out as allowing no directory or trusting no peer. With no
        /// overrides the banner is hidden.
        /// </summary>
        private void ShowOverrides()
        {
            var lines = new List<string>();
            if (EndpointPolicy.AllowExecOverridden)
            {
                lines.Add($"• RELAYTERM_ALLOW_EXEC → 当前实际{(EndpointPolicy.AllowExec ? "允许" : "禁止")}对端在本机执行命令");
            }
            if (EndpointPolicy.AllowSyncDeleteOverridden)
            {
                lines.Add($"• RELAYTERM_ALLOW_SYNC_DELETE → 当前实际{(EndpointPolicy.AllowSyncDelete ? "允许" : "禁止")} --delete 删除本机文件");
            }
            if (EndpointPolicy.AllowedRootsOverridden)
            {
                lines.Add($"• RELAYTERM_ALLOWED_ROOTS → 当前实际允许的目录:{(EndpointPolicy.AllowedRoots.Count == 0 ? "(空,任何目录都不允许)" : string.Join("; ", EndpointPolicy.AllowedRoots))}");
            }
            if (EndpointPolicy.TrustedSourcesOverridden)
            {
                lines.Add($"• RELAYTERM_TRUSTED_SOURCES → 当前实际信任:{(EndpointPolicy.TrustedSources.Count == 0 ? "(空,不信任任何对端)" : string.Join("; ", EndpointPolicy.TrustedSources))}");
            }
            if (EndpointPolicy.MaxFileSizeOverridden)
            {
                lines.Add($"• RELAYTERM_MAX_FILE_SIZE → 当前实际上限 {EndpointPolicy.MaxFileSize} 字节");
            }
            if (lines.Count == 0)
            {
                OverrideBanner.Visibility = Visibility.Collapsed;
                return;
            }
            OverrideDetail.Text = string.Join(Environment.NewLine, lines);
            OverrideBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Splits multi-line text into trimmed non-empty entries, so blank lines and surrounding
        /// spaces are dropped: " C:\a ", an empty line and "D:\b" yield C:\a and D:\b. Null gives
        /// an empty array.
        /// </summary>
        private static string[] Lines(string? raw) => (raw ?? "")
            .Split('\n')
            .Select(line => line.Trim().TrimEnd('\r'))
            .Where(line => line.Length > 0)
            .ToArray();

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var host = (HostInput.Text ?? "").Trim();
            if (host.Length == 0)
            {
                SetStatus("请输入服务器地址", isError: true);
                return;
            }
            // Ports must parse and lie in 1..65535; 0, negatives and non-numeric text are
            // rejected.
            if (!int.TryParse(QuicPortInput.Text, out var quicPort) || quicPort <= 0 || quicPort > 65535)
            {
                SetStatus("QUIC 端口无效", isError: true);
                return;
            }
            if (!int.TryParse(AdminPortInput.Text, out var adminPort) || adminPort <= 0 || adminPort > 65535)
            {
                SetStatus("Admin 端口无效", isError: true);
                return;
            }

            _settings.ServerHost = host;
            _settings.QuicPort = quicPort;
            _settings.AdminPort = adminPort;
            // The password is staged as pending rather than stored as LastPassword; LoginWindow
            // prefers it when prefilling and clears it after a successful login.
            _settings.PendingLoginPassword = PasswordInput.Password ?? "";
            _settings.Save();

            var roots = Lines(RootsInput.Text);
            // SafePath.TryNormalize serves only as a validity test; the roots are stored as typed,
            // not in normalized form.
            var invalidRoots = roots.Where(root => SafePath.TryNormalize(root) == null).ToArray();
            if (invalidRoots.Length > 0)
            {
                SetStatus("目录必须是绝对路径且不含 '..':" + invalidRoots[0], isError: true);
                return;
            }

            EndpointPolicy.AllowExec = AllowExecCheck.IsChecked == true;
            EndpointPolicy.AllowSyncDelete = AllowDeleteCheck.IsChecked == true;
            EndpointPolicy.AllowedRoots = roots;
            try
            {
                // Any exception from parsing the trusted ID list is shown as the status and ends
                // the save, so the dialog stays open.
                EndpointPolicy.TrustedSources = new HashSet<string>(EndpointPolicy.ParseIdList(TrustedInput.Text));
            }
            catch (Exception ex)
            {
                SetStatus("策略保存失败：" + ex.Message, isError: true);
                return;
            }

            // When an environment variable overrides any policy, the saved values are not the ones
            // in force, and the message says so.
            SetStatus(EndpointPolicy.AnyOverridden ? "✓ 已写入磁盘，但部分策略仍被环境变量覆盖，未生效" : "✓ 已保存，请重新登录", isError: false);

            // The delay gives the user about half a second to read the status before the dialog
            // closes. The timer stops itself so it fires only once, and does nothing once the
            // window has closed (a second Save, or the user closed it).
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(0.5)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!IsVisible) return;
                DialogResult = true;
                Close();
            };
            timer.Start();
        }

        private void SetStatus(string text, bool isError)
        {
            StatusLine.Text = text;
            // The brushes are looked up by key; FindResource throws if StatusRed or StatusGreen is
            // missing from the window's or application's resources.
            StatusLine.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "StatusRed" : "StatusGreen");
        }
    }
}
