/*
 * Asks the user whether requests from a remote source should be trusted and returns the answer as
 * a Task<bool>. AskAsync builds and shows the code-only window on the owner's dispatcher, then
 * waits on a TaskCompletionSource that the window's Closed event completes. Only the approve
 * button sets Approved, so deny, the window's close box and cancellation all yield false. A
 * cancellation registration closes the window from any thread by posting the close to the
 * dispatcher.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RelayTerm.Remote;

namespace RelayTerm.UI
{
    public sealed class EndpointTrustDialog : Window
    {
        private EndpointTrustDialog(ConsentRequest request)
        {
            Title = "RelayTerm · 信任来源";
            Width = 520; SizeToContent = SizeToContent.Height; MaxHeight = 680;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E));
            Foreground = System.Windows.Media.Brushes.White;

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "允许来自此来源的请求？", FontSize = 20, Margin = new Thickness(0,0,0,16) });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "来源 ID：" + request.SourceId, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new System.Windows.Controls.ScrollViewer
            {
                MaxHeight = 280, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Content = new System.Windows.Controls.TextBlock { Text = request.Summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,12) }
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "永久信任会将此来源写入偏好设置的信任名单，重启后仍然有效。执行命令、允许目录和同步删除仍受各自策略限制。",
                TextWrapping = TextWrapping.Wrap
            });

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            var approve = new System.Windows.Controls.Button { Content = "永久信任", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0,0,12,0) };
            var deny = new System.Windows.Controls.Button { Content = "拒绝", Padding = new Thickness(16, 8, 16, 8) };
            // Approve sets the flag before Close so the Closed handler in AskAsync reads true;
            // deny leaves it false.
            approve.Click += (_, _) => { Approved = true; Close(); };
            deny.Click += (_, _) => Close();
            buttons.Children.Add(approve);
            buttons.Children.Add(deny);
            panel.Children.Add(buttons);
            Content = panel;
        }

        private bool Approved { get; set; }

        public static async Task<bool> AskAsync(Window owner, ConsentRequest request, CancellationToken ct)
        {
            // Continuations run asynchronously so the awaiting caller does not resume inline
            // inside the Closed event on the UI thread.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EndpointTrustDialog? dialog = null;
            await owner.Dispatcher.InvokeAsync(() =>
            {
                // A cancelled token or a hidden owner completes with false without ever creating a
                // window.
                if (ct.IsCancellationRequested || !owner.IsVisible) { done.TrySetResult(false); return; }
                dialog = new EndpointTrustDialog(request) { Owner = owner };
                // Cancellation wins even after an approve click: a token cancelled before the
                // close turns the result into false.
                dialog.Closed += (_, _) => done.TrySetResult(dialog.Approved && !ct.IsCancellationRequested);
                dialog.Show();
            });
            // dialog is assigned inside the dispatcher callback, which has finished by this point;
            // if no window was created, the null-conditional makes the close a no-op. Disposing
            // the registration after the await keeps later cancellations from running the
            // callback.
            using var registration = ct.Register(() => owner.Dispatcher.BeginInvoke(() => dialog?.Close()));
            return await done.Task.ConfigureAwait(false);
        }
    }
}
