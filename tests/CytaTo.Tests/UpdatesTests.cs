/*
 * Tests the update download endpoints against files written into the fixture's updates directory.
 * It also tests their use of the shared static UPDATE_READ_WRITE_LOCK: a download holds the lock
 * while its body streams, and a held write lock makes the manifest request answer busy. Tests that
 * take the write lock release it at the end, so later requests are not blocked.
 */
using System.Net;

namespace CytaTo.Tests;

public class UpdatesTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task ServesTheManifestFromTheUpdatesDirectory()
    {
        var client = api.Factory.CreateClient();
        // Removes any manifest left from an earlier run, so the missing case is checked first.
        File.Delete(Path.Combine(api.UpdatesDirectory, "Update.xml"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/Updates")).StatusCode);

        File.WriteAllText(Path.Combine(api.UpdatesDirectory, "Update.xml"), "<item><version>2.0</version></item>");
        var response = await client.GetAsync("api/Updates");

        // Served as text/xml, with the file's content unchanged.
        Assert.Equal("text/xml", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("<item><version>2.0</version></item>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DownloadsTheClientInstallerUnderTheAskedName()
    {
        File.WriteAllBytes(Path.Combine(api.UpdatesDirectory, "ClientSetup.msi"), [1, 2, 3]);

        // The last path segment names the download, while the content comes from ClientSetup.msi
        // whatever name is asked for.
        var response = await api.Factory.CreateClient().GetAsync("api/Updates/Download/CytaTo-2.0.msi");

        Assert.Equal("CytaTo-2.0.msi", response.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal([1, 2, 3], await response.Content.ReadAsByteArrayAsync());

        // A 1 MiB installer, read with ResponseHeadersRead so that the body is still streaming
        // while the lock is checked.
        File.WriteAllBytes(Path.Combine(api.UpdatesDirectory, "ClientSetup.msi"), new byte[1 << 20]);
        using (var sending = await api.Factory.CreateClient().GetAsync("api/Updates/Download/big.msi", HttpCompletionOption.ResponseHeadersRead))
        {
            // While the body is being sent, the download holds the lock, so the write lock can't
            // be taken.
            Assert.False(Generic.UPDATE_READ_WRITE_LOCK.TryEnterWriteLock());
            Assert.Equal(1 << 20, (await sending.Content.ReadAsByteArrayAsync()).Length);
        }
        // Once the response is disposed the lock is released; this waits up to 5000 ms for it,
        // then gives the write lock back.
        Assert.True(SpinWait.SpinUntil(Generic.UPDATE_READ_WRITE_LOCK.TryEnterWriteLock, 5000));
        Generic.UPDATE_READ_WRITE_LOCK.ExitWriteLock();
    }

    [Fact]
    public async Task AnswersBusyWhileAnUpdateIsWritten()
    {
        // Waits up to 5000 ms for any download to finish, then holds the write lock during the
        // request.
        Assert.True(SpinWait.SpinUntil(Generic.UPDATE_READ_WRITE_LOCK.TryEnterWriteLock, 5000));
        try
        {
            var response = await api.Factory.CreateClient().GetAsync("api/Updates");

            // With the write lock held, the manifest request answers InternalServerError with a
            // Service Busy message instead of waiting.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Service Busy", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            // Released in finally, so a failed assert can't leave the static lock held for other
            // tests.
            Generic.UPDATE_READ_WRITE_LOCK.ExitWriteLock();
        }
    }
}
