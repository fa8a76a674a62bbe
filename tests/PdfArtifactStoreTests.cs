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

    private string[] FilesUnderRoot() =>
        Directory.Exists(_root) ? Directory.GetFiles(_root, "*", SearchOption.AllDirectories) : [];

    [Theory]
    [InlineData("report.pdf", "text/plain", 10)]
    [InlineData("../a.pdf", "application/pdf", 10)]
    [InlineData("a/b.pdf", "application/pdf", 10)]
    [InlineData("report.txt", "application/pdf", 10)]
    [InlineData("report.pdf", "application/pdf", 4)]
    [InlineData("report.pdf", "application/pdf", 1025)]
    public void BeginRefusesBadTypeNameOrLength(string filename, string mimeType, long byteLength) {
        using var store = new PdfArtifactStore(_root, maxBytes: 1024);
        Assert.Throws<InvalidDataException>(() => store.Begin(BeginMessage(filename, mimeType, byteLength)));
        Assert.Empty(FilesUnderRoot());
    }

    [Fact]
    public void BeginRefusesAnActiveTransferIdAndKeepsTheFirstTransfer() {
        using var store = new PdfArtifactStore(_root);
        store.Begin(BeginMessage());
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
        Assert.Throws<InvalidDataException>(() => store.Append(new PrepareChunk("t1", sequence, base64)));
        Assert.Throws<KeyNotFoundException>(() => store.Append(Chunk(0, Encoding.ASCII.GetBytes("%PDF-"))));
        Assert.Empty(Directory.GetFiles(_root, ".incoming-*.tmp"));
    }
}
