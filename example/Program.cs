// Plays both callers of the store: the core bridge sends a PDF file in chunks, and the native
// shell resolves, retains and discards the token it gets back.
using System.Security.Cryptography;
using ObriLia;

if (args.Length != 1) {
    Console.Error.WriteLine("Usage: dotnet run --project example -- <file.pdf>");
    return 2;
}

// The store root is per process under the temp folder, and the using declaration disposes the
// store on every exit path.
using var store = new PdfArtifactStore(Path.Combine(Path.GetTempPath(), $"pdf-artifacts-{Environment.ProcessId}"));
try {
    var bytes = File.ReadAllBytes(args[0]);
    const int chunkSize = 512 * 1024;
    store.Begin(new PrepareBegin("example", "attachment-1", Path.GetFileName(args[0]), "application/pdf", bytes.Length));
    for (var offset = 0; offset < bytes.Length; offset += chunkSize) {
        // Math.Min trims the last chunk: a 1,200,000-byte file goes out as 524,288, 524,288 and
        // 151,424 bytes with sequence numbers 0, 1 and 2, each Base64-encoded.
        var chunk = Convert.ToBase64String(bytes, offset, Math.Min(chunkSize, bytes.Length - offset));
        store.Append(new PrepareChunk("example", offset / chunkSize, chunk));
    }
    // The SHA-256 of the whole file goes along as hex so the store can check what it assembled.
    var token = store.Complete(new PrepareComplete("example", Convert.ToHexString(SHA256.HashData(bytes))));
    Console.WriteLine($"Token: {token}");

    var artifact = store.Resolve(token);
    Console.WriteLine($"Local file: {artifact.FilePath}");
    Console.WriteLine($"Expires: {artifact.ExpiresAt:u}");
    Console.WriteLine($"Retained until: {store.Retain(token, TimeSpan.FromMinutes(30)).ExpiresAt:u}");
    store.Discard(token);
    Console.WriteLine($"File still there after Discard: {File.Exists(artifact.FilePath)}");
    return 0;
} catch (Exception exception) when (exception is InvalidDataException or IOException) {
    Console.Error.WriteLine(exception.Message);
    return 1;
}
