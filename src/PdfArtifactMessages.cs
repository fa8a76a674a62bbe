using System;

namespace ObriLia;

/// <summary>Opens a transfer: the core bridge announces the PDF's name, type and length.</summary>
public sealed record PrepareBegin(string TransferId, string AttachmentId, string Filename, string? MimeType, long ByteLength);

/// <summary>One base64 chunk of a transfer; the first carries sequence 0.</summary>
public sealed record PrepareChunk(string TransferId, int Sequence, string? Base64);

/// <summary>Ends a transfer with the sender's SHA-256 of the whole file, in hex.</summary>
public sealed record PrepareComplete(string TransferId, string Sha256);

/// <summary>A verified PDF on local disk. Only the native shell sees it, never the shared core.</summary>
public sealed record PreparedArtifact(string AttachmentId, string FilePath, DateTimeOffset ExpiresAt);
