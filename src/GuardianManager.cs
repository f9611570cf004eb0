/*
 * Launches and supervises a separate guardian executable from the base directory, reporting its
 * state as the strings running, stopped and error through StatusChanged. Start kills any process
 * with the same name, launches a hidden one and polls for its exit every 10 seconds. Stop asks the
 * process to quit by writing a stop flag file, waits, and kills it if needed. Each Start deletes
 * that flag before launching, so a flag from an earlier Stop does not carry over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenreRio
{
    public class GuardianManager : IDisposable
    {
        private readonly string _rootDir;
        private readonly string _guardianExe;
        private readonly string _stopFlag;
        private readonly string _logFile;
        private Process? _process;
        private System.Threading.Timer? _statusTimer;
        /// <summary>
        /// Guarded by _startLock and set only after the checks pass, so a second Start during a
        /// launch returns false instead of launching twice.
        /// </summary>
        private bool _starting;
        private readonly object _startLock = new object();

        public event Action<string>? StatusChanged;

        public GuardianManager()
        {
            _rootDir = AppDomain.CurrentDomain.BaseDirectory;
            _guardianExe = Path.Combine(_rootDir, "PelbeRaGuardian.exe");
            _stopFlag = Path.Combine(_rootDir, "stop.flag");
            _logFile = Path.Combine(_rootDir, "logs", "guardian.log");
        }

        public bool IsRunning => _process != null && !_process.HasExited;

        public bool Start()
        {
            lock (_startLock)
            {
                if (_starting) return false;
                if (IsRunning) return true;

                // Check if another Guardian is running externally
                var existing = Process.GetProcessesByName("PelbeRaGuardian");
                // Every process with the guardian's name is killed, including one started
                // elsewhere, and a 500 ms pause follows before the launch.
                if (existing.Length > 0)
                {
                    foreach (var p in existing)
                    {
                        try
                        {
                            // Kill it — we'll start our own
                            p.Kill(true);
                            p.WaitForExit(3000);
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }
                    Thread.Sleep(500);
                }

                if (!File.Exists(_guardianExe))
                {
                    StatusChanged?.Invoke("error");
                    return false;
                }

                _starting = true;
            }

            try
            {
                // Remove stale stop flag
                if (File.Exists(_stopFlag)) File.Delete(_stopFlag);

                // Release the handle and exit watch of a guardian that exited without Stop
                _statusTimer?.Dispose();
                _process?.Dispose();
                _process = null;

                var si = new ProcessStartInfo
                {
                    FileName = _guardianExe,
                    WorkingDirectory = _rootDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                };

                _process = Process.Start(si);
                _starting = false;
                StatusChanged?.Invoke("running");

                // Monitor exit
                _statusTimer = new System.Threading.Timer(_ =>
                {
                    // The timer first fires after 10 seconds and then every 10 seconds on a
                    // thread-pool thread, so StatusChanged handlers may run off the UI thread.
                    // Once the process has exited, each tick reports stopped again until Stop or
                    // the next Start disposes the timer.
                    if (_process?.HasExited == true)
                    {
                        StatusChanged?.Invoke("stopped");
                    }
                }, null, 10000, 10000);

                return true;
            }
            catch (Exception)
            {
                _starting = false;
                StatusChanged?.Invoke("error");
                return false;
            }
        }

        /// <summary>
        /// Stopping an absent or exited process still raises stopped. Otherwise the flag file is
        /// written with the current time, and the process gets 20 seconds to exit before it and its
        /// child processes are killed.
        /// </summary>
        public void Stop()
        {
            _statusTimer?.Dispose();
            _statusTimer = null;

            if (_process == null || _process.HasExited)
            {
                _process?.Dispose();
                _process = null;
                StatusChanged?.Invoke("stopped");
                return;
            }

            try
            {
                // Write stop flag
                File.WriteAllText(_stopFlag, DateTime.Now.ToString("O"));

                // Wait for graceful exit (up to 20s)
                if (!_process.WaitForExit(20000))
                {
                    // Force kill if still running
                    try { _process.Kill(true); } catch { }
                }
            }
            catch (Exception)
            {
                try { _process?.Kill(true); } catch { }
            }
            finally
            {
                _process?.Dispose();
                _process = null;
                StatusChanged?.Invoke("stopped");
            }
        }

        public string GetLastLog(int lines = 5)
        {
            if (!File.Exists(_logFile)) return "暂无日志";
            try
            {
                var allLines = File.ReadAllLines(_logFile);
                var start = Math.Max(0, allLines.Length - lines);
                return string.Join("\n", allLines.Skip(start));
            }
            catch { return "读取日志失败"; }
        }

        public void Dispose()
        {
            _statusTimer?.Dispose();
            _process?.Dispose();
        }
    }
}
