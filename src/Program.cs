using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

// AnyBuddyShare — the tiny process Windows launches when someone puts
// AnyBuddy into its Share sheet (right-click a file → Share → AnyBuddy).
//
// It takes the shared chat-record zip and drops it into the inbox Ready folder.
//
//   exit 0  – not a share activation, or the share was handled
//   exit 1  – share activation, but the file couldn't be taken in
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (AppInstance.GetActivatedEventArgs() is not ShareTargetActivatedEventArgs shareArgs)
            {
                // Launched some other way (e.g. double-clicked). Nothing to do.
                return 0;
            }

            return ShareIngest.RunAsync(shareArgs.ShareOperation).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            StubLog.Write("fatal: " + e);
            return 1;
        }
    }
}

internal static class ShareIngest
{
    internal static async Task<int> RunAsync(ShareOperation operation)
    {
        try
        {
            operation.ReportStarted();

            var payload = await ReadZipPayloadAsync(operation);
            // When no item qualifies, the user gets a message, but the exit code is still 0
            // because the share itself was handled.
            if (payload is null)
            {
                operation.ReportError("只支持「合并转发」的聊天记录包（zip）。");
                operation.ReportCompleted();
                return 0;
            }

            var dir = InboxReadyDir();
            Directory.CreateDirectory(dir);

            // Write to `.part` first, then rename, so the final `.zip` only
            // appears once its bytes are complete.
            var finalPath = Path.Combine(dir, $"wx-{Guid.NewGuid():D}.zip");
            var readyPart = finalPath + ".part";
            await File.WriteAllBytesAsync(readyPart, payload);
            // The rename happens only after WriteAllBytesAsync has finished, so a `.zip` in Ready
            // never holds partial bytes. If the write throws, the `.part` file stays behind and
            // the catch below reports the failure.
            File.Move(readyPart, finalPath);
            StubLog.Write($"ok: {Path.GetFileName(finalPath)} ({payload.Length} bytes)");

            operation.ReportCompleted();
            return 0;
        }
        catch (Exception e)
        {
            StubLog.Write("ingest failed: " + e);
            // Reporting can throw too, for example if the share operation was already completed.
            // The inner catch swallows that so the exit code stays 1.
            try
            {
                operation.ReportError("保存失败，请升级本机连接后重试。");
                operation.ReportCompleted();
            }
            catch { }

            return 1;
        }
    }

    private static async Task<byte[]?> ReadZipPayloadAsync(ShareOperation operation)
    {
        var items = await operation.Data.GetStorageItemsAsync();
        foreach (var item in items)
        {
            // Only the first item that has a `.zip` name and zip magic bytes is taken; later items
            // are never read. Folders and other files are skipped.
            if (item is not StorageFile file || !file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var bytes = await File.ReadAllBytesAsync(file.Path);
            if (LooksLikeZip(bytes))
            {
                return bytes;
            }
        }
        return null;
    }

    private static bool LooksLikeZip(byte[] b)
    {
        if (b.Length < 4)
        {
            return false;
        }
        // These are the first four bytes of a local file header or of an end-of-central-directory
        // record. The second one lets an empty archive pass. Anything shorter than four bytes is
        // rejected above.
        return (b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04)
            || (b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x05 && b[3] == 0x06);
    }

    // --- path helpers -----------------------------------------------------

    internal static string InboxRoot()
    {
        var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appdata))
        {
            // If ApplicationData resolves to empty, the path is rebuilt from the user profile.
            appdata = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "Roaming");
        }

        return Path.Combine(appdata, "AnyBuddy", "Inbox");
    }

    internal static string InboxReadyDir()
    {
        return Path.Combine(InboxRoot(), "Ready");
    }
}

internal static class StubLog
{
    private static readonly object Gate = new();

    internal static void Write(string line)
    {
        try
        {
            var root = ShareIngest.InboxRoot();
            // Logs is placed beside Inbox, under the AnyBuddy folder, not inside it.
            var logs = Path.Combine(Path.GetDirectoryName(root)!, "Logs");
            Directory.CreateDirectory(logs);
            // The lock only serializes writers within this process.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(logs, "wxshare-stub.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\r\n");
            }
        }
        catch
        {
            // logging is best-effort
        }
    }
}
