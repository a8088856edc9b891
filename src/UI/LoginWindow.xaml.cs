/*
 * Collects server, user name and password, signs in through AdminApiClient and, on success, writes
 * the accepted values back to AppSettings. The constructor prefills the form from saved settings
 * and starts a warm-up call. OnLogin validates the input, splits an optional port off the server
 * text, and guards against overlapping attempts with _busy, which SetBusy keeps in step with the
 * enabled state of the inputs.
 */
using System;
using System.Threading;
using System.Windows;
using RelayTerm.Services;

namespace RelayTerm.UI
{
    public partial class LoginWindow : Window
    {
        private readonly AppSettings _settings;
        private readonly AdminApiClient _admin;
        private bool _busy;

        public LoginWindow(AppSettings settings, AdminApiClient admin)
        {
            InitializeComponent();

            _settings = settings;
            _admin = admin;

            ServerInput.ItemsSource = ServerCatalog.Entries;
            // A catalog entry is preselected only for the default port 8080; any other port is
            // shown as host:port text, e.g. host relay with port 9000 appears as relay:9000, which
            // OnLogin parses back.
            var found = _settings.AdminPort == 8080
                ? ServerCatalog.Entries.FirstOrDefault(e => e.Host == _settings.ServerHost)
                : null;
            if (found != null)
            {
                ServerInput.SelectedItem = found;
            }
            else
            {
                ServerInput.Text = _settings.AdminPort == 8080 ? _settings.ServerHost : $"{_settings.ServerHost}:{_settings.AdminPort}";
            }
            UserInput.Text = _settings.LastUsername ?? "";
            // A password staged by the preferences dialog takes priority over the last one that
            // signed in.
            PassInput.Password = _settings.PendingLoginPassword ?? _settings.LastPassword ?? "";

            _admin.WarmUp(_settings.ServerHost, _settings.AdminPort);

            Loaded += (_, _) =>
            {
                if (string.IsNullOrEmpty(UserInput.Text))
                {
                    UserInput.Focus();
                }
                else if (string.IsNullOrEmpty(PassInput.Password))
                {
                    PassInput.Focus();
                }
                else
                {
                    PassInput.Focus();
                }
            };
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a login request is still outstanding.
            if (_busy) return;

            var resolved = ServerCatalog.Resolve(ServerInput.Text ?? "");
            var user = (UserInput.Text ?? "").Trim();
            var pass = PassInput.Password ?? "";

            if (resolved.Length == 0)
            {
                ErrorText.Text = "请输入服务器地址";
                ServerInput.Focus();
                return;
            }
            if (user.Length == 0)
            {
                ErrorText.Text = "请输入用户名";
                UserInput.Focus();
                return;
            }
            if (pass.Length == 0)
            {
                ErrorText.Text = "请输入密码";
                PassInput.Focus();
                return;
            }

            string host;
            int port;
            var colon = resolved.IndexOf(':');
            // Only a colon after the first character followed by a parsable number splits off a
            // port: relay:9000 gives relay and 9000, while relay, :9000 and relay:abc are kept
            // whole as the host with port 8080.
            if (colon > 0 && int.TryParse(resolved.Substring(colon + 1), out var parsedPort))
            {
                host = resolved.Substring(0, colon);
                port = parsedPort;
            }
            else
            {
                host = resolved;
                port = 8080;
            }

            SetBusy(true);
            ErrorText.Text = "";
            StatusLine.Text = "登录中...";

            var (ok, message) = await _admin.LoginAsync(host, port, user, pass, CancellationToken.None);
            // If the window was closed while the request was in flight, nothing is shown and the
            // settings are left untouched.
            if (!IsVisible) return;

            if (!ok)
            {
                SetBusy(false);
                ErrorText.Text = message;
                StatusLine.Text = "";
                return;
            }

            _settings.ServerHost = host;
            _settings.AdminPort = port;
            _settings.LastUsername = user;
            _settings.LastPassword = pass;
            // Clears the staged password once it has been used successfully, so later openings
            // fall back to LastPassword.
            _settings.PendingLoginPassword = null;
            _settings.Save();

            StatusLine.Text = $"已登录 ({_admin.CurrentUsername} / {_admin.CurrentRole})";
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            LoginButton.IsEnabled = !busy;
            ServerInput.IsEnabled = !busy;
            UserInput.IsEnabled = !busy;
            PassInput.IsEnabled = !busy;
        }
    }
}
