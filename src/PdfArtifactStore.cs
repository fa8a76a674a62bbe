using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObriLia;

/// <summary>
/// Receives bounded PDF byte chunks, verifies their SHA-256 digest, and returns
/// only short-lived local file handoff tokens. The shared Core bridge never sees
/// filesystem paths or raw PDF bytes.
/// </summary>
public sealed class PdfArtifactStore : IDisposable {
    /// <summary>
    /// This is 50 MiB.
    /// </summary>
    public const long DefaultMaxBytes = 52_428_800;

    private readonly object _sync = new();
    private readonly Dictionary<string, InFlightTransfer> _transfers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PreparedArtifact> _artifacts = new(StringComparer.Ordinal);
    private readonly string _root;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly long _maxBytes;
    private readonly TimeSpan _tokenLifetime;
    private bool _disposed;

    public PdfArtifactStore(string root, Func<DateTimeOffset>? utcNow = null, long maxBytes = DefaultMaxBytes, TimeSpan? tokenLifetime = null) {
        if (string.IsNullOrWhiteSpace(root)) {
            throw new ArgumentException("An artifact root is required.", nameof(root));
        }
        if (maxBytes < 5) {
            throw new ArgumentOutOfRangeException(nameof(maxBytes), "The PDF byte limit must allow the PDF signature.");
        }
        // The root is stored as a full path, so the paths built from it do not depend on later
        // changes to the working directory.
        _root = Path.GetFullPath(root);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _maxBytes = maxBytes;
        _tokenLifetime = tokenLifetime ?? TimeSpan.FromMinutes(15);
        // This check runs after the default has been applied, so only an explicit zero or negative
        // lifetime is rejected.
        if (_tokenLifetime <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(tokenLifetime), "The token lifetime must be positive.");
        }
        Directory.CreateDirectory(_root);
    }

    /// <summary>Begin a transfer after validating the advertised filename and length.</summary>
    public void Begin(PrepareBegin message) {
        ArgumentNullException.ThrowIfNull(message);
        lock (_sync) {
            ThrowIfDisposed();
            // Expired tokens are swept on Begin, Resolve and Retain, so no background timer is
            // needed. Append and Discard do not sweep.
            CleanupExpiredLocked();
            ValidateTransferId(message.TransferId);
            ValidateAttachmentId(message.AttachmentId);
            var filename = SanitizePdfFilename(message.Filename, message.MimeType);
            // Five bytes is the smallest length that can hold the PDF signature, which matches the
            // minimum enforced for maxBytes in the constructor.
            if (message.ByteLength < 5 || message.ByteLength > _maxBytes) {
                throw new InvalidDataException($"The declared PDF length must be between 5 and {_maxBytes} bytes.");
            }
            // This duplicate check comes after validation, so a bad message never disturbs an
            // active transfer that uses the same ID.
            if (_transfers.ContainsKey(message.TransferId)) {
                throw new InvalidDataException("The transfer ID is already active.");
            }

            // The temporary name comes from a fresh GUID, not from the sender's filename or ID.
            // With CreateNew, an existing file is never overwritten.
            var incomingPath = Path.Combine(_root, $".incoming-{Guid.NewGuid():N}.tmp");
            var stream = new FileStream(incomingPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.SequentialScan);
            _transfers.Add(message.TransferId, new InFlightTransfer(message.TransferId, message.AttachmentId, filename, message.ByteLength, incomingPath, stream));
        }
    }

    /// <summary>Append the next in-order base64 chunk and update its running hash.</summary>
    public void Append(PrepareChunk message) {
        ArgumentNullException.ThrowIfNull(message);
        lock (_sync) {
            ThrowIfDisposed();
            if (!_transfers.TryGetValue(message.TransferId, out var transfer)) {
                throw new KeyNotFoundException("The PDF transfer is not active.");
            }

            try {
                if (message.Sequence != transfer.NextSequence) {
                    throw new InvalidDataException("PDF chunks must arrive in sequence.");
                }
                byte[] bytes;
                try { bytes = Convert.FromBase64String(message.Base64 ?? string.Empty); }
                catch (FormatException exception) { throw new InvalidDataException("The PDF chunk is not valid base64.", exception); }
                if (bytes.Length is < 1 or > 512 * 1024) {
                    throw new InvalidDataException("The decoded PDF chunk size is invalid.");
                }
                // Both limits are checked on the running total, so a chunk is rejected whole if it
                // would pass either one. For example, 50 MiB is 52,428,800 bytes; with 52,000,000
                // written, a 512 KiB chunk (524,288 bytes) fails.
                if (transfer.BytesWritten + bytes.Length > transfer.DeclaredLength || transfer.BytesWritten + bytes.Length > _maxBytes) {
                    throw new InvalidDataException("The PDF chunks exceed the declared or allowed byte length.");
                }

                // The order matters: file write, then hash, then counters. If Write throws,
                // BytesWritten and NextSequence stay unchanged, and the catch below removes the
                // whole transfer anyway.
                transfer.Stream.Write(bytes);
                transfer.Hash.AppendData(bytes);
                transfer.BytesWritten += bytes.Length;
                transfer.NextSequence++;
            } catch {
                // Partial data is never exposed; failed transfers retain no file.
                AbortTransferLocked(message.TransferId);
                // The abort runs before the rethrow, so a failed chunk ends the transfer. The
                // sender cannot retry the same sequence and must call Begin again with a new or
                // the same transfer ID.
                throw;
            }
        }
    }

    /// <summary>Verify a finished transfer and hand back a token for its file, never the path.</summary>
    public string Complete(PrepareComplete message) {
        ArgumentNullException.ThrowIfNull(message);
        lock (_sync) {
            ThrowIfDisposed();
            if (!_transfers.TryGetValue(message.TransferId, out var transfer)) {
                throw new KeyNotFoundException("The PDF transfer is not active.");
            }

            string filePath;
            try {
                if (transfer.BytesWritten != transfer.DeclaredLength) {
                    throw new InvalidDataException("The PDF transfer is shorter than its declared length.");
                }
                if (!string.Equals(Convert.ToHexString(transfer.Hash.GetHashAndReset()), message.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("The PDF digest does not match the received bytes.");
                }
                // The stream was opened ReadWrite, so the signature is read back from the file itself.
                var signature = new byte[5];
                transfer.Stream.Position = 0;
                transfer.Stream.ReadExactly(signature);
                if (!signature.AsSpan().SequenceEqual("%PDF-"u8)) {
                    throw new InvalidDataException("The file does not start with the PDF signature.");
                }

                // The stream is closed before the move. Each artifact gets a folder of its own, so
                // equal filenames never collide and DeleteArtifact can remove the folder with it.
                transfer.Dispose();
                var directory = Path.Combine(_root, $"{Guid.NewGuid():N}");
                Directory.CreateDirectory(directory);
                filePath = Path.Combine(directory, transfer.Filename);
                File.Move(transfer.IncomingPath, filePath);
            } catch {
                AbortTransferLocked(message.TransferId);
                throw;
            }

            _transfers.Remove(message.TransferId);
            var token = CreateToken();
            _artifacts.Add(token, new PreparedArtifact(transfer.AttachmentId, filePath, _utcNow() + _tokenLifetime));
            return token;
        }
    }

    /// <summary>Resolve a non-URL local file token for the native shell to open.</summary>
    /// <exception cref="KeyNotFoundException">Thrown for unknown, expired, or cleaned-up tokens.</exception>
    public PreparedArtifact Resolve(string token) {
        lock (_sync) {
            ThrowIfDisposed();
            CleanupExpiredLocked();
            // A token that is still in the map resolves only if it has not expired (the sweep keeps
            // a file it could not delete) and its file also exists on disk. This way a file deleted
            // outside this class is reported as unavailable rather than handed to the shell.
            if (string.IsNullOrWhiteSpace(token) || !_artifacts.TryGetValue(token, out var artifact) || artifact.ExpiresAt <= _utcNow() || !File.Exists(artifact.FilePath)) {
                throw new KeyNotFoundException("The prepared PDF token is unavailable.");
            }
            return artifact;
        }
    }

    /// <summary>Remove a prepared artifact after the native shell has opened it.</summary>
    public bool Discard(string token) {
        lock (_sync) {
            ThrowIfDisposed();
            if (!_artifacts.TryGetValue(token, out var artifact)) {
                return false;
            }
            // The token is dropped only once its file is gone, so a file still held open stays
            // tracked and is deleted by a later sweep or by Dispose.
            DeleteArtifact(artifact);
            _artifacts.Remove(token);
            return true;
        }
    }

    /// <summary>
    /// Extend an existing token after the shell has started a native process.
    /// The absolute path remains local and is never included in the shared model.
    /// </summary>
    public PreparedArtifact Retain(string token, TimeSpan retention) {
        // The upper bound is one hour from now, not one hour past the current expiry.
        if (retention <= TimeSpan.Zero || retention > TimeSpan.FromHours(1)) {
            throw new ArgumentOutOfRangeException(nameof(retention), "Artifact retention must be between zero and one hour.");
        }

        lock (_sync) {
            ThrowIfDisposed();
            CleanupExpiredLocked();
            if (string.IsNullOrWhiteSpace(token) || !_artifacts.TryGetValue(token, out var artifact) || artifact.ExpiresAt <= _utcNow() || !File.Exists(artifact.FilePath)) {
                throw new KeyNotFoundException("The prepared PDF token is unavailable.");
            }

            var requested = _utcNow() + retention;
            // Retain only ever extends an expiry and never shortens it. A shorter request returns
            // the current artifact unchanged.
            if (requested <= artifact.ExpiresAt) {
                return artifact;
            }

            // PreparedArtifact is updated with a `with` copy and written back under the same key,
            // so earlier returned instances keep their old ExpiresAt.
            var retained = artifact with { ExpiresAt = requested };
            _artifacts[token] = retained;
            return retained;
        }
    }

    public void Dispose() {
        lock (_sync) {
            if (_disposed) {
                return;
            }
            _disposed = true;
            // Each stream is disposed before its file is deleted. An open FileShare.None handle
            // would make the delete fail.
            foreach (var transfer in _transfers.Values) {
                transfer.Dispose();
                DeleteFileIfPresent(transfer.IncomingPath);
            }
            _transfers.Clear();
            // A file still held open by another process is left behind, and the rest are deleted.
            foreach (var artifact in _artifacts.Values) {
                TryDeleteArtifact(artifact);
            }
            _artifacts.Clear();
            // The root is removed only when nothing else is left in it.
            TryDeleteEmptyDirectory(_root);
        }
    }

    private void CleanupExpiredLocked() {
        var now = _utcNow();
        // The expired keys are copied with ToArray before any removal, because a Dictionary cannot
        // be changed while it is being enumerated.
        foreach (var tokenKey in _artifacts.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToArray()) {
            // A file the native viewer still holds open cannot be deleted yet. Its token stays in
            // the map, refused as expired, and a later sweep or Dispose tries the delete again.
            if (TryDeleteArtifact(_artifacts[tokenKey])) {
                _artifacts.Remove(tokenKey);
            }
        }
    }

    private void AbortTransferLocked(string transferId) {
        if (!_transfers.Remove(transferId, out var transfer)) {
            return;
        }
        transfer.Dispose();
        DeleteFileIfPresent(transfer.IncomingPath);
    }

    private static void ValidateTransferId(string transferId) {
        if (string.IsNullOrWhiteSpace(transferId) || transferId.Length > 128) {
            throw new InvalidDataException("A bounded transfer ID is required.");
        }
    }

    private static void ValidateAttachmentId(string attachmentId) {
        if (string.IsNullOrWhiteSpace(attachmentId) || attachmentId.Length > 512) {
            throw new InvalidDataException("A bounded attachment ID is required.");
        }
    }

    private static string SanitizePdfFilename(string filename, string? mimeType) {
        if (!string.Equals(mimeType, "application/pdf", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("Only application/pdf artifacts are allowed.");
        }
        // Separators, "..", and rooted names are rejected before sanitizing, so path traversal is
        // refused outright instead of being rewritten into a valid name.
        if (string.IsNullOrWhiteSpace(filename) || filename.Length > 180 || filename.Contains('/') || filename.Contains('\\') || filename.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(filename)) {
            throw new InvalidDataException("The PDF filename is invalid.");
        }
        var safe = new StringBuilder(filename.Length);
        foreach (var character in filename.Trim()) {
            // Control characters and characters Windows forbids in filenames become '-', which
            // keeps the length unchanged.
            safe.Append(character < 0x20 || "<>:\"|?*".Contains(character) ? '-' : character);
        }
        // Windows drops trailing dots and spaces from file names, so they are trimmed before the
        // ".pdf" suffix check.
        var name = safe.ToString().Trim().TrimEnd('.');
        // The minimum of 5 is the length of ".pdf" plus one character.
        if (name.Length is < 5 or > 160 || !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("The artifact filename must end in .pdf.");
        }
        return name;
    }

    private static string CreateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static void DeleteArtifact(PreparedArtifact artifact) {
        DeleteFileIfPresent(artifact.FilePath);
        var directory = Path.GetDirectoryName(artifact.FilePath);
        if (directory is not null) {
            TryDeleteEmptyDirectory(directory);
        }
    }

    private static bool TryDeleteArtifact(PreparedArtifact artifact) {
        try {
            DeleteArtifact(artifact);
            return true;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    private static void DeleteFileIfPresent(string path) {
        if (File.Exists(path)) {
            File.Delete(path);
        }
    }

    private static void TryDeleteEmptyDirectory(string path) {
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) {
            Directory.Delete(path);
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private sealed class InFlightTransfer : IDisposable {
        public InFlightTransfer(string transferId, string attachmentId, string filename, long declaredLength, string incomingPath, FileStream stream) {
            TransferId = transferId;
            AttachmentId = attachmentId;
            Filename = filename;
            DeclaredLength = declaredLength;
            IncomingPath = incomingPath;
            Stream = stream;
            Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        public string TransferId { get; }
        public string AttachmentId { get; }
        public string Filename { get; }
        public long DeclaredLength { get; }
        public string IncomingPath { get; }
        public FileStream Stream { get; }
        public IncrementalHash Hash { get; }
        public long BytesWritten { get; set; }
        /// <summary>
        /// The first chunk must carry sequence 0.
        /// </summary>
        public int NextSequence { get; set; }

        public void Dispose() {
            Hash.Dispose();
            Stream.Dispose();
        }
    }
}
