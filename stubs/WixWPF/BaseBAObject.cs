// Stands in for WixWPF.BaseBAObject (WixWPF library, not served): the change-notifying base of the installer's view-models.
using System.ComponentModel;

namespace WixWPF
{
    public abstract class BaseBAObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertiesChanged(params string[] propertyNames)
        {
            foreach (string name in propertyNames)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
