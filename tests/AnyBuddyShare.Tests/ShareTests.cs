/*
 * Runs the built share program end to end against the stub host, passing shared paths as
 * command-line arguments and checking exit code, standard error, the Ready folder and the stub
 * log. Run builds and starts the process, and Write places input files under the test's own home
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Each test starts the built program as the share host would, with the shared items as
// arguments and a fresh ApplicationData folder of its own.
public class ShareTests
{
    private static readonly byte[] Zip = { 0x50, 0x4B, 0x03, 0x04, 1, 2, 3 };
    private static readonly byte[] EmptyZip = { 0x50, 0x4B, 0x05, 0x06, 0, 0, 0, 0 };

    private readonly string _home = Directory.CreateTempSubdirectory().FullName;

    private string Ready => Path.Combine(_home, "AnyBuddy", "Inbox", "Ready");

    private string Log => File.ReadAllText(Path.Combine(_home, "AnyBuddy", "Logs", "wxshare-stub.log"));

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_home, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private (int Exit, string Error) Run(params string[] paths)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AnyBuddyShare.dll"));
        paths.ToList().ForEach(start.ArgumentList.Add);
        // On non-Windows, .NET resolves the application-data folder from XDG_CONFIG_HOME, so
        // everything the program writes stays under _home.
        start.Environment["XDG_CONFIG_HOME"] = _home;
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe can't block the child
        // while the test waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Fact]
    public void SharedZipLandsInReady()
    {
        var (exit, _) = Run(Write("chat.zip", Zip));

        Assert.Equal(0, exit);
        var landed = Assert.Single(Directory.GetFiles(Ready));
        var name = Path.GetFileName(landed);
        // Names a lowercase GUID between "wx-" and ".zip".
        Assert.Matches("^wx-[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\\.zip$", name);
        Assert.Equal(Zip, File.ReadAllBytes(landed));
        Assert.Contains($"ok: {name} ({Zip.Length} bytes)", Log);
    }

    [Fact]
    public void OnlyFirstZipNamedAndShapedLikeOneIsTaken()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_home, "a.zip")).FullName;

        // Order matters: the folder, the .txt, the wrong-content file and the three-byte file are
        // all passed over, EMPTY.ZIP is taken despite its upper-case extension, and later.zip is
        // ignored.
        var (exit, _) = Run(
            folder,
            Write("zip-bytes.txt", Zip),
            Write("other.zip", Encoding.ASCII.GetBytes("not a zip")),
            Write("short.zip", new byte[] { 0x50, 0x4B, 0x03 }),
            Write("EMPTY.ZIP", EmptyZip),
            Write("later.zip", Zip));

        Assert.Equal(0, exit);
        Assert.Equal(EmptyZip, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Ready))));
    }

    [Fact]
    public void NothingQualifyingTellsTheUser()
    {
        var (exit, error) = Run(Write("notes.txt", Zip));

        Assert.Equal(0, exit);
        Assert.Contains("只支持「合并转发」的聊天记录包（zip）。", error);
        Assert.False(Directory.Exists(Ready));
    }

    [Fact]
    public void FailedSaveExitsOne()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ready)!);
        // A plain file sitting at the Ready path stops that folder being created, which forces the
        // save to fail.
        File.WriteAllText(Ready, "in the way");

        var (exit, error) = Run(Write("chat.zip", Zip));

        Assert.Equal(1, exit);
        Assert.Contains("保存失败，请升级本机连接后重试。", error);
        Assert.Contains("ingest failed", Log);
    }

    [Fact]
    public void NoArgumentsDoesNothing()
    {
        // With no arguments the stub reports no activation, and nothing is created, not even the
        // log folder.
        Assert.Equal(0, Run().Exit);
        Assert.False(Directory.Exists(Path.Combine(_home, "AnyBuddy")));
    }
}
