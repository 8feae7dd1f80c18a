// Plain stand-in for Windows' System.DirectoryServices.AccountManagement (PrincipalContext), which Mono lacks,
// so that 010's ValidateUser runs here. The Windows account directory is a sign-in service this machine has not:
// no credentials validate.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { }

        public bool ValidateCredentials(string userName, string password) => false;

        public void Dispose() { }
    }
}
