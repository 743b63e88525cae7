using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace FenbeBex.Protocol;

public sealed class BackupZip
{
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required long Size { get; init; }
}

public static class BackupZipper
{
    /// <summary>
    /// Zips the whole company folder to outbox/{commandId}.zip, replacing any earlier file for that
    /// id. An empty password leaves the zip unprotected. The hash and size describe the zip file.
    /// </summary>
    public static BackupZip Create(long commandId, string companyDataDir, string password)
    {
        Directory.CreateDirectory(GzipHelper.OutboxDir);
        var path = System.IO.Path.Combine(GzipHelper.OutboxDir, $"{commandId}.zip");
        var zipper = new FastZip { Password = string.IsNullOrEmpty(password) ? null : password, CreateEmptyDirectories = true };
        // CreateZip closes the file before returning, so it is complete when hashed and measured.
        zipper.CreateZip(path, companyDataDir, recurse: true, fileFilter: null);
        var sha = CommandVerifier.Sha256Hex(File.ReadAllBytes(path));
        return new BackupZip { Path = path, Sha256 = sha, Size = new FileInfo(path).Length };
    }

    public static void TryDelete(string path) => GzipHelper.TryDelete(path);
}
