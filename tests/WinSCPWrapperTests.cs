/*
 * Runs WinSCPWrapper against a live SSH server. UseTestServer copies the login into the app
 * Settings, so it must run before a wrapper is made. One test walks a whole session in a remote
 * directory made by mktemp; the other checks that a refused login leaves calls returning false.
 */
using System;
using System.IO;
using System.Linq;
using SelteRio;
using SelteRio.Properties;
using Xunit;

namespace SelteRio.Tests
{
    /// <summary>
    /// WinSCPWrapper against the OpenSSH server that tests/sshd.sh starts on 127.0.0.1 (run by
    /// .ci/run before the tests); the settings are pointed at it.
    /// </summary>
    public class WinSCPWrapperTests
    {
        /// <summary>
        /// Holds host, port, user and password, separated by single spaces, in that order.
        /// </summary>
        private const string LoginFile = "/tmp/selterio-sshd/login";

        private static void UseTestServer(string password)
        {
            Assert.True(File.Exists(LoginFile), "No test SSH server: run tests/sshd.sh first, it writes " + LoginFile);
            string[] login = File.ReadAllText(LoginFile).Trim().Split(' ');
            Settings.Default["SshHostName"] = login[0];
            Settings.Default["SshPortNumber"] = int.Parse(login[1]);
            Settings.Default["SshUserName"] = login[2];
            // A null password takes the file's; any other value is sent as it is, so a wrong one
            // tests refusal.
            Settings.Default["SshPassword"] = password ?? login[3];
        }

        [Fact]
        public void CommandsAndFilesOnTheUnit()
        {
            UseTestServer(null);
            WinSCPWrapper scp = new WinSCPWrapper();
            // The trailing slash lets later paths be built by plain concatenation; the Guid keeps
            // separate runs apart.
            string local = Path.Combine(Path.GetTempPath(), "selterio-scp-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(local + "logs");
            Assert.True(scp.Connect(), "Connect to the server of tests/sshd.sh failed");
            try
            {
                Assert.True(scp.IsConnected());
                string dir;
                Assert.True(scp.DoCommandOutput("mktemp -d", out dir));
                dir = dir.Trim() + "/";
                Assert.False(scp.DoCommand("exit 3"));

                // Uploads: the script written on Windows arrives with LF and runs; the package keeps its bytes.
                File.WriteAllText(local + "pkg.install", "#!/bin/sh\r\necho \"installed $1\"\r\n");
                // The bytes hold a lone CR and a CRLF pair, so any line-end conversion would
                // change the size of 5.
                File.WriteAllBytes(local + "pkg.bin", new byte[] { 1, 13, 10, 0, 13 });
                // The text upload turns the CRLF script into LF: 32 bytes written become 30.
                Assert.True(scp.CopyTxtFileToRemote(local + "pkg.install", dir, "r-xr-xr-x"));
                Assert.True(scp.CopyBinFileToRemote(local + "pkg.bin", dir, "r--r--r--"));
                string output;
                Assert.True(scp.DoCommandOutput("cd " + dir + " && ./pkg.install pkg.bin && stat -c '%A %s' pkg.install pkg.bin", out output));
                // stat shows the permission strings given on upload, and the sizes 30 and 5 show
                // conversion for text and none for binary.
                Assert.Equal("installed pkg.bin\n-r-xr-xr-x 30\n-r--r--r-- 5\n", output);

                // A mask download, and a folder's text files (not its sub-folder) downloaded and cleared.
                Assert.True(scp.DoCommand("cd " + dir + " && printf 'A\\r\\n' > DTCsave0 && printf B > DTCsave1 && mkdir -p logs/sub && printf 'a\\nb\\n' > logs/one.log && echo keep > logs/sub/keep"));
                // The mask brings both DTCsave files, which then sit beside the two local sources.
                Assert.True(scp.CopyBinFileToLocal(local, dir + "DTCsave*", null));
                Assert.Equal("A\r\n", File.ReadAllText(local + "DTCsave0"));
                Assert.Equal("B", File.ReadAllText(local + "DTCsave1"));
                Assert.Equal(new[] { "DTCsave0", "DTCsave1", "pkg.bin", "pkg.install" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(scp.CopyAllTxtFilesToLocal(local + "logs/", dir + "logs/"));
                // Only one.log arrives; the sub-folder is not copied.
                Assert.Equal(new[] { local + "logs/one.log" }, Directory.GetFileSystemEntries(local + "logs"));
                // Text download turns LF line ends into CRLF on the local side.
                Assert.Equal("a\r\nb\r\n", File.ReadAllText(local + "logs/one.log"));
                Assert.True(scp.ClearRemoteDir(dir + "logs/"));
                Assert.False(scp.RemoteFileExists(dir + "logs/one.log"));
                // ClearRemoteDir removes files but leaves the sub-folder and its contents.
                Assert.True(scp.RemoteFileExists(dir + "logs/sub/keep"));

                // Removal by mask and by name; a named file that is not there fails.
                Assert.True(scp.RemoveRemoteFiles(dir + "pkg.*"));
                Assert.True(scp.RemoveRemoteFiles(dir + "DTCsave1"));
                Assert.True(scp.DoCommandOutput("ls " + dir, out output));
                Assert.Equal("DTCsave0\nlogs\n", output);
                Assert.False(scp.RemoveRemoteFiles(dir + "DTCsave1"));

                Assert.True(scp.DoCommand("rm -rf " + dir));
            }
            finally
            {
                // Disconnect and local cleanup run even when an assertion throws.
                scp.Disconnect();
                Directory.Delete(local, true);
            }
            Assert.False(scp.IsConnected());
            Assert.False(scp.DoCommand("true"));
        }

        [Fact]
        public void RefusedLoginGivesFalse()
        {
            UseTestServer("not-the-password");
            WinSCPWrapper scp = new WinSCPWrapper();
            // A refused password makes Connect return false instead of throwing.
            Assert.False(scp.Connect());
            Assert.False(scp.IsConnected());
            Assert.False(scp.DoCommand("true"));
            Assert.False(scp.RemoteFileExists("/"));
        }
    }
}
