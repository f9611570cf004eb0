/*
 * Shows the licence passed in and drives one GuardianManager. The guardian is started when the
 * window appears and by the start button, stopped by the stop button, and stopped and disposed on
 * close. Start and Stop run on a worker thread via RunGuardianAsync, while status changes arrive
 * by event and are marshalled to the UI thread. A timer reloads the guardian's log every 3
 * seconds, and each Start or Stop reloads it at once.
 */
namespace RenreRio;

/// <summary>Main window — licence info, the guardian's status, start/stop and its log</summary>
public class MainForm : Form
{
    private readonly GuardianManager _guardian = new();

    // UI elements
    private Label lblMerchant;
    private Label lblStatus;
    private Button btnStart;
    private Button btnStop;
    private TextBox txtLog;
    private readonly System.Windows.Forms.Timer logTimer = new() { Interval = 3000 };

    public MainForm(LicenseClient.LicenseResult license)
    {
        InitUI(license);
        _guardian.StatusChanged += OnStatusChanged;
        // Start returns a bool, so it is wrapped in a lambda to fit Action and its result is
        // dropped. Failures show up through StatusChanged instead.
        Shown += async (s, e) => await RunGuardianAsync(() => _guardian.Start());
        FormClosed += (s, e) =>
        {
            logTimer.Stop();
            // Unsubscribed before Stop, so the stopped status raised during shutdown never reaches
            // the closing form.
            _guardian.StatusChanged -= OnStatusChanged;
            _guardian.Stop();
            _guardian.Dispose();
        };
    }

    private void InitUI(LicenseClient.LicenseResult license)
    {
        Text = "满满助理";
        Size = new Size(520, 400);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        lblMerchant = new Label
        {
            Text = $"{license.MerchantName}  ·  {license.Plan}  ·  剩余 {license.DaysLeft} 天",
            Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold),
            Location = new Point(30, 20), Size = new Size(450, 30),
            ForeColor = Color.FromArgb(26, 26, 26),
        };

        lblStatus = new Label
        {
            Text = "守护程序：未启动", Font = new Font("Microsoft YaHei", 10F),
            Location = new Point(30, 63), Size = new Size(290, 24),
            ForeColor = Color.FromArgb(102, 102, 102),
        };

        btnStart = new Button
        {
            Text = "启动", Location = new Point(330, 58), Size = new Size(70, 30),
            FlatStyle = FlatStyle.Flat,
        };
        btnStart.Click += async (s, e) => await RunGuardianAsync(() => _guardian.Start());

        btnStop = new Button
        {
            Text = "停止", Location = new Point(410, 58), Size = new Size(70, 30),
            FlatStyle = FlatStyle.Flat,
        };
        btnStop.Click += async (s, e) => await RunGuardianAsync(_guardian.Stop);

        txtLog = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Microsoft YaHei", 8F),
            Location = new Point(30, 105), Size = new Size(450, 240),
            BackColor = Color.FromArgb(248, 248, 248),
        };

        logTimer.Tick += (s, e) => RefreshLog();
        logTimer.Start();

        Controls.AddRange(new Control[] { lblMerchant, lblStatus, btnStart, btnStop, txtLog });
    }

    // Start and Stop wait on the guardian process, so they run off the UI thread
    private async Task RunGuardianAsync(Action action)
    {
        // Both buttons stay off until the action finishes, so a Start and a Stop never overlap
        // from this window.
        btnStart.Enabled = btnStop.Enabled = false;
        await Task.Run(action);
        // The await resumes on the UI thread, so the buttons and log box can be touched directly
        // here.
        btnStart.Enabled = btnStop.Enabled = true;
        RefreshLog();
    }

    /// <summary>
    /// Bare \n line ends are turned into Environment.NewLine so the multiline TextBox breaks lines.
    /// </summary>
    private void RefreshLog() => txtLog.Text = _guardian.GetLastLog().Replace("\n", Environment.NewLine);

    // StatusChanged also comes from the guardian's timer thread
    private void OnStatusChanged(string status)
    {
        // BeginInvoke needs a window handle, so events arriving before the handle exists or after
        // disposal are dropped.
        if (!IsHandleCreated || IsDisposed) return;
        // BeginInvoke queues the update on the UI thread without blocking the guardian's thread.
        // Any status other than running or stopped, such as error, shows the error text.
        BeginInvoke(() => lblStatus.Text = "守护程序：" + status switch
        {
            "running" => "运行中",
            "stopped" => "已停止",
            _ => "出错",
        });
    }
}
