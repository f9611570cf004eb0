/*
 * Runs the licence server from LicenseServer.exe inside the test process and checks LicenseClient
 * and LoginForm against it. That server refuses every login and every token, and a port with no
 * listener yields network errors.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RenreRio.Tests;

public class LicenseTests
{
    /// <summary>
    /// Static, so the server is started once and shared by every test in this class.
    /// </summary>
    private static readonly string Api = StartLicenseServer();

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port. Stopping releases it for the server, or
        // leaves it closed for the network-error test.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs the licence stand-in in this process on a free loopback port and waits until it listens.</summary>
    private static string StartLicenseServer()
    {
        var port = FreePort();
        var exe = Path.Combine(Ui.Dir, "LicenseServer.exe");
        // ExecuteAssembly runs the server's endless accept loop, so it gets a background thread
        // that does not keep the test process alive.
        new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(exe, new[] { $"http://127.0.0.1:{port}/" })) { IsBackground = true }.Start();
        // Makes up to 100 connection tries 100 ms apart, about 10 s in total, until the listener
        // accepts.
        for (var i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task ServerRefusesLoginAndLicence()
    {
        var client = new LicenseClient(Api);
        var login = await client.Login("13800000000", "secret");
        Assert.False(login.Success);
        Assert.Equal("账号未开通授权", login.Error);

        var license = await client.CheckLicense("some-token");
        Assert.False(license.Valid);
        Assert.Equal("unauthorized", license.Status);
    }

    [Fact]
    public async Task ClosedPortGivesNetworkErrors()
    {
        var client = new LicenseClient($"http://127.0.0.1:{FreePort()}");
        Assert.StartsWith("网络连接失败", (await client.Login("13800000000", "secret")).Error);
        Assert.Equal("network_error", (await client.CheckLicense("some-token")).Status);
    }

    [Fact]
    public void LoginWindowShowsRefusalsAndDoesNotPass()
    {
        // Points the licence address at the test server before the form is created.
        ConfigManager.SaveConfig(JsonSerializer.SerializeToElement(new { license = new { api_url = Api } }));
        ConfigManager.SaveToken("cached-token");
        LoginForm? gate = null;
        Ui.Run(() => gate = new LoginForm(), async form =>
        {
            await Ui.Until(() => Ui.Shows(form, "授权已失效"));
            // Phone then password, in the order the form adds its text boxes.
            var fields = form.Controls.OfType<TextBox>().ToArray();
            fields[0].Text = "13800000000";
            fields[1].Text = "secret";
            Ui.Find<Button>(form, "登录").PerformClick();
            await Ui.Until(() => Ui.Shows(form, "账号未开通授权"));
        });
        Assert.Null(gate!.License);
    }
}
