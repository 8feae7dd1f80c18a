// Stands in for Windows' System.DirectoryServices.AccountManagement (PrincipalContext), which Mono lacks, so that 010's
// ValidateUser runs here. A machine context checks a local account's password against /etc/shadow; a domain context
// needs the domain this machine has joined (none: PrincipalServerDownException, as on Windows) and binds to it by LDAP.
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        private readonly ContextType contextType;
        private readonly string domain;

        [DllImport("libcrypt.so.1", EntryPoint = "crypt")]
        private static extern IntPtr Crypt(string key, string salt);

        public PrincipalContext(ContextType contextType)
        {
            this.contextType = contextType;
            if (contextType == ContextType.Domain)
            {
                domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (string.IsNullOrEmpty(domain) || domain == "(none)")
                {
                    throw new PrincipalServerDownException("The server could not be contacted.");
                }
            }
        }

        public bool ValidateCredentials(string userName, string password)
        {
            if (contextType == ContextType.Domain)
            {
                using (var entry = new DirectoryEntry("LDAP://" + domain, userName, password))
                {
                    return entry.NativeObject != null;
                }
            }
            foreach (string line in File.ReadAllLines("/etc/shadow"))
            {
                string[] fields = line.Split(':');
                if (fields[0] == userName)
                {
                    return fields[1].StartsWith("$") && Marshal.PtrToStringAnsi(Crypt(password, fields[1])) == fields[1];
                }
            }
            return false;
        }

        public void Dispose() { }
    }
}
