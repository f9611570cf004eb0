/*
 * Checks DepsDownloadForm.EnsureDepsAsync. Empty chrome/chrome.dll and node/node.exe files count
 * as ready, and cancelling first makes it return false.
 */
namespace RenreRio.Tests;

public class DepsDownloadFormTests
{
    [Fact]
    public void RuntimesInPlaceAreReady()
    {
        foreach (var marker in new[] { "chrome/chrome.dll", "node/node.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Ui.Dir, marker))!);
            File.WriteAllText(Path.Combine(Ui.Dir, marker), "");
        }
        // Kept nullable so that a call that never completed fails the assertion instead of reading
        // as false.
        bool? ready = null;
        Ui.Run(() => new DepsDownloadForm(), async form => ready = await form.EnsureDepsAsync());
        Assert.True(ready);
    }

    [Fact]
    public void CancelGivesFalse()
    {
        bool? ready = null;
        Ui.Run(() => new DepsDownloadForm(), async form =>
        {
            Ui.Find<Button>(form, "取消").PerformClick();
            ready = await form.EnsureDepsAsync();
        });
        Assert.False(ready);
    }
}
