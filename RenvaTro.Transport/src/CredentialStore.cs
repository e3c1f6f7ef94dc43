/*
 * The one per-user store of the account bearer token: the desktop writes it after a verified
 * sign-in, and the AutoCAD plug-in reads the same value for its write lease. It is a file under
 * the user's local application data folder; on Windows the bytes are protected with DPAPI for the
 * current user, elsewhere the file is readable by its owner only. A write replaces the file in one
 * move, so a reader never sees half a token. Content that cannot be decoded throws
 * InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenvaTro.Transport;

public interface ICredentialStore
{
    Task<string?> ReadAsync(CancellationToken token = default);
    Task WriteAsync(string value, CancellationToken token = default);
    Task ClearAsync(CancellationToken token = default);
}

public sealed class WindowsCredentialStore : ICredentialStore
{
    private static readonly UTF8Encoding Strict = new(false, true);
    private readonly string _path;

    public WindowsCredentialStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "RenvaTro", "account.token");
    }

    public async Task<string?> ReadAsync(CancellationToken token = default)
    {
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(_path, token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
        try
        {
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Strict.GetString(bytes);
        }
        catch (Exception exception) when (exception is CryptographicException or DecoderFallbackException)
        {
            throw new InvalidDataException("本机保存的登录凭证已损坏，请重新登录。", exception);
        }
    }

    public async Task WriteAsync(string value, CancellationToken token = default)
    {
        var bytes = Strict.GetBytes(value);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            await using (var stream = new FileStream(temporary, options))
                await stream.WriteAsync(bytes, token).ConfigureAwait(false);
            File.Move(temporary, _path, true);
        }
        finally { File.Delete(temporary); }
    }

    public Task ClearAsync(CancellationToken token = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }
}
