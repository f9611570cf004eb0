// Stand-in for the guardian program PelbeRaGuardian.exe, which can't be had here.
// It starts neither Chrome nor Node: while it runs it appends timestamped lines to logs/guardian.log
// in its folder, and it exits once stop.flag appears there (GuardianManager.Stop writes it).
var dir = AppDomain.CurrentDomain.BaseDirectory;
var logFile = Path.Combine(dir, "logs", "guardian.log");
var stopFlag = Path.Combine(dir, "stop.flag");
Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);

void Log(string msg) => File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");

Log("守护程序已启动");
while (!File.Exists(stopFlag))
{
    Thread.Sleep(1000);
    Log("心跳");
}
Log("收到停止标记，守护程序退出");
