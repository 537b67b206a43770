using System;
using System.Text.RegularExpressions;

namespace Obdara
{
    internal class SftpItem
    {
        public string Name, Date;
        public long Size;
        public bool IsDir, IsLink;
    }

    /// <summary>An address written by the person : user@host:port/folder, sftp://host/folder</summary>
    internal sealed class SftpAddress
    {
        public string User = "", Host = "", Folder = "";
        /// <summary>
        /// 0 when none was written, otherwise 1 to 65535.
        /// </summary>
        public int Port;

        /// <summary>
        /// The user may hold \ and $, as in DOMAIN\name. The port takes 1 to 5 digits, checked
        /// below, and the folder keeps its leading /.
        /// </summary>
        static readonly Regex Format = new Regex(
            @"^(?:sftp://)?(?:(?<u>\w[\w.\-\\$]*)@)?(?<h>\w[\w.\-]*)(?::(?<p>\d{1,5}))?(?<d>/.*)?$",
            RegexOptions.IgnoreCase);

        /// <summary>Bare or with sftp://, both come here</summary>
        public static SftpAddress Parse(string text)
        {
            var m = Format.Match((text ?? "").Trim());
            if (!m.Success)
                return null;
            var a = new SftpAddress { User = m.Groups["u"].Value, Host = m.Groups["h"].Value, Folder = m.Groups["d"].Value };
            // 0 stands for no port written, so 0 itself and values over 65535 are refused.
            if (m.Groups["p"].Success && (!int.TryParse(m.Groups["p"].Value, out a.Port) || a.Port < 1 || a.Port > 65535))
                return null;
            return a;
        }

        /// <returns>null when the text is not under that scheme</returns>
        public static SftpAddress Parse(string text, string scheme)
        {
            text = (text ?? "").Trim();
            if (!text.StartsWith(scheme + "://", StringComparison.OrdinalIgnoreCase))
                return null;
            text = text.Substring(scheme.Length + 3);
            return text.IndexOf("://", StringComparison.Ordinal) < 0 ? Parse(text) : null;
        }

        /// <summary>user@host, or the host alone</summary>
        public string Destination => User.Length == 0 ? Host : User + '@' + Host;

        /// <summary>-p only goes where a port was written</summary>
        public string SshArguments(bool password) =>
            "-tt -oConnectTimeout=10 -oServerAliveInterval=15 " + (password ? "-oNumberOfPasswordPrompts=1 " : "") +
            (Port == 0 ? "" : "-p " + Port + " ") + Destination;

        /// <summary>sftp://user@host:port/folder, the port only where one was written</summary>
        public override string ToString() => "sftp://" + Destination + (Port == 0 ? "" : ":" + Port) + Folder;
    }
}
