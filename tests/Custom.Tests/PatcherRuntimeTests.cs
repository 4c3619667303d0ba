using System.IO;
using System.Text;
using Custom.Coroutines;
using Custom.Patcher;
using UnityEngine;
using Xunit;

public class PatcherRuntimeTests
{
    [Fact]
    public void FileDownloadWritesCountsAndKeepsOverriddenLengthAcrossRetry()
    {
        string path = Path.GetTempFileName();
        // Progress is received bytes over the content length.
        var download = new RoutineFileDownLoad(16);
        IDownloadHandlerHttpRequest handler = download;
        download.OpenFileStream(path);
        // The override wins over the header's 1000, so 4 bytes give 4/8 = 0.5.
        download.OverrideReceiveContentLengthHeader(8);
        handler.ReceiveContentLengthHeader(1000);
        Assert.True(handler.ReceiveData(Encoding.ASCII.GetBytes("xxxx"), 4));
        Assert.Equal(0.5f, download.GetProgress());

        // A retry restarts the file and the count, and keeps the overridden length.
        handler.OnRetry();
        Assert.Equal(0, download.ContentReceived);
        Assert.Equal(8, download.ContentLength);
        // Only the given count is taken, so 8 of these 15 bytes are written.
        Assert.True(handler.ReceiveData(Encoding.ASCII.GetBytes("abcdefgh-unused"), 8));
        Assert.True(handler.ReceiveData(Encoding.ASCII.GetBytes("ij"), 2));
        // 10 bytes received against a length of 8 still reads as 1.
        Assert.Equal(1f, download.GetProgress());
        handler.CompleteContent();
        Assert.True(download.IsCompleted());
        // The "xxxx" written before the retry is gone.
        Assert.Equal("abcdefghij", File.ReadAllText(path));

        download.Reset();
        download.OpenFileStream(path);
        handler.ReceiveContentLengthHeader(100);
        download.Cancel();
        Assert.True(handler.IsCanceled());
        // Once canceled, data is refused and not counted.
        Assert.False(handler.ReceiveData(new byte[] { 1 }, 1));
        Assert.Equal(0, download.ContentReceived);
        Assert.Equal(0f, download.GetProgress());
        handler.CompleteContent();
        File.Delete(path);
    }

    [Fact]
    public void DownloadWhoseFinalFlushFailsIsNotCompleted()
    {
        var download = new RoutineFileDownLoad(16);
        IDownloadHandlerHttpRequest handler = download;
        // On Linux, /dev/full opens but fails every write for lack of space. The 4 bytes are
        // accepted, and the failure only shows when the content completes.
        download.OpenFileStream("/dev/full");
        Assert.True(handler.ReceiveData(Encoding.ASCII.GetBytes("xxxx"), 4));
        handler.CompleteContent();
        Assert.False(download.IsCompleted());
        download.Reset();
    }

    [Fact]
    public void ManagerWithRestartCallbackChecksTheSignatureToo()
    {
        // IsQuitRequested is static and shared between tests, so it is cleared first.
        typeof(Application).GetProperty("IsQuitRequested").SetValue(null, false);
        new PatchManager(() => { });
        Assert.True(Application.IsQuitRequested);
    }

    [Fact]
    public void UrlFormWritesEscapedQueryText()
    {
        var form = new URLForm();
        form.Add("user", "a b&c");
        form.Add("id", "2");
        // Spaces become %20 and "&" is escaped, while pairs keep insertion order and are joined by
        // "&".
        Assert.Equal("user=a%20b%26c&id=2", form.ToString());
        var stream = new MemoryStream();
        form.WriteBytesStreamASCII(stream);
        Assert.Equal("user=a%20b%26c&id=2", Encoding.ASCII.GetString(stream.ToArray()));
    }

    [Fact]
    public void DiskSpaceOfThisMachinesRoot()
    {
        ulong total, free, freeForUser;
        Assert.True(SystemUtility.GetDiskSpace(Path.GetPathRoot(System.Environment.CurrentDirectory), out total, out free, out freeForUser));
        // Free space can never exceed total, and the space free for the user can never exceed
        // free.
        Assert.True(total > 0 && free <= total && freeForUser <= free);
        Assert.True(SystemUtility.AllocateMemory());
    }
}
