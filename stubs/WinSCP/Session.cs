// Stand-in for the WinSCP .NET assembly, which no registry here serves (and whose program doesn't run on
// Linux): only what FtpClient calls. FTP and FTPS go to FluentFTP, SFTP and commands over SSH to SSH.NET.
// Source paths may end in a file mask; a target that ends with a separator, or with one and "*", is a directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FluentFTP;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol { Sftp, Ftp }
    public enum FtpMode { Passive }
    public enum FtpSecure { None, Implicit, Explicit }
    public enum TransferMode { Binary, Ascii, Automatic }
    public enum TransferResumeSupportState { Off }

    public class SessionException : Exception
    {
        public SessionException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class SessionOptions
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int PortNumber { get; set; }
        public Protocol Protocol { get; set; }
        public FtpMode FtpMode { get; set; }
        public FtpSecure FtpSecure { get; set; }
        public string SshPrivateKeyPath { get; set; }
        public string PrivateKeyPassphrase { get; set; }
        internal string Path;
        internal string SshHostKeyFingerprint;

        public void ParseUrl(string url)
        {
            var uri = new Uri(url);
            string scheme = uri.Scheme.ToLowerInvariant();
            // Only ftp, ftps, ftpes and sftp URLs are accepted, whereas WinSCP also parses scp,
            // WebDAV and S3 URLs.
            if (scheme != "ftp" && scheme != "ftps" && scheme != "ftpes" && scheme != "sftp")
                throw new ArgumentException("Unknown protocol in URL: " + scheme);
            Protocol = scheme == "sftp" ? Protocol.Sftp : Protocol.Ftp;
            FtpSecure = scheme == "ftps" ? FtpSecure.Implicit : scheme == "ftpes" ? FtpSecure.Explicit : FtpSecure.None;
            HostName = uri.Host;
            PortNumber = uri.IsDefaultPort || uri.Port < 0 ? 0 : uri.Port;
            // user[:password][;fingerprint=…]: the connection parameters follow the credentials
            string[] userInfo = uri.UserInfo.Split(';');
            string[] credentials = userInfo[0].Split(new[] { ':' }, 2);
            UserName = Uri.UnescapeDataString(credentials[0]);
            Password = credentials.Length > 1 ? Uri.UnescapeDataString(credentials[1]) : null;
            foreach (string parameter in userInfo.Skip(1))
                if (parameter.StartsWith("fingerprint=", StringComparison.OrdinalIgnoreCase))
                    SshHostKeyFingerprint = Uri.UnescapeDataString(parameter.Substring("fingerprint=".Length));
            Path = Uri.UnescapeDataString(uri.AbsolutePath);
        }
    }

    public class TransferResumeSupport
    {
        public TransferResumeSupportState State { get; set; }
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
        public TransferResumeSupport ResumeSupport { get; } = new TransferResumeSupport();
    }

    public class TransferEventArgs
    {
        public string FileName { get; internal set; }
        public string Destination { get; internal set; }
    }

    public class TransferOperationResult
    {
        public List<TransferEventArgs> Transfers { get; } = new List<TransferEventArgs>();
        public List<SessionException> Failures { get; } = new List<SessionException>();
        public bool IsSuccess => Failures.Count == 0;
    }

    public class RemoteFileInfo
    {
        public string Name { get; internal set; }
        public long Length { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
        public bool IsDirectory { get; internal set; }
    }

    public class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
    }

    public class CommandExecutionResult
    {
        public string Output { get; internal set; }
        public string ErrorOutput { get; internal set; }
        public int ExitCode { get; internal set; }
        public bool IsSuccess => ExitCode == 0;

        public void Check()
        {
            if (!IsSuccess) throw new SessionException(string.IsNullOrEmpty(ErrorOutput) ? Output : ErrorOutput);
        }
    }

    public class Session : IDisposable
    {
        private static readonly string[] TextExtensions = { ".txt", ".csv", ".xml", ".htm", ".html", ".json", ".log", ".ini" };
        private FtpClient ftp;
        private SftpClient sftp;
        private ConnectionInfo ssh;

        /// <summary>
        /// DebugLogLevel is only stored, while WinSCP uses it to set the detail of its debug log.
        /// </summary>
        public int DebugLogLevel { get; set; }
        /// <summary>
        /// Only one line per operation of this class is written, in this stub's own format, rather
        /// than WinSCP's full session log.
        /// </summary>
        public string SessionLogPath { get; set; }

        private void Log(string line)
        {
            if (!string.IsNullOrEmpty(SessionLogPath))
                File.AppendAllText(SessionLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
        }

        private T Run<T>(string operation, Func<T> action)
        {
            Log(operation);
            try
            {
                return action();
            }
            catch (Exception ex) when (!(ex is SessionException))
            {
                Log("Error: " + ex.Message);
                throw new SessionException(ex.Message, ex);
            }
        }

        public void Open(SessionOptions options)
        {
            Run("Open " + options.Protocol + "://" + options.UserName + "@" + options.HostName + ":" + options.PortNumber, () =>
            {
                if (options.Protocol == Protocol.Sftp)
                {
                    AuthenticationMethod auth = string.IsNullOrEmpty(options.SshPrivateKeyPath)
                        ? new PasswordAuthenticationMethod(options.UserName, options.Password ?? "")
                        : (AuthenticationMethod)new PrivateKeyAuthenticationMethod(options.UserName, new PrivateKeyFile(options.SshPrivateKeyPath, options.PrivateKeyPassphrase));
                    ssh = new ConnectionInfo(options.HostName, options.PortNumber > 0 ? options.PortNumber : 22, options.UserName, auth);
                    sftp = new SftpClient(ssh);
                    bool? trusted = null;
                    // Without a fingerprint, no handler is attached, and SSH.NET accepts the host
                    // key by default. WinSCP refuses to open an SFTP session unless
                    // SshHostKeyFingerprint is set or the host key check is explicitly given up.
                    if (options.SshHostKeyFingerprint != null)
                        sftp.HostKeyReceived += (sender, key) => key.CanTrust = (trusted = Matches(options.SshHostKeyFingerprint, key)).Value;
                    try { sftp.Connect(); }
                    catch (Exception) when (trusted == false)
                    {
                        throw new SessionException("Host key of " + options.HostName + " does not match the expected fingerprint " + options.SshHostKeyFingerprint);
                    }
                    if (!string.IsNullOrEmpty(options.Path) && options.Path != "/") sftp.ChangeDirectory(options.Path);
                }
                else
                {
                    int port = options.PortNumber > 0 ? options.PortNumber : options.FtpSecure == FtpSecure.Implicit ? 990 : 21;
                    ftp = new FtpClient(options.HostName, options.UserName, options.Password, port);
                    ftp.Config.EncryptionMode = options.FtpSecure == FtpSecure.Implicit ? FtpEncryptionMode.Implicit : options.FtpSecure == FtpSecure.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
                    // Every server certificate is accepted here. WinSCP verifies it unless a
                    // certificate fingerprint is given or the check is explicitly given up.
                    ftp.Config.ValidateAnyCertificate = true;
                    ftp.Connect();
                    if (!string.IsNullOrEmpty(options.Path) && options.Path != "/") ftp.SetWorkingDirectory(options.Path);
                }
                return true;
            });
        }

        // The fingerprint is "type bits hash": the hash is the SHA-256 in Base64 or the MD5 in hex pairs; in a URL '-' stands for spaces and colons.
        private static bool Matches(string fingerprint, Renci.SshNet.Common.HostKeyEventArgs key)
        {
            var md5 = Regex.Match(fingerprint, "([0-9a-fA-F]{2}[:-]){15}[0-9a-fA-F]{2}$");
            return md5.Success ? md5.Value.Replace('-', ':').ToLowerInvariant() == key.FingerPrintMD5.ToLowerInvariant()
                : fingerprint.Substring(fingerprint.LastIndexOfAny(new[] { ' ', '-' }) + 1).TrimEnd('=') == key.FingerPrintSHA256;
        }

        public bool FileExists(string path) =>
            Run("Exists " + path, () => sftp != null ? sftp.Exists(path) : ftp.FileExists(path) || ftp.DirectoryExists(path));

        public void CreateDirectory(string path) =>
            Run("Mkdir " + path, () => { if (sftp != null) sftp.CreateDirectory(path); else ftp.CreateDirectory(path, false); return true; });

        public void MoveFile(string sourcePath, string targetPath) =>
            Run("Move " + sourcePath + " " + targetPath, () => { if (sftp != null) sftp.RenameFile(sourcePath, targetPath); else ftp.Rename(sourcePath, targetPath); return true; });

        public void RemoveFiles(string path) =>
            Run("Remove " + path, () =>
            {
                foreach (var file in Remote(path))
                {
                    string full = Dir(path) + file.Name;
                    if (sftp != null) { if (file.IsDirectory) sftp.DeleteDirectory(full); else sftp.DeleteFile(full); }
                    else if (file.IsDirectory) ftp.DeleteDirectory(full);
                    else ftp.DeleteFile(full);
                }
                return true;
            });

        public CommandExecutionResult ExecuteCommand(string command) =>
            Run("Command " + command, () =>
            {
                if (sftp == null)
                {
                    var reply = ftp.Execute(command);
                    return new CommandExecutionResult { Output = reply.Code + " " + reply.Message, ExitCode = reply.Success ? 0 : int.Parse(reply.Code) };
                }
                using (var client = new SshClient(ssh))
                {
                    client.Connect();
                    var run = client.RunCommand(command);
                    return new CommandExecutionResult { Output = run.Result, ErrorOutput = run.Error, ExitCode = run.ExitStatus ?? -1 };
                }
            });

        public RemoteDirectoryInfo ListDirectory(string path) =>
            Run("List " + path, () =>
            {
                var info = new RemoteDirectoryInfo();
                info.Files.AddRange(sftp != null
                    ? sftp.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..").Select(f => new RemoteFileInfo { Name = f.Name, Length = f.Length, LastWriteTime = f.LastWriteTime, IsDirectory = f.IsDirectory })
                    : ftp.GetListing(path).Select(f => new RemoteFileInfo { Name = f.Name, Length = f.Size, LastWriteTime = f.Modified, IsDirectory = f.Type == FtpObjectType.Directory }));
                return info;
            });

        public TransferOperationResult GetFiles(string remotePath, string localPath, bool remove = false) =>
            Run("Get " + remotePath + " " + localPath, () =>
            {
                var result = new TransferOperationResult();
                // Only files are downloaded, and matching directories are skipped, whereas WinSCP
                // downloads a matching directory with its contents.
                foreach (var file in Remote(remotePath).Where(f => !f.IsDirectory))
                {
                    string source = Dir(remotePath) + file.Name;
                    string target = Target(localPath, file.Name, Path.DirectorySeparatorChar);
                    Transfer(result, source, target, () =>
                    {
                        using (var stream = File.Create(target))
                            if (sftp != null) sftp.DownloadFile(source, stream);
                            else if (!ftp.DownloadStream(stream, source)) throw new IOException("Download of " + source + " failed");
                        if (remove) { if (sftp != null) sftp.DeleteFile(source); else ftp.DeleteFile(source); }
                    });
                }
                return NoneMatched(result, remotePath);
            });

        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove = false, TransferOptions options = null) =>
            Run("Put " + localPath + " " + remotePath, () =>
            {
                var result = new TransferOperationResult();
                string directory = Path.GetDirectoryName(localPath);
                // Only files matching the mask in the local directory are uploaded, and
                // subdirectories are left out, where WinSCP uploads them recursively.
                foreach (string source in Directory.GetFiles(directory == "" ? "." : directory, Path.GetFileName(localPath)))
                {
                    string target = Target(remotePath, Path.GetFileName(source), '/');
                    Transfer(result, source, target, () =>
                    {
                        TransferMode mode = options?.TransferMode ?? TransferMode.Binary;
                        // Text mode only changes the FTP data type, and over SFTP every file goes
                        // as binary. WinSCP converts line endings in text mode for both protocols.
                        // Automatic mode here decides by this stub's extension list rather than
                        // WinSCP's text file mask.
                        bool ascii = mode == TransferMode.Ascii || (mode == TransferMode.Automatic && TextExtensions.Contains(Path.GetExtension(source).ToLowerInvariant()));
                        using (var stream = File.OpenRead(source))
                            if (sftp != null) sftp.UploadFile(stream, target, true);
                            else
                            {
                                ftp.Config.UploadDataType = ascii ? FtpDataType.ASCII : FtpDataType.Binary;
                                if (ftp.UploadStream(stream, target, FtpRemoteExists.Overwrite) != FtpStatus.Success) throw new IOException("Upload of " + source + " failed");
                            }
                        if (remove) File.Delete(source);
                    });
                }
                return NoneMatched(result, localPath);
            });

        private static TransferOperationResult NoneMatched(TransferOperationResult result, string path)
        {
            if (result.Transfers.Count == 0 && result.Failures.Count == 0)
                result.Failures.Add(new SessionException("No file matching '" + path + "' found."));
            return result;
        }

        private void Transfer(TransferOperationResult result, string source, string target, Action action)
        {
            try
            {
                action();
                result.Transfers.Add(new TransferEventArgs { FileName = source, Destination = target });
                Log("Transferred " + source + " -> " + target);
            }
            catch (Exception ex)
            {
                Log("Error: " + ex.Message);
                result.Failures.Add(new SessionException(ex.Message, ex));
            }
        }

        // The entries of the remote directory of a path whose last part is a name or a file mask.
        private IEnumerable<RemoteFileInfo> Remote(string path)
        {
            var mask = new Regex("^" + Regex.Escape(path.Substring(path.LastIndexOf('/') + 1)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            return ListDirectory(Dir(path) == "" ? "." : Dir(path)).Files.Where(f => mask.IsMatch(f.Name)).ToList();
        }

        private static string Dir(string path) => path.Contains("/") ? path.Substring(0, path.LastIndexOf('/') + 1) : "";

        // A target that is a directory, or a directory and the mask "*", keeps each source file's name.
        private static string Target(string target, string name, char separator)
        {
            string directory = target.EndsWith("*") ? target.Remove(target.Length - 1) : target;
            return directory.EndsWith("/") || directory.EndsWith("\\") || directory == "" ? directory + name : target;
        }

        public void Dispose()
        {
            Log("Close");
            ftp?.Dispose();
            sftp?.Dispose();
        }
    }
}
