/*
 * Returns a Word application, using AlternativeCreator when it is set and otherwise creating a new
 * WordApplication.
 */
using MsOfficeConverter.A;
using MsOfficeConverter.Interfaces;

namespace MsOfficeConverter.Factories {
    public static class WordFactory {
        internal delegate IWordApplication CreateWordApplicationDelegate();
        internal static CreateWordApplicationDelegate AlternativeCreator { get; set; }

        public static IWordApplication CreateWordApplication() {
            if(AlternativeCreator != null) {
                return AlternativeCreator();
            }

            return new WordApplication();
        }
    }
}
