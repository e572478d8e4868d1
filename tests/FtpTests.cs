using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MainProxy;
using Xunit;

// Real servers on 127.0.0.1 for the tests: pyftpdlib (plain, and one that requires TLS) and an sshd with a key made for the run.
public sealed class FtpServers : IDisposable
{
    public readonly string Dir = Path.GetDirectoryName(FileTests.Temp("x", null));
    public readonly string FtpRoot, SshRoot, UserKey;
    public readonly int FtpPort = HttpServer.FreePort(), TlsPort = HttpServer.FreePort(), SshPort = HttpServer.FreePort();
    private readonly Process[] servers;

    private const string Ftpd = "import sys\nfrom pyftpdlib.authorizers import DummyAuthorizer\nfrom pyftpdlib.handlers import FTPHandler, TLS_FTPHandler\n" +
        "from pyftpdlib.servers import FTPServer\na = DummyAuthorizer()\na.add_user('ftpuser', 'ftppass', sys.argv[1], perm='elradfmwMT')\n" +
        "h = TLS_FTPHandler if sys.argv[3] == 'tls' else FTPHandler\nh.authorizer = a\nh.certfile = sys.argv[4]\nh.keyfile = sys.argv[5]\n" +
        "h.tls_control_required = h.tls_data_required = True\nFTPServer(('127.0.0.1', int(sys.argv[2])), h).serve_forever()\n";

    public FtpServers()
    {
        FtpRoot = Directory.CreateDirectory(Path.Combine(Dir, "ftp")).FullName;
        SshRoot = Directory.CreateDirectory(Path.Combine(Dir, "ssh")).FullName;
        UserKey = Path.Combine(Dir, "user");
        File.WriteAllText(Path.Combine(Dir, "ftpd.py"), Ftpd);
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Dir}/tls.key -out {Dir}/tls.crt -subj /CN=localhost -days 2");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Dir}/host");
        Run("ssh-keygen", $"-q -t rsa -m PEM -N kulcs -f {UserKey}");
        Directory.CreateDirectory("/run/sshd");
        servers = new[] {
            Start("/usr/bin/python3", $"{Dir}/ftpd.py {FtpRoot} {FtpPort} plain {Dir}/tls.crt {Dir}/tls.key", FtpPort),
            Start("/usr/bin/python3", $"{Dir}/ftpd.py {FtpRoot} {TlsPort} tls {Dir}/tls.crt {Dir}/tls.key", TlsPort),
            Start("/usr/sbin/sshd", $"-D -f /dev/null -p {SshPort} -h {Dir}/host -o ListenAddress=127.0.0.1 -o AuthorizedKeysFile={UserKey}.pub " +
                "-o StrictModes=no -o PidFile=none -o UsePAM=no -o Subsystem=\"sftp internal-sftp\"", SshPort) };
    }

    private static void Run(string file, string args) => Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();

    private static Process Start(string file, string args, int port)
    {
        var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true });
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            try { new TcpClient("127.0.0.1", port).Close(); return process; } catch (SocketException) { }
        throw new Exception(file + " did not start: " + process.StandardError.ReadToEnd());
    }

    public void Dispose() { foreach (var s in servers) s.Kill(); }
}

public class FtpTests : IClassFixture<FtpServers>
{
    private readonly FtpServers servers;
    public FtpTests(FtpServers servers) { this.servers = servers; }

    private FtpClient Ftp(string secure = "", string password = "ftppass")
    {
        var ftp = new FtpClient();
        ftp.Init("127.0.0.1", "ftpuser", password, secure == "" ? servers.FtpPort : servers.TlsPort, secure);
        return ftp;
    }

