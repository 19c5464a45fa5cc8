/*
 * Checks that a second single-instance claim in the same process is refused with an "already
 * running" detail, and that a logged line appears in today's dated log file.
 */
namespace TachoCardBridge.Tests;

public class SingleInstanceAndFileLogTests
{
    [Fact]
    public void A_second_claim_is_refused()
    {
        Assert.True(SingleInstance.TryAcquire(out _));
        Assert.False(SingleInstance.TryAcquire(out var detail));
        Assert.Contains("already running", detail);
        // Release frees the claim taken in this test so later claims can succeed.
        SingleInstance.Release();
    }

    [Fact]
    public void A_line_lands_in_todays_file()
    {
        var line = "test line " + Guid.NewGuid();
        FileLog.Write(line);
        Assert.Contains(line, File.ReadAllText(Path.Combine(FileLog.Folder, $"{DateTime.Now:yyyy-MM-dd}.log")));
    }
}
