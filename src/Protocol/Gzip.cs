/*
 * Gzips a command's raw bytes into an outbox file named after the command id. It then reads the
 * compressed file back and returns its path, its SHA-256 and its size.
 */
using System.IO;
using System.IO.Compression;
using FenbeBex.Config;

namespace FenbeBex.Protocol;

public sealed class GzipFile
{
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required long CompressedSize { get; init; }
}

public static class GzipHelper
{
    internal static readonly string OutboxDir =
        System.IO.Path.Combine(ConfigStore.DataDirectory, "outbox");

    public static GzipFile Compress(long commandId, byte[] raw)
    {
        Directory.CreateDirectory(OutboxDir);
        // FileMode.Create overwrites any earlier file for the same commandId.
        var path = System.IO.Path.Combine(OutboxDir, $"{commandId}.xml.gz");
        // The using block closes the gzip stream before the file is read back. This flushes the
        // gzip footer, so the hash and size cover the complete file.
        using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        {
            gzip.Write(raw, 0, raw.Length);
        }
        // The hash covers the compressed bytes, not the raw input.
        var sha = CommandVerifier.Sha256Hex(File.ReadAllBytes(path));
        return new GzipFile { Path = path, Sha256 = sha, CompressedSize = new FileInfo(path).Length };
    }

    public static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