    [Fact]
    public void FtpTransfersListsMovesAndRemoves()
    {
        var ftp = Ftp();
        var local = Path.GetDirectoryName(FileTests.Temp("x", null));
        File.WriteAllText(Path.Combine(local, "a.txt"), "1\r\n2\r\n");
        File.WriteAllText(Path.Combine(local, "b.bin"), "1\r\n2\r\n");
        Directory.CreateDirectory(Path.Combine(servers.FtpRoot, "in"));
        Assert.True(ftp.CreateDirectory("in/b/c"));
        Assert.Equal(1, ftp.FileExists("in/b/c"));
        Assert.Equal(0, ftp.FileExists("in/none"));

        string Sent(string mode, string file)
        {
            ftp.SetTransferMode(mode);
            Assert.True(ftp.Upload(Path.Combine(local, file), "in/b/c/", mode == "").IsSuccess);
            return File.ReadAllText(Path.Combine(servers.FtpRoot, "in/b/c", file));
        }
        Assert.Equal("1\n2\n", Sent("T", "a.txt"));
        Assert.Equal("1\r\n2\r\n", Sent("B", "b.bin"));
        Assert.Equal("1\n2\n", Sent("D", "a.txt"));
        Assert.Equal("1\r\n2\r\n", Sent("", "b.bin"));
        Assert.False(File.Exists(Path.Combine(local, "b.bin")));
        Assert.False(ftp.Upload(Path.Combine(local, "*.none"), "in/", false).IsSuccess);
        Assert.StartsWith("No file matching", ftp.GetlastError());

        var target = Path.GetDirectoryName(FileTests.Temp("x", null));
        Assert.Equal("a.txt", Path.GetFileName(ftp.Download("in/b/c/*.txt", target + "/", true).Transfers.Single().Destination));
        Assert.Equal("1\n2\n", File.ReadAllText(Path.Combine(target, "a.txt")).Replace("\r", ""));
        Assert.Equal(0, ftp.FileExists("in/b/c/a.txt"));

        Assert.True(ftp.MoveFile("in/b/c/b.bin", "in/b.bin"));
        File.WriteAllText(Path.Combine(servers.FtpRoot, "in/b/c/b.bin"), "x");
        Assert.False(ftp.MoveFile("in/b/c/b.bin", "in/b.bin"));
        Assert.Equal("File mozgatás nem lehetséges a cél könyvtárban már van azonos nevű fájl!", ftp.GetlastError());
        Assert.Equal(new[] { "b", "b.bin" }, ftp.FileList("in").Files.Select(f => f.Name).OrderBy(n => n));
        Assert.True(ftp.RemoveFiles("in/*.bin"));
        Assert.Equal(0, ftp.FileExists("in/b.bin"));
        Assert.True(ftp.ExecuteCommand("MKD made-by-command"));
        Assert.True(Directory.Exists(Path.Combine(servers.FtpRoot, "made-by-command")));
        Assert.False(ftp.ExecuteCommand("MKD made-by-command"));
        Assert.StartsWith("550", ftp.GetlastError());
    }

    [Fact]
    public void FtpSecureSpellingsUrlsAndRefusedLogins()
    {
        // the TLS server refuses a login without TLS
        Assert.Equal(0, Ftp("EXPLICIT").FileExists("none"));
        var plain = new FtpClient();
        plain.Init("127.0.0.1", "ftpuser", "ftppass", servers.TlsPort, "");
        Assert.Equal(-1, plain.FileExists("none"));

        var wrong = Ftp("", "rossz");
        Assert.Equal(-1, wrong.FileExists("none"));
        Assert.Contains("530", wrong.GetlastError());
        Assert.Null(wrong.Upload(FileTests.Temp("w.txt", new byte[1]), "w.txt", false));
        Assert.NotEmpty(wrong.GetlastError());

        Directory.CreateDirectory(Path.Combine(servers.FtpRoot, "url"));
        File.WriteAllText(Path.Combine(servers.FtpRoot, "url", "u.txt"), "u");
        var url = new FtpClient();
        url.InitUrl($"ftpes://ftpuser:ftppass@127.0.0.1:{servers.TlsPort}/url");
        Assert.Equal(1, url.FileExists("u.txt"));
    }

    [Fact]
    public void SftpWithPrivateKey()
    {
        FtpClient Sftp(string fingerprint)
        {
            var client = new FtpClient();
            client.InitUrl($"sftp://{Environment.UserName};fingerprint=ssh-ed25519-255-{Uri.EscapeDataString(fingerprint)}@127.0.0.1:{servers.SshPort}{servers.SshRoot}");
            client.SetPrivateKey(servers.UserKey, "kulcs");
            return client;
        }
        var hostKey = Convert.FromBase64String(File.ReadAllText(Path.Combine(servers.Dir, "host.pub")).Split(' ')[1]);
        var sftp = Sftp(Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(hostKey)).TrimEnd('='));
        var wrongHost = Sftp(Convert.ToBase64String(new byte[32]));
        Assert.Equal(-1, wrongHost.FileExists("none"));
        Assert.Contains("does not match", wrongHost.GetlastError());
        var file = FileTests.Temp("s.bin", new byte[] { 1, 2, 3 });
        Assert.True(sftp.Upload(file, servers.SshRoot + "/*", false).IsSuccess);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(servers.SshRoot, "s.bin")));
        var listed = sftp.FileList(servers.SshRoot).Files.Single();
        Assert.Equal(("s.bin", 3L, false), (listed.Name, listed.Length, listed.IsDirectory));
        var local = Path.GetDirectoryName(FileTests.Temp("x", null));
        Assert.True(sftp.Download("s.*", local + "/", false).IsSuccess);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(local, "s.bin")));
        Assert.False(sftp.Download("none.bin", local + "/", false).IsSuccess);
        Assert.StartsWith("No file matching", sftp.GetlastError());
        Assert.True(sftp.CreateDirectory(servers.SshRoot + "/n/m"));
        Assert.True(Directory.Exists(Path.Combine(servers.SshRoot, "n", "m")));
        Assert.True(sftp.ExecuteCommand("touch " + servers.SshRoot + "/by-command"));
        Assert.Equal(1, sftp.FileExists(servers.SshRoot + "/by-command"));
        sftp.SetPrivateKey(servers.UserKey, "rossz");
        Assert.Equal(-1, sftp.FileExists("none"));
        Assert.NotEmpty(sftp.GetlastError());
    }
}
