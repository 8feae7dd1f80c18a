/*
 * Plain in-memory holder for a list of SheetInfo entries. It carries no serialization attributes
 * itself.
 */
using System.Collections.Generic;

namespace MsOfficeConverter.Data
{
    public class SheetsInfo
    {
        private List<SheetInfo> _sheets;

        public List<SheetInfo> Sheets
        {
            get { return _sheets; }
            set { _sheets = value; }
        }
    }
}
