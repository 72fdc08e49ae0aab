/*
 * Hashes a file with SHA-256 by streaming it in 128 KiB reads, so a large file never sits in
 * memory whole. The digest comes back as uppercase hexadecimal, and cancellation is checked at
 * each read.
 */
using System.Security.Cryptography;

namespace VelnoBex.Launcher.Security;

public static class HashService
{
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            hash.AppendData(buffer, 0, read);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
