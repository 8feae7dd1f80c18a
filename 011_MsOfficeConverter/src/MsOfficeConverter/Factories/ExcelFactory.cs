/*
 * Returns an Excel application, using AlternativeCreator when it is set and otherwise creating a
 * new ExcelApplication, which starts Excel.
 */
using MsOfficeConverter.A;
using MsOfficeConverter.Interfaces;

namespace MsOfficeConverter.Factories {
    public static class ExcelFactory {
        internal delegate IExcelApplication CreateExcelApplicationDelegate();
        internal static CreateExcelApplicationDelegate AlternativeCreator { get; set; }

        public static IExcelApplication CreateExcelApplication() {
            if(AlternativeCreator != null) {
                return AlternativeCreator();
            }

            return new ExcelApplication();
        }
    }
}
