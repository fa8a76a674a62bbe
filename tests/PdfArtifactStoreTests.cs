/*
 * Drives the PDF artifact store through the bridge's Begin, Append and Complete sequence and then
 * through the token calls Resolve, Retain and Discard. Each test owns a fresh root under the temp
 * path, which Dispose deletes. Time-dependent tests hand the store a lambda over a local variable,
 * so advancing that variable moves the store's clock. Most tests check both the exception and that
 * no file survives a refusal.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObriLia.Tests;

public sealed class PdfArtifactStoreTests : IDisposable {
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"pdf-store-test-{Guid.NewGuid():N}");

    public void Dispose() {
        if (Directory.Exists(_root)) {
            Directory.Delete(_root, recursive: true);
        }
    }

    private static PrepareBegin BeginMessage(string filename = "report.pdf", string mimeType = "application/pdf", long byteLength = 10) =>
        new("t1", "attachment-1", filename, mimeType, byteLength);

    private static PrepareChunk Chunk(int sequence, byte[] bytes) => new("t1", sequence, Convert.ToBase64String(bytes));

    /// <summary>
    /// Returns an empty array instead of throwing when the root does not exist yet or was already
    /// deleted.
    /// </summary>
    private string[] FilesUnderRoot() =>
        Directory.Exists(_root) ? Directory.GetFiles(_root, "*", SearchOption.AllDirectories) : [];

    private static byte[] Pdf(int length) {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        "%PDF-"u8.CopyTo(bytes);
        return bytes;
    }

    // Plays the core bridge: Begin, then chunks of at most 512 KiB.
    private static void Send(PdfArtifactStore store, byte[] bytes, string filename = "report.pdf", long? declaredLength = null) {
        const int chunkSize = 512 * 1024;
        // declaredLength lets a test announce a length that differs from the bytes actually sent.
        store.Begin(BeginMessage(filename, byteLength: declaredLength ?? bytes.Length));
        for (var offset = 0; offset < bytes.Length; offset += chunkSize) {
            // Sequence numbers count chunks from 0, matching the store's in-order check.
            store.Append(Chunk(offset / chunkSize, bytes[offset..Math.Min(offset + chunkSize, bytes.Length)]));
        }
    }

    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static string SendAndComplete(PdfArtifactStore store, byte[] bytes) {
        Send(store, bytes);
        return store.Complete(new PrepareComplete("t1", Digest(bytes)));
    }

    [Theory]
    [InlineData("report.pdf", "text/plain", 10)]
    [InlineData("../a.pdf", "application/pdf", 10)]
    [InlineData("a/b.pdf", "application/pdf", 10)]
    [InlineData("report.txt", "application/pdf", 10)]
    [InlineData("report.pdf", "application/pdf", 4)]
    [InlineData("report.pdf", "application/pdf", 1025)]
    public void BeginRefusesBadTypeNameOrLength(string filename, string mimeType, long byteLength) {
        // With maxBytes 1024, a length of 1025 is one byte over, and 4 is below what the store
        // accepts; every case must leave the root empty.
        using var store = new PdfArtifactStore(_root, maxBytes: 1024);
        Assert.Throws<InvalidDataException>(() => store.Begin(BeginMessage(filename, mimeType, byteLength)));
        Assert.Empty(FilesUnderRoot());
    }

    [Fact]
    public void BeginRefusesAnActiveTransferIdAndKeepsTheFirstTransfer() {
        using var store = new PdfArtifactStore(_root);
        store.Begin(BeginMessage());
        // The chunks that follow prove the first transfer is still open; their 5 plus 4 bytes stay
        // under the declared 10.
        Assert.Throws<InvalidDataException>(() => store.Begin(BeginMessage()));
        store.Append(Chunk(0, Encoding.ASCII.GetBytes("%PDF-")));
        store.Append(Chunk(1, Encoding.ASCII.GetBytes("1.7\n")));
    }

    [Theory]
    [InlineData(1, "JVBERi0=")]          // out of sequence
    [InlineData(0, "not base64!")]
    [InlineData(0, "JVBERi0xLjcgYWJj")]  // 12 bytes against 10 declared
    public void AppendRefusalEndsTheTransferAndKeepsNoFile(int sequence, string base64) {
        using var store = new PdfArtifactStore(_root);
        store.Begin(BeginMessage());
        // A refused chunk ends the transfer, so even a valid chunk 0 afterwards finds none, and no
        // .incoming temporary file is left.
        Assert.Throws<InvalidDataException>(() => store.Append(new PrepareChunk("t1", sequence, base64)));
        Assert.Throws<KeyNotFoundException>(() => store.Append(Chunk(0, Encoding.ASCII.GetBytes("%PDF-"))));
        Assert.Empty(Directory.GetFiles(_root, ".incoming-*.tmp"));
    }

    [Fact]
    public void CompletedTransferResolvesToItsBytesUnderTheSanitizedName() {
        using var store = new PdfArtifactStore(_root);
        var pdf = Pdf(600 * 1024);
        Send(store, pdf, "re:port.pdf");
        var token = store.Complete(new PrepareComplete("t1", Digest(pdf)));

        var artifact = store.Resolve(token);
        Assert.Equal("attachment-1", artifact.AttachmentId);
        // The colon in the sent name becomes a hyphen.
        Assert.Equal("re-port.pdf", Path.GetFileName(artifact.FilePath));
        Assert.Equal(pdf, File.ReadAllBytes(artifact.FilePath));
        // The token reveals neither the file name nor the folder holding the file.
        Assert.DoesNotContain("re-port", token);
        Assert.DoesNotContain(Path.GetFileName(Path.GetDirectoryName(artifact.FilePath))!, token);
    }

    [Theory]
    [InlineData("digest")]
    [InlineData("short")]
    [InlineData("signature")]
    public void CompleteRefusalKeepsNoFileAndNoToken(string fault) {
        using var store = new PdfArtifactStore(_root);
        var bytes = Pdf(100);
        if (fault == "signature") {
            bytes[0] = (byte)'X';
        }
        // Each case breaks one check: a digest of other bytes, one byte fewer than declared, or a
        // first byte that spoils the signature.
        Send(store, bytes, declaredLength: fault == "short" ? 101 : 100);
        var digest = fault == "digest" ? Digest(Pdf(100)) : Digest(bytes);

        Assert.Throws<InvalidDataException>(() => store.Complete(new PrepareComplete("t1", digest)));
        // A failed Complete also drops the transfer, so a retry finds nothing.
        Assert.Throws<KeyNotFoundException>(() => store.Complete(new PrepareComplete("t1", digest)));
        Assert.Empty(FilesUnderRoot());
    }

    [Fact]
    public void TokenExpiresAndRetainOnlyExtendsWithinAnHour() {
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var store = new PdfArtifactStore(_root, () => now);
        var token = SendAndComplete(store, Pdf(100));
        var artifact = store.Resolve(token);
        Assert.Equal(now.AddMinutes(15), artifact.ExpiresAt);

        // Retain never shortens: 5 minutes keeps the 15-minute expiry, 30 moves it to now plus 30,
        // and zero or over 60 minutes is out of range.
        Assert.Equal(artifact.ExpiresAt, store.Retain(token, TimeSpan.FromMinutes(5)).ExpiresAt);
        Assert.Equal(now.AddMinutes(30), store.Retain(token, TimeSpan.FromMinutes(30)).ExpiresAt);
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Retain(token, TimeSpan.Zero));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Retain(token, TimeSpan.FromMinutes(61)));

        now = now.AddMinutes(20);
        // At 20 minutes the retained token still resolves; at 30 it is gone and its file deleted.
        store.Resolve(token);
        now = now.AddMinutes(10);
        Assert.Throws<KeyNotFoundException>(() => store.Resolve(token));
        Assert.False(File.Exists(artifact.FilePath));
    }

    [Fact]
    public void AFileStillHeldOpenStaysTrackedUntilItCanBeDeleted() {
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var store = new PdfArtifactStore(_root, () => now);
        var token = SendAndComplete(store, Pdf(100));
        var path = store.Resolve(token).FilePath;
        now = now.AddMinutes(20);

        // An immutable folder stands in for a viewer that still holds the file open.
        Chattr("+i", Path.GetDirectoryName(path)!);
        try {
            var other = store.Resolve(SendAndComplete(store, Pdf(100))).FilePath;
            // After expiry, Retain reports the token as unknown, yet Discard still attempts the
            // delete and surfaces the access error, so the entry is not forgotten.
            Assert.Throws<KeyNotFoundException>(() => store.Retain(token, TimeSpan.FromMinutes(30)));
            Assert.Throws<UnauthorizedAccessException>(() => store.Discard(token));
            Chattr("-i", Path.GetDirectoryName(path)!);
            // Once the folder is writable again, the next call removes the expired entry and its
            // file.
            Assert.Throws<KeyNotFoundException>(() => store.Resolve(token));
            Assert.False(File.Exists(path));

            Chattr("+i", Path.GetDirectoryName(other)!);
            // Dispose does not throw on a file it cannot delete and leaves it in place.
            store.Dispose();
            Assert.True(File.Exists(other));
        } finally {
            // Clears the flag across the whole root so the class Dispose can delete it.
            Chattr("-R", "-i", _root);
        }
    }

    private static void Chattr(params string[] arguments) {
        // Waiting for exit ensures the flag has changed before the next assertion.
        using var chattr = System.Diagnostics.Process.Start("chattr", arguments);
        chattr.WaitForExit();
    }

    [Fact]
    public void DiscardAndDisposeDeleteTheFilesAndTheEmptyRoot() {
        var store = new PdfArtifactStore(_root);
        var bytes = Pdf(100);
        var token = SendAndComplete(store, bytes);
        var path = store.Resolve(token).FilePath;
        // Discard returns true only for the call that removed the artifact.
        Assert.True(store.Discard(token));
        Assert.False(File.Exists(path));
        Assert.False(store.Discard(token));

        SendAndComplete(store, bytes);
        // A transfer left open with 100 of 200 declared bytes, plus a completed artifact, must
        // both go when Dispose removes the root.
        Send(store, bytes, declaredLength: 200);
        store.Dispose();
        Assert.False(Directory.Exists(_root));
    }
}
