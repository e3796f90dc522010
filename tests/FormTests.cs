/*
 * Covers the sign-in form's username and web flows and the main window's plugin tab, all against
 * the shared stub server. The web flow posts credentials to the stub's /authorize endpoint in
 * place of a user signing in through a browser.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcceleriderLite.Anime;
using AcceleriderLite.Forms;
using AcceleriderLite.Models.Config;
using Xunit;

[Collection("server")]
public class FormTests
{
    private readonly StubServer _server;

    public FormTests(StubServer server) => _server = server;

    [Fact]
    public async Task UserNameSignInRefusesEmptyFieldsAndWrongPasswords()
    {
        var form = new LoginForm();
        // An empty password is rejected with the prompt message.
        await form.LoginAsync("demo", "");
        Assert.Equal("请输入用户名和密码", form.Message);
        await form.LoginAsync("demo", "wrong");
        Assert.Null(form.Account);
        Assert.NotEmpty(form.Message);
        // A phone number works as the login name and signs in the same demo user.
        await form.LoginAsync("13800000000", "demo123");
        Assert.Equal("demo", form.Account.Username);
    }

    [Fact]
    public async Task WebSignInSavesTheTokenThatTheNextStartUses()
    {
        var form = new LoginForm();
        await form.WebLoginAsync();
        // Before the destination is authorized, checking it gives no account.
        await form.CheckDestinationAsync();
        Assert.Null(form.Account);
        using (var client = new HttpClient())
        {
            var fields = new Dictionary<string, string> { ["username"] = "guest", ["password"] = "guest123" };
            // Posting the credentials with the form's destination authorizes it, and the next
            // CheckDestinationAsync call picks up the result.
            await client.PostAsync(_server.Url + "/authorize?destination=" + form.Destination, new FormUrlEncodedContent(fields));
        }
        await form.CheckDestinationAsync();
        Assert.Equal("guest", form.Account.Username);
        // Clearing the token in memory and then reloading the config shows that the token SignIn
        // uses came from the saved config file.
        DefaultConfig.AccessToken = "";
        DefaultConfig.Load();
        Assert.Equal("guest", LoginForm.SignIn().Username);
    }

    [Fact]
    public async Task AnUnknownDestinationShowsTheExpiredMessage()
    {
        // A destination the server does not recognize yields the expiry message.
        var form = new LoginForm { Destination = "unknown" };
        await form.CheckDestinationAsync();
        Assert.Equal("destination expired.", form.Message);
    }

    [Fact]
    public void TheMainWindowLoadsThePluginAsATab()
    {
        var plugins = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        Directory.CreateDirectory(plugins);
        // Copies the anime plugin's assembly into a Plugins folder next to the test binaries, so
        // the main window's plugin scan finds it.
        File.Copy(typeof(PluginMain).Assembly.Location, Path.Combine(plugins, "AcceleriderLite.Anime.dll"), true);
        var form = new MainForm(_server.Account);
        form.Show();
        Assert.Equal("B站资源插件", form.Plugins.Single().PluginName);
        Assert.Contains(form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>(), p => p.Text == "B站");
        // Puts the fixture account back as the static current account for later tests.
        MainForm.CurrentAccount = _server.Account;
    }
}
