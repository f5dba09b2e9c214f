// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll): a Session with only the members the
// program's WinSCPWrapper calls. It hands the real work to the SSH.NET package: an SshClient runs
// the commands and an SftpClient moves, lists and removes the files, both opened by Open.
// A path whose last part holds * or ? is a mask; masks match regular files only (no directories
// are walked), and a mask that matches nothing is no failure, while a named file must exist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace WinSCP
{
    /// <summary>Only the default: files only, not recursive.</summary>
    public enum EnumerationOptions
    {
        None
    }

    public sealed class RemoteFileInfo
    {
        public string FullName { get; internal set; }
    }

    public sealed class CommandExecutionResult
    {
        public int ExitCode { get; internal set; }
        public string Output { get; internal set; }
        public bool IsSuccess { get { return ExitCode == 0; } }
    }

    /// <summary>Collects the failures of a file operation; Check throws the first one.</summary>
    public class OperationResultBase
    {
        internal readonly List<Exception> Failures = new List<Exception>();

        public bool IsSuccess { get { return Failures.Count == 0; } }

        public void Check()
        {
            if (!IsSuccess)
            {
                throw Failures[0];
            }
        }
    }

    public sealed class TransferOperationResult : OperationResultBase { }

    public sealed class RemovalOperationResult : OperationResultBase { }

    public sealed class Session : IDisposable
    {
        private SshClient ssh;
        private SftpClient sftp;

        public bool Opened
        {
            get { return ssh != null && ssh.IsConnected && sftp.IsConnected; }
        }

        public void Open(SessionOptions sessionOptions)
        {
            ConnectionInfo info = new PasswordConnectionInfo(sessionOptions.HostName, sessionOptions.PortNumber, sessionOptions.UserName, sessionOptions.Password);
            EventHandler<Renci.SshNet.Common.HostKeyEventArgs> hostKey = (sender, e) => e.CanTrust = sessionOptions.GiveUpSecurityAndAcceptAnySshHostKey;
            ssh = new SshClient(info);
            ssh.HostKeyReceived += hostKey;
            sftp = new SftpClient(info);
            sftp.HostKeyReceived += hostKey;
            try
            {
                ssh.Connect();
                sftp.Connect();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public CommandExecutionResult ExecuteCommand(string command)
        {
            RequireOpened();
            using (SshCommand run = ssh.RunCommand(command))
            {
                return new CommandExecutionResult { ExitCode = run.ExitStatus ?? -1, Output = run.Result };
            }
        }

        /// <summary>Uploads one local file to remotePath (a file name, or a folder ending in /).</summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            RequireOpened();
            TransferOperationResult result = new TransferOperationResult();
            try
            {
                string target = remotePath.EndsWith("/") ? remotePath + Path.GetFileName(localPath) : remotePath;
                byte[] data = File.ReadAllBytes(localPath);
                if (options != null && options.TransferMode == TransferMode.Ascii)
                {
                    data = ConvertLineEnds(data, false);
                }
                using (MemoryStream stream = new MemoryStream(data))
                {
                    sftp.UploadFile(stream, target, true);
                }
                if (options != null && options.FilePermissions != null)
                {
                    sftp.ChangePermissions(target, options.FilePermissions.Octal);
                }
                if (remove)
                {
                    File.Delete(localPath);
                }
            }
            catch (Exception ex)
            {
                result.Failures.Add(ex);
            }
            return result;
        }

        /// <summary>Downloads a remote file or mask to localPath (a file name, or a folder ending in
        /// a separator or a * mask, where the remote names are kept).</summary>
        public TransferOperationResult GetFiles(string remotePath, string localPath, bool remove, TransferOptions options)
        {
            RequireOpened();
            TransferOperationResult result = new TransferOperationResult();
            try
            {
                int sep = localPath.LastIndexOfAny(new char[] { '\\', '/' });
                string localName = localPath.Substring(sep + 1);
                foreach (string file in Resolve(remotePath))
                {
                    byte[] data;
                    using (MemoryStream stream = new MemoryStream())
                    {
                        sftp.DownloadFile(file, stream);
                        data = stream.ToArray();
                    }
                    if (options != null && options.TransferMode == TransferMode.Ascii)
                    {
                        data = ConvertLineEnds(data, true);
                    }
                    string target = (localName.Length == 0 || localName.Contains("*")) ? localPath.Substring(0, sep + 1) + file.Substring(file.LastIndexOf('/') + 1) : localPath;
                    File.WriteAllBytes(target, data);
                    if (remove)
                    {
                        sftp.DeleteFile(file);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Failures.Add(ex);
            }
            return result;
        }

        public RemovalOperationResult RemoveFiles(string path)
        {
            RequireOpened();
            RemovalOperationResult result = new RemovalOperationResult();
            try
            {
                foreach (string file in Resolve(path))
                {
                    sftp.DeleteFile(file);
                }
            }
            catch (Exception ex)
            {
                result.Failures.Add(ex);
            }
            return result;
        }

        public bool FileExists(string path)
        {
            RequireOpened();
            return sftp.Exists(path);
        }

        public IEnumerable<RemoteFileInfo> EnumerateRemoteFiles(string path, string mask, EnumerationOptions options)
        {
            RequireOpened();
            return ListFiles(path, mask).Select(f => new RemoteFileInfo { FullName = f.FullName }).ToList();
        }

        public void Dispose()
        {
            if (sftp != null)
            {
                sftp.Dispose();
                sftp = null;
            }
            if (ssh != null)
            {
                ssh.Dispose();
                ssh = null;
            }
        }

        private void RequireOpened()
        {
            if (ssh == null)
            {
                throw new InvalidOperationException("Session is not opened");
            }
        }

        /// <summary>The files a path stands for: itself, or the regular files its mask matches.</summary>
        private IEnumerable<string> Resolve(string path)
        {
            int slash = path.LastIndexOf('/');
            string name = path.Substring(slash + 1);
            if (name.IndexOfAny(new char[] { '*', '?' }) < 0)
            {
                return new string[] { path };
            }
            return ListFiles(slash < 0 ? "." : path.Substring(0, slash + 1), name).Select(f => f.FullName).ToList();
        }

        private IEnumerable<ISftpFile> ListFiles(string directory, string mask)
        {
            Regex match = new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            return sftp.ListDirectory(directory).Where(f => f.IsRegularFile && match.IsMatch(f.Name));
        }

        /// <summary>Text line ends: CR LF to LF for the remote side, or lone LF to CR LF for the local.</summary>
        private static byte[] ConvertLineEnds(byte[] data, bool toWindows)
        {
            List<byte> converted = new List<byte>(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                if (!toWindows && data[i] == '\r' && i + 1 < data.Length && data[i + 1] == '\n')
                {
                    continue;
                }
                if (toWindows && data[i] == '\n' && (i == 0 || data[i - 1] != '\r'))
                {
                    converted.Add((byte)'\r');
                }
                converted.Add(data[i]);
            }
            return converted.ToArray();
        }
    }
}
