/*
 * Lets a newer assistant ask older instances in the same user session to exit over a named pipe,
 * and drives the automatic reinstall of the CAD plugin bundle. AssistantRestartServer listens on a
 * pipe named after its own process id. It answers one byte saying whether it may exit now, and it
 * exits only after a confirming byte arrives; RequestAsync is the client side of that exchange.
 * AssistantReplacement walks older same-named processes and asks each one in turn. It closes or
 * kills only those that never answered the pipe. AutomaticPluginUpdate is polled through
 * CheckAsync: it compares hashes of the packaged bundle with the installed one, waits while the
 * CAD program runs, installs once it is closed, and limits retries per package signature.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Xml.Linq;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

/// <summary>
/// Serves exit requests until disposed; Start must be called once to begin the background loop.
/// </summary>
internal sealed class AssistantRestartServer : IDisposable
{
    private readonly Func<bool> _canExit;
    private readonly Action _exit;
    private readonly CancellationTokenSource _stop;
    public AssistantRestartServer(Func<bool> canExit, Action exit) { _canExit = canExit; _exit = exit; _stop = new(); }
    /// <summary>
    /// The discarded task is not observed, so ListenAsync catches its expected exceptions itself
    /// and keeps looping.
    /// </summary>
    internal void Start() => _ = ListenAsync();
    /// <summary>
    /// Client and server must build the same name; the pid suffix means a request reaches only the
    /// one process being asked.
    /// </summary>
    internal static string PipeName(int pid) => $"RenvaTro.Restart.{pid}";
    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A fresh single-connection server is created on every iteration, so after one
                // conversation ends the next requester can connect. CurrentUserOnly limits clients
                // to the same user.
                await using var connection = new NamedPipeServerStream(PipeName(Environment.ProcessId), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await connection.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                // The reply is written without first reading anything; the client's single byte 1
                // is read afterwards and serves as the exit confirmation.
                bool canExit = _canExit();
                await connection.WriteAsync(new byte[] { (byte)(canExit ? 1 : 0) }, _stop.Token).ConfigureAwait(false);
                // A busy answer ends this conversation without reading, and the loop opens a new
                // pipe.
                if (!canExit) continue;
                byte[] confirmation = new byte[1];
                // Exits only when exactly one byte of value 1 arrives; an empty read from a client
                // that has gone away leaves the instance running.
                if (await connection.ReadAsync(confirmation, _stop.Token).ConfigureAwait(false) == 1 && confirmation[0] == 1)
                    _exit();
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Returns Exited when the server replied 1, and Busy when it connected but got 0 or failed
    /// afterwards. Returns Legacy when no pipe answered within the 800 ms deadline.
    /// </summary>
    internal static async Task<RestartReply> RequestAsync(int pid)
    {
        using CancellationTokenSource deadline = new(TimeSpan.FromMilliseconds(800));
        bool connected = false;
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName(pid),
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
            // This flag separates the two failure outcomes in the catch below.
            connected = true;
            await pipe.WriteAsync(new byte[] { 1 }, deadline.Token).ConfigureAwait(false);
            byte[] reply = new byte[1];
            int read = await pipe.ReadAsync(reply, deadline.Token).ConfigureAwait(false);
            return read == 1 && reply[0] == 1 ? RestartReply.Exited : RestartReply.Busy;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            // For example, a timeout inside ConnectAsync gives Legacy, while a timeout inside
            // ReadAsync gives Busy.
            return connected ? RestartReply.Busy : RestartReply.Legacy;
        }
    }
    /// <summary>
    /// Cancelling ends a pending WaitForConnectionAsync and stops the loop.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}

internal static class AssistantReplacement
{
    /// <summary>
    /// Returns true only if every older assistant in the current session has exited or was already
    /// gone; false tells the caller not to take over.
    /// </summary>
    internal static bool ReplaceOlderInstances()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("RenvaTro.Desktop"))
        {
            using (process)
            {
                try
                {
                    // Only processes started strictly earlier in the same session are handled, so
                    // an instance never stops a newer one.
                    if (process.Id == current.Id || process.SessionId != current.SessionId || process.StartTime >= current.StartTime) continue;
                    string? path = process.MainModule?.FileName;
                    // A same-named process that cannot be confirmed as the assistant aborts the
                    // whole replacement instead of being touched.
                    if (path is null || !IsAssistant(path)) return false;
                    // Busy answers are retried every 300 ms for up to 15 seconds while the target
                    // is still running.
                    var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
                    RestartReply reply;
                    do
                    {
                        reply = AssistantRestartServer.RequestAsync(process.Id).GetAwaiter().GetResult();
                        if (reply != RestartReply.Busy) break;
                        Thread.Sleep(300);
                    } while (!process.HasExited && DateTimeOffset.UtcNow < deadline);
                    // Exiting during the wait counts as success whatever the last reply was.
                    if (process.HasExited) continue;
                    if (reply == RestartReply.Busy) return false;
                    // Legacy means no pipe answer, so the window is asked to close normally first.
                    if (reply == RestartReply.Legacy) process.CloseMainWindow();
                    if (!process.WaitForExit(2000))
                    {
                        // Only Legacy targets are ever killed; an instance that answered but did
                        // not exit within 2 s makes the replacement fail.
                        if (reply != RestartReply.Legacy) return false;
                        // The executable is checked again immediately before Kill.
                        if (!IsAssistant(process.MainModule?.FileName)) return false;
                        process.Kill(false);
                        if (!process.WaitForExit(3000)) return false;
                    }
                }
                catch (InvalidOperationException) { }
                catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException) { return false; }
            }
        }
        return true;
    }

    /// <summary>
    /// Both the file name and the version resource's product name must match; a null path returns
    /// false.
    /// </summary>
    internal static bool IsAssistant(string? path)
    {
        if (path is null || !string.Equals(Path.GetFileName(path), "RenvaTro.Desktop.exe", StringComparison.OrdinalIgnoreCase)) return false;
        return FileVersionInfo.GetVersionInfo(path).ProductName == "RenvaTro.Desktop";
    }
}

/// <summary>
/// Signature joins the five file hashes with '-' and keys the retry and notification bookkeeping.
/// </summary>
internal sealed record PluginPackageCheck(bool NeedsUpdate, string Signature);
internal sealed record PluginInstallResult(bool Success, string Message, bool Deferred = false, bool AuthorizationCancelled = false);

/// <summary>
/// _attempted is the signature last sent to the installer, _notified the signature last announced,
/// and _failures counts failures that were not deferred.
/// </summary>
internal sealed class AutomaticPluginUpdate
{
    private readonly Func<PluginPackageCheck?> _inspect;
    private readonly Func<bool> _cadRunning;
    private readonly Func<Task<PluginInstallResult>> _install;
    private readonly TimeProvider _clock;
    private bool _checking;
    private string? _notified, _attempted;
    private bool _cancelled, _installed, _wasRunning;
    private int _failures;
    private DateTimeOffset _retryAt;
    public AutomaticPluginUpdate(Func<PluginPackageCheck?> inspect, Func<bool> cadRunning, Func<Task<PluginInstallResult>> install, TimeProvider? clock = null)
    { _inspect = inspect; _cadRunning = cadRunning; _install = install; _clock = clock ?? TimeProvider.System; }
    internal bool IsChecking => _checking;
    internal string? StatusMessage { get; private set; }
    internal bool NeedsUpdate { get; private set; }
    internal bool InstallationCompleted => _installed;

    /// <summary>
    /// Clears all throttling, including the announced signature, so the next check installs even
    /// after cancellation or three failures. It is ignored while a check is running.
    /// </summary>
    internal void Retry()
    {
        if (_checking) return;
        _attempted = _notified = null;
        _cancelled = _installed = false;
        _failures = 0;
        _retryAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Returns a one-off notification text, or null when there is nothing new; StatusMessage
    /// carries the lasting state. An overlapping call returns null at once.
    /// </summary>
    internal async Task<string?> CheckAsync()
    {
        if (_checking) return null;
        _checking = true;
        try
        {
            // The inspect delegate does file I/O and hashing, so it runs on the thread pool.
            var check = await Task.Run(_inspect);
            NeedsUpdate = check?.NeedsUpdate == true;
            if (check is null) { StatusMessage = "安装不完整，缺少配套插件文件。请重新运行安装程序修复。"; return null; }
            // When the package is current, all throttling is cleared so a later package starts
            // fresh.
            if (!check.NeedsUpdate) { StatusMessage = null; RetryState(); return null; }
            // A different package signature discards the failures and cancellation recorded for
            // the old one.
            if (_attempted is not null && _attempted != check.Signature) RetryState();
            if (_cadRunning())
            {
                _wasRunning = true;
                // After authorization was cancelled, stays silent until Retry or a new signature.
                if (_cancelled) return null;
                StatusMessage = "更新已准备，请保存并退出 AutoCAD；关闭后自动安装。输入已保留。";
                // Announces at most once per signature while the CAD program is open.
                if (_notified == check.Signature) return null;
                _notified = check.Signature;
                return "配套插件更新已准备。保存并关闭 AutoCAD 后会自动安装，下次打开生效。";
            }
            // On the first check after the CAD program closes, the attempt is renewed unless it
            // was cancelled or already installed.
            if (_wasRunning)
            {
                _wasRunning = false;
                if (!_cancelled && !_installed) { _attempted = null; _failures = 0; _retryAt = DateTimeOffset.MinValue; }
            }
            // Backoff example: a first failure at time T sets the retry to T+30 s and a second
            // failure waits 120 s. After the third, the same signature waits for Retry.
            if (_attempted == check.Signature && (_cancelled || _installed || _failures >= 3 || _clock.GetUtcNow() < _retryAt)) return null;
            _attempted = check.Signature;
            StatusMessage = "正在安装配套插件，请完成 Windows 安装授权。";
            PluginInstallResult result;
            // Expected I/O, permission, process and JSON errors become a failed result; any other
            // exception propagates after finally clears _checking.
            try { result = await _install(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or JsonException) { result = new(false, exception.Message); }
            _cancelled = result.AuthorizationCancelled;
            _installed = result.Success;
            if (!result.Success && !result.Deferred)
            {
                _failures++;
                _retryAt = _clock.GetUtcNow().AddSeconds(_failures == 1 ? 30 : 120);
            }
            StatusMessage = result.Success ? "插件已安装，请重新打开 AutoCAD；连接后将核验实际加载版本。" : $"更新未完成：{result.Message}{(_cancelled || _failures >= 3 ? " 点击 CAD 状态可重试。" : " 将在后台重试；请保持 CAD 关闭。")}";
            // A deferred install clears _attempted so the next check tries again, and it is
            // announced once per signature.
            if (result.Deferred) { _attempted = null; if (_notified == check.Signature) return null; _notified = check.Signature; return "AutoCAD 已打开，更新已延后；保存并关闭后会自动安装。"; }
            return result.Success ? "配套插件已自动更新。下次打开 AutoCAD 会自动加载。" : $"配套插件自动更新未完成：{result.Message} 可从 CAD 状态重试安装。";
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Same reset as Retry except that _notified is kept, so an announcement is not repeated.
    /// </summary>
    private void RetryState()
    {
        _attempted = null; _cancelled = _installed = false; _failures = 0; _retryAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Returns null if the bundle or install script is missing, and throws if either bundle has the
    /// wrong product code. Otherwise NeedsUpdate is true when any of five fixed files differs or is
    /// absent at the destination.
    /// </summary>
    internal static PluginPackageCheck? Inspect(string packageRoot, string destinationRoot)
    {
        string bundle = Path.Combine(packageRoot, "RenvaTro.bundle");
        if (!Directory.Exists(bundle) || !File.Exists(Path.Combine(packageRoot, "Install", "install-autocad-plugin.ps1"))) return null;
        string destination = Path.Combine(destinationRoot, "RenvaTro.bundle");
        ValidateProductIdentity(bundle);
        // The destination is checked only when it exists, so a first install passes.
        if (Directory.Exists(destination)) ValidateProductIdentity(destination);
        List<string> hashes = [];
        bool differs = false;
        foreach (string relative in new[]{"PackageContents.xml","Contents/Windows/RenvaTro.AutoCAD.dll","Contents/Windows/RenvaTro.Contracts.dll","Contents/Windows/RenvaTro.Domain.dll","Contents/Windows/RenvaTro.Transport.dll"})
        {
            using var source = File.OpenRead(Path.Combine(bundle, relative));
            // Hashes are collected in the fixed list order, so the same package always yields the
            // same signature.
            string hash = Convert.ToHexString(SHA256.HashData(source)); hashes.Add(hash);
            string target = Path.Combine(destination, relative);
            if (!File.Exists(target)) { differs = true; continue; }
            using var installed = File.OpenRead(target);
            // The loop keeps going after a difference so the signature always covers all five
            // files.
            differs |= hash != Convert.ToHexString(SHA256.HashData(installed));
        }
        return new(differs, string.Join('-', hashes));
    }

    /// <summary>
    /// Throws when the ProductCode attribute is missing or different; load and parse errors also
    /// propagate.
    /// </summary>
    internal static void ValidateProductIdentity(string root)
    {
        var document = XDocument.Load(Path.Combine(root, "PackageContents.xml"));
        if ((string?)document.Root?.Attribute("ProductCode") != "{EAC9E186-DC27-4C0E-AEF2-D689709779A4}")
            throw new InvalidDataException("插件包标识不匹配，未覆盖安装目录。");
    }
}
