// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll): transfer settings of Session.PutFiles and
// Session.GetFiles, with only the members the program's WinSCPWrapper sets.
using System;

namespace WinSCP
{
    /// <summary>Binary copies bytes as they are; Ascii gives text Unix line ends on the remote side
    /// and Windows line ends on the local side.</summary>
    public enum TransferMode
    {
        Binary,
        Ascii
    }

    /// <summary>Unix permissions in their "rwxr-xr-x" text form.</summary>
    public sealed class FilePermissions
    {
        public string Text { get; set; }

        /// <summary>The permissions as three octal digits written as a decimal number (755 for
        /// "rwxr-xr-x"), the form SSH.NET's ChangePermissions takes.</summary>
        internal short Octal
        {
            get
            {
                if (Text == null || Text.Length != 9)
                {
                    throw new ArgumentException("Permissions must have nine characters: " + Text);
                }
                int mode = 0;
                for (int i = 0; i < 3; i++)
                {
                    int digit = 0;
                    for (int j = 0; j < 3; j++)
                    {
                        char c = Text[i * 3 + j];
                        if (c != '-')
                        {
                            if (c != "rwx"[j])
                            {
                                throw new ArgumentException("Unknown permissions: " + Text);
                            }
                            digit |= 4 >> j;
                        }
                    }
                    mode = mode * 10 + digit;
                }
                return (short)mode;
            }
        }
    }

    public sealed class TransferOptions
    {
        public TransferMode TransferMode { get; set; }

        /// <summary>Permissions given to uploaded files; null leaves the server's default.</summary>
        public FilePermissions FilePermissions { get; set; }
    }
}
