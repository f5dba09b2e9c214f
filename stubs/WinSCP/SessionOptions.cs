// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll): the connection settings of a Session,
// with only the members the program's WinSCPWrapper sets. Session.cs does the work over SSH.NET.
namespace WinSCP
{
    /// <summary>File protocol of a session. The stand-in speaks SFTP only.</summary>
    public enum Protocol
    {
        Sftp
    }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>True accepts whatever host key the server shows; false refuses every key.</summary>
        public bool GiveUpSecurityAndAcceptAnySshHostKey { get; set; }
    }
}
