/*
 * Wraps WinSCP so a COM caller can run single FTP-family operations. Init or InitUrl builds the
 * SessionOptions that every later call reuses, and SetPrivateKey and SetTransferMode adjust that
 * state afterwards. One of the Init methods must run first, because StartSession opens each
 * connection with those options. Each public operation opens its own Session, runs one action and
 * disposes it, so no connection stays open between calls. Failures are not thrown to the caller:
 * the message goes into LastError and the method returns false, -1 or null, which GetlastError
 * then explains.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using WinSCP;

namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63253A")]
    [ComVisible(true)]
    public class FtpClient
    {

        /// <summary>
        /// One-letter code read only by Upload: "T", "B", "D" or empty. Any other value leaves the
        /// WinSCP transfer defaults untouched.
        /// </summary>
        private string TransferMode = "";

        /// <summary>
        /// Message of the most recent failure. StartSession clears it, so it describes only the
        /// last operation.
        /// </summary>
        private string LastError;

        /// <summary>
        /// Null until Init or InitUrl runs; every session this object opens reuses it.
        /// </summary>
        private WinSCP.SessionOptions SessionOptions;

        public void Init(string hostName, string userName, string password, int portNumber, string ftpSecure)
        {
            // Any text not matched below, including an empty string, leaves the connection
            // unencrypted. ToUpper makes the match case-insensitive, so "ftpes" gives Explicit. A
            // null ftpSecure throws.
            var fSecure = FtpSecure.None;
            switch (ftpSecure.ToUpper())
            {
                case "FTPS":
                case "TLS/SSL IMPLICIT":
                case "IMPLICIT":
                case "TLS/SSL":
                    fSecure = FtpSecure.Implicit;
                    break;
                case "SSL/TLS EXPLICIT":
                case "EXPLICIT":
                case "SSL/TLS":
                case "FTPES":
                    fSecure = FtpSecure.Explicit;
                    break;                   
            }
            // Protocol is always plain FTP on this path and passive mode is fixed. Only host,
            // credentials, port and encryption come from the caller.
            SessionOptions = new WinSCP.SessionOptions
            {
                HostName = hostName,
                UserName = userName,
                Password = password,
                PortNumber = portNumber,
                Protocol = WinSCP.Protocol.Ftp,
                FtpMode = FtpMode.Passive,
                FtpSecure = fSecure
            };
        }

        public void InitUrl(string url)
        {
            // Replaces any options built by Init entirely. Protocol, host, port and credentials
            // all come from the URL as WinSCP parses it.
            SessionOptions = new WinSCP.SessionOptions();
            SessionOptions.ParseUrl(url);
        }

        public void SetPrivateKey(string path, string password)
        {
            // Does nothing if no Init method has run yet, so call it after Init or InitUrl. A
            // later Init builds new options and drops the key.
            if (SessionOptions != null)
            {
                SessionOptions.SshPrivateKeyPath = path;
                SessionOptions.PrivateKeyPassphrase = password;
            }
        }

        public void SetTransferMode(string transferMode)
        {
            this.TransferMode = transferMode;
        }

        /// <summary>
        /// Every public operation calls this. It clears the previous error, applies the debug level
        /// and log path, then opens the connection. A failed open throws, and the caller's catch
        /// records the message.
        /// </summary>
        private void StartSession(Session ftpSession)
        {
            ClearError();

            string logLevel = System.Configuration.ConfigurationManager.AppSettings["WinScp.DebugLogLevel"];
            int intLogLevel = 0;
            // A missing, empty or non-numeric setting leaves level 0, because TryParse writes 0
            // when it fails.
            if(!string.IsNullOrEmpty(logLevel))
            {
                int.TryParse(logLevel, out intLogLevel);
            }
            ftpSession.DebugLogLevel = intLogLevel;
            
            // The file name carries the current date as yyyyMMdd, so all sessions on one day write
            // to the same log in the temp folder.
            ftpSession.SessionLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renvotra-winscp-" + System.DateTime.Now.ToString("yyyyMMdd") + ".log");
            ftpSession.Open(this.SessionOptions);
        }

        public bool CreateDirectory(string remotePath)
        {
            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);
                    // WinSCP paths use forward slashes, so Windows-style separators are converted
                    // before any check.
                    remotePath = remotePath.Replace("\\", "/");
                    // An existing path returns true with no change. Otherwise every missing level
                    // is created.
                    if (!session.FileExists(remotePath))
                    {
                        createDirectory(session, remotePath);
                    }
                    return true;
                }
                catch(WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return false;
                }
                catch (Exception ex)
                {                  
                    LastError = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates the path one level at a time. Example: "/a/b/c" splits to a, b, c, and the loop
        /// checks "/a", "/a/b", "/a/b/c" in order, creating each one that is absent. The leading
        /// slash is kept only on the first segment, and empty segments from doubled slashes are
        /// dropped.
        /// </summary>
        private void createDirectory(Session ftpSession, string remotePath)
        {
            string[] list = remotePath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            string path = "";
            for(int i = 0; i<list.Length;i++)
            {
                if(i == 0)
                {
                    path = (remotePath.StartsWith("/") ? "/" : "") + list[0];
                }
                else
                {
                    path += "/" + list[i];
                }
                if (!ftpSession.FileExists(path))
                {
                    ftpSession.CreateDirectory(path);
                }
            }
        }



        public bool RemoveFiles(string remotePath)
        {
            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);
                    remotePath = remotePath.Replace("\\", "/");             
                    // Returns true whenever this call completes without an exception.
                    session.RemoveFiles(remotePath);
                    return true;
                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }
        }

        public bool ExecuteCommand(string command)
        {
            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);                  
                    // Check throws when the command reports failure, so a failed command becomes
                    // false through the catches below.
                    session.ExecuteCommand(command).Check();
                    return true;
                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }
        }


        public bool MoveFile(string sourcePath, string targetPath)
        {

            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);
                    sourcePath = sourcePath.Replace("\\", "/");
                    targetPath = targetPath.Replace("\\", "/");
                    // Will not overwrite. If the target exists, nothing is moved and a fixed
                    // message goes to LastError.
                    if (!session.FileExists(targetPath))
                    {
                        session.MoveFile(sourcePath, targetPath);
                        return true;
                    }
                    else
                    {
                        LastError = "File mozgatás nem lehetséges a cél könyvtárban már van azonos nevű fájl!";
                        return false;
                    }
                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a tri-state int: 1 if the path exists, 0 if it is absent, and -1 if the check
        /// itself failed (see GetlastError).
        /// </summary>
        public int FileExists(string remotePath)
        {
            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);
                                  
                    return session.FileExists(remotePath) ? 1 : 0;
                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return -1;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Copies remote files to localPath and deletes the remote ones when remove is true. A
        /// transfer that ran but failed still returns its result, with the first failure's message
        /// in LastError. Null means the session or the call threw.
        /// </summary>
        public TransferOperationResult Download(string remotePath, string localPath, bool remove)
        {
 
            using (Session session = new Session())
            {
                // Connect
                try
                {
                    StartSession(session);                 
                    // Download files
                    var tor = session.GetFiles(remotePath, localPath, remove);
                    if (!tor.IsSuccess)
                    {
                        if (tor.Failures.Count > 0)
                        {
                            LastError = tor.Failures[0].Message;
                        }
                        else
                        {
                            // Reached when WinSCP reports failure but lists no failure entries.
                            LastError = "Ismeretlen hiba";
                        }
                    }
                    return tor;

                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                }
                catch (Exception ex)
                {                    
                    LastError = ex.Message;
                }
                return null;
            }
        }

        /// <summary>
        /// Mirrors Download in the other direction, using the transfer options built from
        /// TransferMode. It returns null only when the session or the call threw.
        /// </summary>
        public TransferOperationResult Upload(string localPath, string remotePath, bool remove)
        {        
            using (Session session = new Session())
            {
                // Connect
                try
                {
                    StartSession(session);
                  
                    var tOptions = new TransferOptions();

                    // T selects ASCII, B binary and D automatic. An empty code keeps the default
                    // mode but turns resume support off.
                    if(this.TransferMode == "T")
                    {
                        tOptions.TransferMode = WinSCP.TransferMode.Ascii;
                    }
                    if (this.TransferMode == "B")
                    {
                        tOptions.TransferMode = WinSCP.TransferMode.Binary;
                    }
                    if (this.TransferMode == "D")
                    {
                        tOptions.TransferMode = WinSCP.TransferMode.Automatic;
                    }
                    if(this.TransferMode == "")
                    {
                        tOptions.ResumeSupport.State = TransferResumeSupportState.Off;
                    }

                    // Upload files
                    var tor = session.PutFiles(localPath, remotePath, remove, tOptions);
                    if (!tor.IsSuccess)
                    {
                        if (tor.Failures.Count > 0)
                        {
                            LastError = tor.Failures[0].Message;
                        }                       
                        else
                        {
                            LastError = "Ismeretlen hiba";
                        }                        
                    }
                    return tor;

                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                }
                return null;
            }
        }

        public WinSCP.RemoteDirectoryInfo FileList(string path)
        {

            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);                  
                    // Returns the listing of path, or null with LastError set.
                    return session.ListDirectory(path);
                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return null;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Like ExecuteCommand, but it returns the raw result without calling Check, so output and
        /// exit code reach the caller instead of a bool.
        /// </summary>
        private WinSCP.CommandExecutionResult Command(string command)
        {
            using (Session session = new Session())
            {
                try
                {
                    StartSession(session);
                    return session.ExecuteCommand(command);
                }
                catch (WinSCP.SessionException ex)
                {
                    LastError = ex.Message;
                    return null;
                }
                catch (Exception ex)
                {                    
                    LastError = ex.Message;
                    return null;
                }
            }
        }

        public string GetlastError()
        {
            return this.LastError;
        }

        public void ClearError()
        {
            // Only StartSession and this method reset the message. An operation that succeeds
            // leaves LastError null.
            this.LastError = null;
        }

    }
}
