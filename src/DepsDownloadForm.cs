/*
 * Shows a fixed-size progress window that makes sure two runtime bundles are unpacked beside the
 * executable, downloading any that are missing. EnsureDepsAsync walks the Deps table in order and
 * checks a marker file for each bundle. For each missing bundle it makes up to three attempts with
 * DownloadWithProgressAsync, then extracts the zip. The download loop reports progress through
 * Invoke, watches the _cancelled flag set by the Cancel button, and checks the finished file's
 * MD5. EnsureDepsAsync returns false on cancel or on any failure, showing a message box for
 * failures.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace RenreRio;

public class DepsDownloadForm : Form
{
    /// <summary>
    /// One client serves every download; its 30-minute timeout bounds a whole request, while the
    /// per-chunk 30-second limit below catches stalls.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    // Dependency definitions
    private static readonly (string name, string zipUrl, string zipFile, long expectedSize, string md5)[] Deps = new[]
    {
        ("Chrome 运行环境", "https://deps.example/chrome_150_cut_v1.1.zip",
         "chrome_150_cut_v1.1.zip", 156201695L, "33693da3b95869346f4509e699ad53ed"),
        ("Node.js + 网关", "https://deps.example/node_openclaw_v1.1.zip",
         "node_openclaw_v1.1.zip", 109069955L, "d36d44451b3bde38f001bd1f91e68f31"),
    };

    // UI elements
    private Label lblTitle;
    private Label lblStatus;
    private ProgressBar progressBar;
    private Label lblPercent;
    private Label lblSpeed;
    private Label lblDetail;
    private Button btnCancel;
    private Button btnMinimize;

    /// <summary>
    /// Set by the Cancel button and read between attempts and between chunks, so cancelling takes
    /// effect at the next check rather than during a pending read.
    /// </summary>
    private bool _cancelled;
    private readonly string _appDir;
    private readonly string _cacheDir;

    public DepsDownloadForm()
    {
        _appDir = AppDomain.CurrentDomain.BaseDirectory;
        // Downloaded zips are kept here; the folder is created up front so FileStream can create
        // files inside it.
        _cacheDir = Path.Combine(_appDir, "deps_cache");
        Directory.CreateDirectory(_cacheDir);
        InitUI();
    }

    private void InitUI()
    {
        Text = "满满助理 · 环境配置";
        Size = new Size(460, 260);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Icon = File.Exists(Path.Combine(_appDir, "app.ico")) ? new Icon(Path.Combine(_appDir, "app.ico")) : null;

        lblTitle = new Label
        {
            Text = "正在准备运行环境...",
            Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold),
            Location = new Point(30, 20), Size = new Size(400, 30),
            ForeColor = Color.FromArgb(26, 26, 26),
        };

        lblStatus = new Label
        {
            Text = "检测系统环境...",
            Font = new Font("Microsoft YaHei", 9F),
            Location = new Point(30, 55), Size = new Size(400, 20),
            ForeColor = Color.FromArgb(102, 102, 102),
        };

        progressBar = new ProgressBar
        {
            Location = new Point(30, 90), Size = new Size(325, 22),
            Style = ProgressBarStyle.Continuous, Maximum = 100,
        };

        lblPercent = new Label
        {
            Text = "0%", Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
            Location = new Point(365, 92), Size = new Size(60, 20),
            ForeColor = Color.FromArgb(26, 26, 26),
        };

        lblSpeed = new Label
        {
            Text = "", Font = new Font("Microsoft YaHei", 8F),
            Location = new Point(30, 120), Size = new Size(250, 16),
            ForeColor = Color.FromArgb(153, 153, 153),
        };

        lblDetail = new Label
        {
            Text = "", Font = new Font("Microsoft YaHei", 8F),
            Location = new Point(30, 140), Size = new Size(400, 16),
            ForeColor = Color.FromArgb(153, 153, 153),
        };

        btnCancel = new Button
        {
            Text = "取消", Location = new Point(280, 175), Size = new Size(70, 30),
            FlatStyle = FlatStyle.Flat,
        };
        // Cancel only raises the flag; the running download deletes its partial file, and
        // EnsureDepsAsync returns false at its next check.
        btnCancel.Click += (s, e) => { _cancelled = true; btnCancel.Enabled = false; };

        btnMinimize = new Button
        {
            Text = "最小化", Location = new Point(360, 175), Size = new Size(70, 30),
            FlatStyle = FlatStyle.Flat,
        };
        btnMinimize.Click += (s, e) => { WindowState = FormWindowState.Minimized; };

        Controls.AddRange(new Control[] { lblTitle, lblStatus, progressBar, lblPercent, lblSpeed, lblDetail, btnCancel, btnMinimize });
    }

    /// <summary>Check and download all deps. Returns true if all ready.</summary>
    public async Task<bool> EnsureDepsAsync()
    {
        foreach (var dep in Deps)
        {
            if (_cancelled) return false;

            // The display name picks the folder: names containing Chrome go to chrome, all others
            // to node. A bundle counts as installed only when its marker file exists, so a folder
            // missing chrome.dll or node.exe is fetched again.
            var targetDir = dep.name.Contains("Chrome") ? Path.Combine(_appDir, "chrome") : Path.Combine(_appDir, "node");
            var marker = dep.name.Contains("Chrome")
                ? Path.Combine(targetDir, "chrome.dll")
                : Path.Combine(targetDir, "node.exe");

            if (File.Exists(marker))
            {
                lblStatus.Text = $"✓ {dep.name} 已就绪";
                progressBar.Value = 100;
                lblPercent.Text = "100%";
                await Task.Delay(400);
                continue;
            }

            // expectedSize is shown in whole MB by integer division, e.g. 156201695 / 1048576
            // shows 148.
            lblStatus.Text = $"↓ 正在下载 {dep.name} ({dep.expectedSize / 1048576}MB)...";
            progressBar.Value = 0;
            lblPercent.Text = "0%";

            var zipPath = Path.Combine(_cacheDir, dep.zipFile);
            bool downloadOk = false;
            // Any leftover zip is removed before each attempt and after each failed one, so a
            // partial or mismatched file is not reused.
            for (int retry = 0; retry < 3; retry++)
            {
                if (_cancelled) return false;
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch {}
                // On cancel DownloadWithProgressAsync returns normally, so downloadOk becomes
                // true; the cancel check after the loop is what stops extraction.
                try { await DownloadWithProgressAsync(dep.zipUrl, zipPath, dep.expectedSize, dep.md5); downloadOk = true; break; }
                catch (Exception ex) { Log($"Download retry {retry+1}/3: {ex.Message}"); try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch {} }
            }
            if (_cancelled) return false;
            if (!downloadOk) {
                MessageBox.Show($"依赖下载失败：{dep.zipFile}\n\n已重试3次仍失败,请检查网络后重试,或手动下载:\n\n下载地址(浏览器打开):\n{dep.zipUrl}\n\n下载后解压到目录:\n{_appDir}", "下载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Extract
            lblStatus.Text = $"↻ 正在解压 {dep.name}...";
            lblSpeed.Text = ""; progressBar.Style = ProgressBarStyle.Marquee;

            try
            {
                await Task.Run(() =>
                {
                    // The old target folder is removed first so stale files do not mix with new
                    // ones. The zip is extracted into the base directory, not the target folder,
                    // so it must hold the chrome or node folder itself; the check after this block
                    // confirms the folder appeared.
                    if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
                    ZipFile.ExtractToDirectory(zipPath, _appDir);
                });
            }
            catch (Exception ex)
            {
                Log($"Extract error: {ex.Message}");
                MessageBox.Show($"解压失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { progressBar.Style = ProgressBarStyle.Continuous; }

            if (!Directory.Exists(targetDir))
            {
                MessageBox.Show($"解压未生成目标目录：{targetDir}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        lblStatus.Text = "✓ 环境配置完成，正在启动...";
        lblSpeed.Text = ""; lblDetail.Text = "";
        progressBar.Value = 100; lblPercent.Text = "100%";
        await Task.Delay(800);
        return true;
    }

    /// <summary>
    /// Streams the response to destPath in 64 KB chunks while updating the UI, then checks the MD5.
    /// It throws on an error status, on 30 seconds without data and on a hash mismatch, and the
    /// caller counts each of these as a failed attempt.
    /// </summary>
    private async Task DownloadWithProgressAsync(string url, string destPath, long expectedSize, string expectedMd5)
    {
        // Delete partial file if exists
        if (File.Exists(destPath)) try { File.Delete(destPath); } catch { }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("User-Agent", "RenreRio/1.1");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header, the table's expectedSize is used as the total for
        // percentages.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        using var stream = await response.Content.ReadAsStreamAsync();
        using var file = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[65536];
        long downloaded = 0;
        long lastReportBytes = 0;
        var intervalSw = System.Diagnostics.Stopwatch.StartNew();

        while (true)
        {
            // On cancel the partial file is closed and deleted, and the method returns without
            // error.
            if (_cancelled) { file.Close(); File.Delete(destPath); return; }
            
            // Read with 30s timeout per chunk — prevents long stalls without killing fast connections
            using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            int bytesRead;
            try
            {
                bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException("下载超时(30秒无数据),重试");
            }
            if (bytesRead == 0) break;

            await file.WriteAsync(buffer, 0, bytesRead);
            downloaded += bytesRead;

            // Update UI every 500ms or 256KB
            if (intervalSw.ElapsedMilliseconds > 500 || (downloaded - lastReportBytes) > (256 * 1024))
            {
                // Speed is the bytes since the last report divided by the time since then, and the
                // 0.001 avoids dividing by zero. For example, 1048576 bytes in 0.5 s gives about
                // 2092966 B/s, shown as 2.0 MB/s. With 52 MB of 104 MB done, pct is 50 and about
                // 26 seconds remain.
                var elapsed = intervalSw.ElapsedMilliseconds / 1000.0;
                var speed = (downloaded - lastReportBytes) / (elapsed + 0.001);
                var pct = total > 0 ? (int)(downloaded * 100 / total) : 0;

                var remaining = speed > 0 && total > 0 ? (total - downloaded) / speed : 0;

                // Invoke runs the updates on the form's thread. Math.Min caps the bar at 100 when
                // more bytes arrive than the total, while the label still shows the raw
                // percentage.
                Invoke(() =>
                {
                    progressBar.Value = Math.Min(pct, 100);
                    lblPercent.Text = $"{pct}%";
                    lblSpeed.Text = $"{FormatSpeed(speed)}  |  剩余 {FormatTime((int)remaining)}";
                    lblDetail.Text = $"{downloaded / 1048576.0:F0} / {total / 1048576.0:F0} MB";
                });

                intervalSw.Restart();
                lastReportBytes = downloaded;
            }
        }

        // The data is flushed and both streams are closed before hashing, because VerifyMd5
        // reopens the file by path.
        file.Flush(true);

        // Verify MD5
        file.Close();
        stream.Close();
        if (!VerifyMd5(destPath, expectedMd5))
            throw new InvalidDataException("MD5 checksum mismatch");
    }

    private static bool VerifyMd5(string path, string expected)
    {
        // An empty expected hash skips the check; lowercasing both sides makes the comparison
        // case-insensitive.
        if (string.IsNullOrEmpty(expected)) return true;
        using var md5 = MD5.Create();
        using var fs = File.OpenRead(path);
        var hash = Convert.ToHexString(md5.ComputeHash(fs)).ToLower();
        return hash == expected.ToLower();
    }

    private void Log(string msg)
    {
        // Logging is best effort: AppendAllText does not create the logs folder, and any failure
        // is ignored.
        try { File.AppendAllText(Path.Combine(_appDir, "logs", "deps.log"), $"[{DateTime.Now:HH:mm:ss}] {msg}\n"); } catch { }
    }

    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec > 1048576) return $"{bytesPerSec / 1048576:F1} MB/s";
        if (bytesPerSec > 1024) return $"{bytesPerSec / 1024:F0} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }

    /// <summary>
    /// Values above two minutes are shown in whole minutes, e.g. 150 shows 2; zero or less shows an
    /// ellipsis.
    /// </summary>
    private static string FormatTime(int seconds)
    {
        if (seconds <= 0) return "...";
        if (seconds > 120) return $"{seconds / 60}分";
        return $"{seconds}秒";
    }
}
