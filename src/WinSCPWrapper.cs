using System;
using System.Diagnostics;
using WinSCP;

using SelteRio.Properties;

namespace SelteRio
{
    /// <summary>
    /// The secure shell link to a DoIP unit over the WinSCP library: one session, opened with the
    /// host, port, user and password of the program's settings. Every call returns false instead
    /// of throwing when the unit does not answer or the step fails.
    /// </summary>
    public class WinSCPWrapper
    {
        private Session session;

        #region Session

        /// <summary>Opens a new session to the unit, closing any earlier one first.</summary>
        public bool Connect()
        {
            Disconnect();
            try
            {
                SessionOptions options = new SessionOptions
                {
                    Protocol = Protocol.Sftp,
                    HostName = Settings.Default.SshHostName,
                    PortNumber = Settings.Default.SshPortNumber,
                    UserName = Settings.Default.SshUserName,
                    Password = Settings.Default.SshPassword,
                    // The units have no host key the program could know beforehand.
                    GiveUpSecurityAndAcceptAnySshHostKey = true
                };
                session = new Session();
                session.Open(options);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.Connect() exception:" + ex.ToString());
                Disconnect();
                return false;
            }
        }

        public bool IsConnected()
        {
            return session != null && session.Opened;
        }

        public void Disconnect()
        {
            if (session != null)
            {
                session.Dispose();
                session = null;
            }
        }

        #endregion

        #region Commands

        /// <summary>Runs a shell command on the unit; true when it exits with status 0.</summary>
        public bool DoCommand(string command)
        {
            string output;
            return DoCommandOutput(command, out output);
        }

        /// <summary>As DoCommand, and hands back what the command printed.</summary>
        public bool DoCommandOutput(string command, out string output)
        {
            output = null;
            try
            {
                CommandExecutionResult result = session.ExecuteCommand(command);
                output = result.Output;
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.DoCommandOutput() exception:" + ex.ToString());
                return false;
            }
        }

        #endregion

        #region Files

        /// <summary>Uploads a file unchanged into remotePath, with permissions such as "r--r--r--".</summary>
        public bool CopyBinFileToRemote(string localFile, string remotePath, string permissions)
        {
            return PutFile(localFile, remotePath, permissions, TransferMode.Binary);
        }

        /// <summary>Uploads a text file into remotePath with Unix line ends (the scripts are written
        /// on Windows), with permissions such as "r-xr-xr-x".</summary>
        public bool CopyTxtFileToRemote(string localFile, string remotePath, string permissions)
        {
            return PutFile(localFile, remotePath, permissions, TransferMode.Ascii);
        }

        /// <summary>Downloads a remote file or mask (e.g. "/DA_apps/logs/DTCsave/DTCsave*") into the
        /// local folder; null options are the library's defaults (binary).</summary>
        public bool CopyBinFileToLocal(string localPath, string remotePath, TransferOptions options)
        {
            try
            {
                session.GetFiles(remotePath, localPath, false, options).Check();
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.CopyBinFileToLocal() exception:" + ex.ToString());
                return false;
            }
        }

        /// <summary>Downloads every file (not the sub-folders) of a remote folder into the local
        /// folder as text, with Windows line ends.</summary>
        public bool CopyAllTxtFilesToLocal(string localPath, string remoteDir)
        {
            try
            {
                TransferOptions options = new TransferOptions { TransferMode = TransferMode.Ascii };
                foreach (RemoteFileInfo file in session.EnumerateRemoteFiles(remoteDir, "*", EnumerationOptions.None))
                {
                    session.GetFiles(file.FullName, localPath, false, options).Check();
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.CopyAllTxtFilesToLocal() exception:" + ex.ToString());
                return false;
            }
        }

        /// <summary>Removes a remote file, or the files a mask matches.</summary>
        public bool RemoveRemoteFiles(string remotePath)
        {
            try
            {
                session.RemoveFiles(remotePath).Check();
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.RemoveRemoteFiles() exception:" + ex.ToString());
                return false;
            }
        }

        /// <summary>Removes every file of a remote folder; its sub-folders stay.</summary>
        public bool ClearRemoteDir(string remoteDir)
        {
            try
            {
                foreach (RemoteFileInfo file in session.EnumerateRemoteFiles(remoteDir, "*", EnumerationOptions.None))
                {
                    session.RemoveFiles(file.FullName).Check();
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.ClearRemoteDir() exception:" + ex.ToString());
                return false;
            }
        }

        public bool RemoteFileExists(string remotePath)
        {
            try
            {
                return session.FileExists(remotePath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.RemoteFileExists() exception:" + ex.ToString());
                return false;
            }
        }

        private bool PutFile(string localFile, string remotePath, string permissions, TransferMode mode)
        {
            try
            {
                TransferOptions options = new TransferOptions
                {
                    TransferMode = mode,
                    FilePermissions = new FilePermissions { Text = permissions }
                };
                session.PutFiles(localFile, remotePath, false, options).Check();
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WinSCPWrapper.PutFile() exception:" + ex.ToString());
                return false;
            }
        }

        #endregion
    }
}
