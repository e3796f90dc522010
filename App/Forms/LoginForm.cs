/*
 * A dialog that signs in with a user name or phone and a password, or through a web page. The
 * password path finishes at once. The web path creates a destination, shows and opens its
 * authorize link, then polls every two seconds until an account comes back or the check fails.
 * Both paths end in Finish, which stops polling, stores Account and closes the dialog with OK. The
 * static SignIn method first tries the saved access token and opens the dialog only when that
 * gives no account.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcceleriderLite.Extensions;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Models.SixPan;

namespace AcceleriderLite.Forms
{
    /// <summary>
    /// Sign-in by user name or phone and password, or through the web sign-in page.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly TextBox _user = new TextBox { Width = 200 };
        private readonly TextBox _password = new TextBox { Width = 200, PasswordChar = '*' };
        private readonly TextBox _link = new TextBox { Width = 240, ReadOnly = true };
        private readonly Label _message = new Label { AutoSize = true, ForeColor = Color.Red };
        /// <summary>
        /// This is a WinForms timer, so its ticks run on the UI thread. Only WebLoginAsync starts
        /// it, and Finish or a failed check stops it.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = 2000 };

        public SixAccount Account { get; private set; }

        public string Destination { get; set; }

        /// <summary>
        /// Exposes whatever text the red error label currently shows.
        /// </summary>
        public string Message => _message.Text;

        public LoginForm()
        {
            Text = "登录 6盘";
            ClientSize = new Size(300, 260);
            var login = new Button { Text = "登录", Width = 200 };
            var web = new Button { Text = "网页登录", Width = 200 };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20) };
            panel.Controls.AddRange(new Control[] { new Label { Text = "用户名/手机号" }, _user, new Label { Text = "密码" }, _password, login, web, _link, _message });
            Controls.Add(panel);
            AcceptButton = login;
            login.Click += async (s, e) => await LoginAsync(_user.Text, _password.Text);
            web.Click += async (s, e) => await WebLoginAsync();
            _poll.Tick += async (s, e) => await CheckDestinationAsync();
        }

        public async Task LoginAsync(string user, string password)
        {
            // A user name made only of spaces is rejected, but a password is refused only when
            // empty.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            {
                _message.Text = "请输入用户名和密码";
                return;
            }
            try
            {
                var account = await SixAccount.LoginWithUsernameOrPhoneAsync(user, password);
                // The account is refreshed before the dialog closes. An
                // AccountLoginFailedException from either call leaves the form open and shows its
                // message.
                await account.RefreshUserInfoAsync();
                Finish(account);
            }
            catch (AccountLoginFailedException ex)
            {
                _message.Text = ex.Message;
            }
        }

        public async Task WebLoginAsync()
        {
            Destination = await SixAccount.CreateDestinationAsync();
            // The link is built for the 6pan host and then rewritten, so a configured ApiServer
            // replaces its scheme, host and port.
            _link.Text = ("https://6pan.cn/authorize?destination=" + Destination).ApplyApiServer();
            _message.Text = "请在浏览器中打开上面的链接完成登录";
            OpenBrowser(_link.Text);
            _poll.Start();
        }

        public async Task CheckDestinationAsync()
        {
            try
            {
                // A null account means the web sign-in is not finished yet. This tick returns and
                // the running timer tries again two seconds later.
                var account = await SixAccount.LoginWithWebTokenAsync(Destination);
                if (account == null) return;
                // Only the web path stores the token in the config, where SignIn can reuse it on a
                // later start.
                DefaultConfig.AccessToken = account.AccessToken;
                DefaultConfig.Save();
                Finish(account);
            }
            catch (AccountLoginFailedException ex)
            {
                // A failure stops polling. The user must press the web button again, which creates
                // a new destination.
                _poll.Stop();
                _message.Text = ex.Message;
            }
        }

        private void Finish(SixAccount account)
        {
            _poll.Stop();
            Account = account;
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
            DialogResult = DialogResult.OK;
        }

        private static void OpenBrowser(string url)
        {
            try
            {
                // Passing a URL to Process.Start asks the shell to open it in the default browser.
                Process.Start(url);
            }
            catch (Exception)
            {
                // No browser here: the link stays on the form to be copied.
            }
        }

        /// <summary>
        /// Tries the saved access token first; null when the user closes the dialog.
        /// </summary>
        public static SixAccount SignIn()
        {
            // The awaited call runs through Task.Run and .Result so it does not wait on the UI
            // context. A null account falls through to the dialog.
            if (!string.IsNullOrEmpty(DefaultConfig.AccessToken))
            {
                var account = Task.Run(() => SixAccount.LoginWithAccessTokenAsync(DefaultConfig.AccessToken)).Result;
                if (account != null) return account;
            }
            using (var form = new LoginForm())
                return form.ShowDialog() == DialogResult.OK ? form.Account : null;
        }
    }
}
