// Stands in for Tulpep.ActiveDirectoryObjectPicker.NameTranslator (not served): translates a down-level
// "DOMAIN\user" name to its user principal name through Windows' TranslateName (secur32).
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Tulpep.ActiveDirectoryObjectPicker
{
    public static class NameTranslator
    {
        private const int NameSamCompatible = 2;
        private const int NameUserPrincipal = 8;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool TranslateName(string accountName, int accountNameFormat, int desiredNameFormat, StringBuilder translatedName, ref uint size);

        public static string TranslateDownLevelToUpn(string downLevelName)
        {
            uint size = 1024;
            var upn = new StringBuilder((int)size);
            if (!TranslateName(downLevelName, NameSamCompatible, NameUserPrincipal, upn, ref size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return upn.ToString();
        }
    }
}
