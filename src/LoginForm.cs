/*
 * Gates the app on a licence. When shown, it checks any cached token, and otherwise it waits for a
 * phone-and-password login. Either success goes through Pass, which sets License and closes the
 * form, so a caller running it in Application.Run treats a null License as no licence. A
 * successful login saves the token, so the next start can pass without typing.
 */
namespace RenreRio;

/// <summary>Licence gate — checks the cached token, else logs in with phone and password</summary>
public class LoginForm : Form
{
    private readonly LicenseClient _client = new();

    // UI elements
    private TextBox txtPhone;
    private TextBox txtPassword;
    private Label lblMessage;
    private Button btnLogin;

    /// <summary>Set only when the licence check or the login succeeded.</summary>
    public LicenseClient.LicenseResult? License { get; private set; }

    public LoginForm()
    {
        InitUI();
        // The check waits for Shown so the window and its message are visible while it runs. An
        // empty cache leaves the form idle for manual login.
        Shown += async (s, e) => await CheckCachedTokenAsync();
    }

    private void InitUI()
    {
        Text = "满满助理 · 登录";
        Size = new Size(380, 290);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        var lblTitle = new Label
        {
            Text = "登录满满助理",
            Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold),
            Location = new Point(30, 20), Size = new Size(300, 30),
            ForeColor = Color.FromArgb(26, 26, 26),
        };

        var lblPhone = new Label
        {
            Text = "手机号", Font = new Font("Microsoft YaHei", 9F),
            Location = new Point(30, 68), Size = new Size(60, 20),
        };
        txtPhone = new TextBox
        {
            Font = new Font("Microsoft YaHei", 9F),
            Location = new Point(95, 65), Size = new Size(235, 24),
        };

        var lblPassword = new Label
        {
            Text = "密码", Font = new Font("Microsoft YaHei", 9F),
            Location = new Point(30, 103), Size = new Size(60, 20),
        };
        txtPassword = new TextBox
        {
            Font = new Font("Microsoft YaHei", 9F), UseSystemPasswordChar = true,
            Location = new Point(95, 100), Size = new Size(235, 24),
        };

        lblMessage = new Label
        {
            Text = "", Font = new Font("Microsoft YaHei", 9F),
            Location = new Point(30, 135), Size = new Size(300, 40),
            ForeColor = Color.FromArgb(204, 51, 51),
        };

        btnLogin = new Button
        {
            Text = "登录", Font = new Font("Microsoft YaHei", 9F),
            Location = new Point(30, 185), Size = new Size(300, 34),
            FlatStyle = FlatStyle.Flat,
        };
        btnLogin.Click += async (s, e) => await LoginAsync();
        // Pressing Enter in either text box clicks btnLogin and so starts LoginAsync.
        AcceptButton = btnLogin;

        Controls.AddRange(new Control[] { lblTitle, lblPhone, txtPhone, lblPassword, txtPassword, lblMessage, btnLogin });
    }

    private async Task CheckCachedTokenAsync()
    {
        var token = ConfigManager.GetCachedToken();
        if (string.IsNullOrEmpty(token)) return;

        // The button is off during the check, so a login cannot run at the same time.
        btnLogin.Enabled = false;
        lblMessage.Text = "正在验证授权...";
        var result = await _client.CheckLicense(token!);
        btnLogin.Enabled = true;
        if (result.Valid)
        {
            Pass(result);
            return;
        }
        // Only a network_error status gets the connection message. Every other invalid result,
        // such as a refused token, asks the user to log in again.
        lblMessage.Text = result.Status == "network_error" ? "授权验证失败：网络连接失败" : "授权已失效，请重新登录";
    }

    private async Task LoginAsync()
    {
        btnLogin.Enabled = false;
        lblMessage.Text = "正在登录...";
        // Only the phone is trimmed; the password is sent as typed, spaces included.
        var result = await _client.Login(txtPhone.Text.Trim(), txtPassword.Text);
        btnLogin.Enabled = true;
        if (!result.Success)
        {
            lblMessage.Text = result.Error;
            return;
        }
        // The token is saved before Pass, so it is cached even though the form closes next. Token
        // is expected to be set whenever Success is true.
        ConfigManager.SaveToken(result.Token!);
        // The login reply already carries the merchant, plan and days left, so no separate licence
        // check is made before passing.
        Pass(new LicenseClient.LicenseResult
        {
            Valid = true, MerchantName = result.MerchantName, Plan = result.Plan, DaysLeft = result.DaysLeft,
        });
    }

    private void Pass(LicenseClient.LicenseResult license)
    {
        // License must be set before Close, because Close ends the Application.Run loop and the
        // caller reads it afterwards.
        License = license;
        Close();
    }
}
