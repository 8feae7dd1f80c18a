/*
 * Holds install state for the bundle's UI to bind to. CanInstall and CanUninstall have no fields
 * of their own and are always derived from IsInstalled.
 */
using WixWPF;

namespace PrizmDocServerBundleUI
{
    public class InstallerInfo : BaseBAObject
    {
        private bool _isInstalled;
        private bool _isBusy;
        private string _message = string.Empty;

        /// <summary>
        /// Exactly one of CanInstall and CanUninstall is true at any time.
        /// </summary>
        public bool CanInstall
        {
            get { return !IsInstalled; }
        }

        public bool CanUninstall
        {
            get { return IsInstalled; }
        }

        public bool IsInstalled
        {
            get { return _isInstalled; }
            set
            {
                _isInstalled = value;
                // The two derived flags are named here too, because nothing else signals that
                // their values changed when IsInstalled is set.
                OnPropertiesChanged(nameof(IsInstalled), nameof(CanInstall), nameof(CanUninstall));
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertiesChanged(nameof(IsBusy));
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertiesChanged(nameof(Message));
            }
        }
    }
}
