/*
 * Drives XFile.XFile end to end against the Server class from the upload server program. The
 * server runs in-process on a loopback port picked for each test and stores files under a temp
 * folder that Dispose deletes; xUnit creates a new instance per test, so each test gets its own
 * folder and server. Each test writes local files of seeded random bytes and starts an upload
 * whose handlers record into one locked event list. It then polls IsActive until it falls and
 * compares the server's copy and the recorded events with what is expected. UploadOver seeds the
 * server's copy beforehand for the resume and already-present cases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using XFile;
using Xunit;

/// <summary>
/// Uploads through XFile.XFile as a COM host joins it, against the upload server's stand-in
/// started in-process on a free loopback port.
/// </summary>
public class UploadTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly UploadServer.Server _server;
    private readonly string _url;
    private readonly List<string> _events = new List<string>();
    private readonly Stopwatch _transfer = new Stopwatch();

    public UploadTests()
    {
        Directory.CreateDirectory(_folder);
        _url = "http://127.0.0.1:" + FreePort() + "/";
        // The server keeps its files under the "server" subfolder, apart from the local files
        // written straight into _folder.
        _server = new UploadServer.Server(new Uri(_url).Port, Path.Combine(_folder, "server"));
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_folder, true);
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the system pick an unused port. The listener is stopped so that
        // the caller can bind that port itself.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private string LocalFile(string name, int size)
    {
        byte[] bytes = new byte[size];
        // Seeding Random with the size makes the content repeatable, so two files of the same size
        // hold the same bytes.
        new Random(size).NextBytes(bytes);
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private string ServerCopy(string localFile)
    {
        // Uses the same user and server path that NewXFile sets. Server.FilePath keeps only the
        // last segment of the local path, so a.bin maps to _folder/server/bob/docs/a.bin.
        return _server.FilePath("bob", "docs", localFile);
    }

    /// <summary>Puts the bytes on the server as its copy of the file, one of them changed unless
    /// sameBytes, then uploads the file over them.</summary>
    private void UploadOver(string localFile, byte[] held, bool sameBytes)
    {
        // The byte at index 100 is bumped, and 255 wraps to 0, so the copy keeps its length but
        // differs in content.
        if (!sameBytes)
            held[100]++;
        Directory.CreateDirectory(Path.GetDirectoryName(ServerCopy(localFile)));
        File.WriteAllBytes(ServerCopy(localFile), held);
        Finish(StartUpload(localFile, 16));
    }

    private void Record(string name, string fileName, params object[] args)
    {
        lock (_events)
            _events.Add(string.Join(" ", new object[] { name, Path.GetFileName(fileName) }.Concat(args)));
    }

    private string[] Events(string prefix = "")
    {
        lock (_events)
            return _events.Where(e => e.StartsWith(prefix)).ToArray();
    }

    private XFile.XFile NewXFile(string userName = "bob")
    {
        XFile.XFile xfile = new XFile.XFile();
        xfile.UploadUrl = _url;
        xfile.UserName = userName;
        xfile.ServerPath = "docs";
        xfile.OnUploadStart += f => Record("UploadStart", f);
        xfile.OnInitializationStart += f => Record("InitializationStart", f);
        xfile.OnInitializationProgress += (f, p) => Record("InitializationProgress", f);
        xfile.OnInitializationComplete += f => Record("InitializationComplete", f);
        // The stopwatch spans TransferStart to TransferComplete, the interval that
        // UploadLimitSlowsTheTransfer bounds.
        xfile.OnTransferStart += f => { _transfer.Restart(); Record("TransferStart", f); };
        xfile.OnTransferProgress += (f, kb, sizeKB, speed) => Record("TransferProgress", f, kb, sizeKB);
        xfile.OnTransferComplete += f => { _transfer.Stop(); Record("TransferComplete", f); };
        xfile.OnFinalizationStart += f => Record("FinalizationStart", f);
        xfile.OnFinalizationProgress += (f, p) => Record("FinalizationProgress", f);
        xfile.OnFinalizationComplete += f => Record("FinalizationComplete", f);
        xfile.OnUploadComplete += (f, result) => Record("UploadComplete", f, result);
        xfile.OnUploadReconnect += (f, attempt, interval) => Record("UploadReconnect", f, attempt, interval);
        xfile.OnUploadError += (f, code, id, message) => Record("UploadError", f, code, id, message);
        return xfile;
    }

    private XFile.XFile StartUpload(string file, int portionSizeKB, int uploadLimit = 0)
    {
        XFile.XFile xfile = NewXFile();
        xfile.UploadLimit = uploadLimit;
        xfile.StartUploadFile(file, portionSizeKB);
        return xfile;
    }

    private static void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Polls every 20 ms for up to 60 s. The final Assert evaluates the condition again, so a
        // timeout fails the test.
        while (!condition() && watch.Elapsed.TotalSeconds < 60)
            Thread.Sleep(20);
        Assert.True(condition());
    }

    private static void Finish(XFile.XFile xfile)
    {
        Until(() => !xfile.IsActive);
    }

    [Fact]
    public void UploadsOneFileInPortions()
    {
        string file = LocalFile("a.bin", 100000);
        XFile.XFile xfile = StartUpload(file, 16);
        Finish(xfile);

        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(ServerCopy(file)));
        // Progress lines are filtered out here and checked below, since their number depends on
        // the portion size.
        Assert.Equal(new[] { "UploadStart a.bin", "InitializationStart a.bin", "InitializationComplete a.bin", "TransferStart a.bin",
            "TransferComplete a.bin", "FinalizationStart a.bin", "FinalizationComplete a.bin", "UploadComplete a.bin Success" },
            Events().Where(e => !e.Contains("Progress")));
        // 100000 bytes is 97 whole KB (100000/1024 ≈ 97.7), the total in every progress line. 16
        // KB portions report 0, 16 and so on up to 80, then 97 at the end.
        foreach (int kb in new[] { 0, 16, 32, 48, 64, 80, 97 })
            Assert.Contains("TransferProgress a.bin " + kb + " 97", Events());
    }

    [Fact]
    public void UploadsSeveralFilesEachWithItsPortionSize()
    {
        string first = LocalFile("a.bin", 40000), second = LocalFile("b.bin", 30000);
        XFile.XFile xfile = NewXFile();
        xfile.StartUploadFiles(new[] { first, second }, new[] { 8, 16 });
        Finish(xfile);

        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(ServerCopy(first)));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(ServerCopy(second)));
        // The completions are sorted, so the check does not depend on which file finishes first.
        Assert.Equal(new[] { "UploadComplete a.bin Success", "UploadComplete b.bin Success" }, Events("UploadComplete").OrderBy(e => e));
        // 8 KB steps for the 40000-byte file (39 KB) and 16 KB steps for the 30000-byte file (29
        // KB) show that each file used its own portion size.
        Assert.Contains("TransferProgress a.bin 8 39", Events());
        Assert.Contains("TransferProgress b.bin 16 29", Events());
    }

    [Theory]
    [InlineData(true, "UploadComplete a.bin Exists")]
    [InlineData(false, "UploadError a.bin General 0 Equal file already exists on server, but checksums are different")]
    public void FileOfTheSameSizeOnTheServer(bool sameBytes, string outcome)
    {
        string file = LocalFile("a.bin", 50000);
        // A copy of full length is put on the server. The expected outcome is Exists when its
        // bytes match and an error when one byte differs, with no transfer in either case.
        UploadOver(file, File.ReadAllBytes(file), sameBytes);

        Assert.Equal(outcome, Events("Upload").Last());
        Assert.Empty(Events("TransferStart"));
    }

    [Theory]
    [InlineData(true, "UploadComplete a.bin Success")]
    [InlineData(false, "UploadError a.bin General 0 The same file already exists on server with less size, but server file's checksum is not equal to client file corresponding part's checksum")]
    public void ResumesAfterTheFirstPartOnTheServer(bool sameBytes, string outcome)
    {
        string file = LocalFile("a.bin", 100000);
        // The first 30000 bytes are seeded on the server, so the first progress is expected at 29
        // KB (30000/1024 ≈ 29.3) of 97.
        UploadOver(file, File.ReadAllBytes(file).Take(30000).ToArray(), sameBytes);

        Assert.Equal(outcome, Events("Upload").Last());
        if (sameBytes)
        {
            // The server appends what it gets, so a copy equal to the file holds only the rest.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(ServerCopy(file)));
            Assert.Equal("TransferProgress a.bin 29 97", Events("TransferProgress")[0]);
        }
    }

    [Fact]
    public void CancelDuringTheTransferGivesCancelled()
    {
        string file = LocalFile("a.bin", 100000);
        // A limit of 200 stretches 100000 bytes to about 3.9 s (800000 bits / 204800). That leaves
        // time to cancel after the first 8 KB portion, and the server copy is then expected to be
        // short.
        XFile.XFile xfile = StartUpload(file, 8, 200);
        Until(() => Events().Contains("TransferProgress a.bin 8 97"));
        xfile.CancelUpload();
        Finish(xfile);

        Assert.Equal("UploadComplete a.bin Cancelled", Events("Upload").Last());
        Assert.True(new FileInfo(ServerCopy(file)).Length < 100000);
    }

    [Fact]
    public void PauseStopsTheTransferUntilResume()
    {
        string file = LocalFile("a.bin", 40000);
        // At 160 the 40000 bytes take about 2 s, so pausing after the first portion leaves most of
        // the file unsent.
        XFile.XFile xfile = StartUpload(file, 8, 160);
        Until(() => Events().Contains("TransferProgress a.bin 8 39"));
        xfile.PauseUpload();
        // The first sleep lets a portion already under way finish. After that, no event may arrive
        // during the next 1.5 s.
        Thread.Sleep(300);
        int eventsWhilePaused = Events().Length;
        Thread.Sleep(1500);
        Assert.Equal(eventsWhilePaused, Events().Length);
        xfile.ResumeUpload();
        Finish(xfile);

        Assert.Equal("UploadComplete a.bin Success", Events("Upload").Last());
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(ServerCopy(file)));
    }

    [Fact]
    public void ServerRefusalReachesUploadError()
    {
        string file = LocalFile("a.bin", 1000);
        // With an empty user name the server answers Status false, an Error message and
        // NoUserExceptionId. This is expected to surface as a Server-kind error.
        XFile.XFile xfile = NewXFile("");
        xfile.StartUploadFile(file, 16);
        Finish(xfile);

        Assert.Equal("UploadError a.bin Server " + UploadServer.Server.NoUserExceptionId + " No user name was given", Events("Upload").Last());
    }

    [Fact]
    public void SecondStartWhileActiveIsIncorrectUsage()
    {
        string file = LocalFile("a.bin", 40000);
        XFile.XFile xfile = StartUpload(file, 8, 100);
        // At a limit of 100 the first upload is still running, so this second start is expected to
        // be rejected with an IncorrectUsage error. The cancel then ends the first upload.
        xfile.StartUploadFile(file, 8);
        xfile.CancelUpload();
        Finish(xfile);

        Assert.Contains("UploadError a.bin IncorrectUsage 0 Upload is in process", Events());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReconnectsThenReportsTheError(bool partsFail)
    {
        string file = LocalFile("a.bin", 1000);
        XFile.XFile xfile = NewXFile();
        // The port has just been released by FreePort, and nothing listens on it unless partsFail
        // starts the listener below.
        xfile.UploadUrl = "http://127.0.0.1:" + FreePort() + "/";
        xfile.ReconnectAttempts = 2;
        xfile.ReconnectInterval = 1;
        // With partsFail a server answers each file request and fails each part it is sent.
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(xfile.UploadUrl);
        if (partsFail)
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // File requests get 200 with Status true and no other headers, while part
                        // uploads, marked by Upload "1", get 500.
                        context.Response.StatusCode = context.Request.Headers["Upload"] == "1" ? 500 : 200;
                        context.Response.AddHeader("Status", "true");
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // the listener was closed
            }) { IsBackground = true }.Start();
        }
        try
        {
            xfile.StartUploadFile(file, 16);
            Finish(xfile);
        }
        finally
        {
            listener.Close();
        }

        // Two attempts at an interval of 1 are expected to be reported as attempts 0 and 1 before
        // the final error.
        Assert.Equal(new[] { "UploadReconnect a.bin 0 1", "UploadReconnect a.bin 1 1" }, Events("UploadReconnect"));
        Assert.StartsWith("UploadError a.bin General 0 Upload file failed.", Events("Upload").Last());
    }

    [Fact]
    public void UploadProcessRunsWithoutHandlers()
    {
        string first = LocalFile("a.bin", 10000), second = LocalFile("b.bin", 10000);
        UploadProcess process = new UploadProcess();
        process.Server.ServerUrl = _url;
        process.UserName = "bob";
        process.ServerPath = "docs";
        process.UploadLimitKbs = 160;
        // The second Start comes while the first run is active. The test asserts only that both
        // files of the first call arrive intact, with no handler attached.
        process.Start(new[] { first, second }, new[] { 8, 8 });
        process.Start(first, 8);
        Until(() => !process.IsActive);
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(ServerCopy(first)));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(ServerCopy(second)));
    }

    [Fact]
    public void UploadLimitSlowsTheTransfer()
    {
        string file = LocalFile("a.bin", 40000);
        XFile.XFile xfile = StartUpload(file, 8, 160);
        Finish(xfile);

        Assert.Equal("UploadComplete a.bin Success", Events("Upload").Last());
        // The throttle sleeps whole milliseconds, so it may end up to a few of them early.
        Assert.True(_transfer.Elapsed.TotalSeconds >= 40000 * 8.0 / (160 * 1024) - 0.01, _transfer.Elapsed.ToString());
    }

    [Fact]
    public void Crc32AndGuid()
    {
        string file = Path.Combine(_folder, "check.txt");
        File.WriteAllText(file, "123456789", Encoding.ASCII);
        // "123456789" is the standard CRC-32 check input, whose value is cbf43926. A length of 20,
        // beyond the file's 9 bytes, is expected to give the same sum.
        Assert.Equal("cbf43926", new CRC32().GetCheckSum(file, 9));
        Assert.Equal("cbf43926", new CRC32().GetCheckSum(file, 20));
        // Two calls are expected to return the same GUID.
        Assert.Equal(GUIDManager.GetGUID(), GUIDManager.GetGUID());
    }
}
