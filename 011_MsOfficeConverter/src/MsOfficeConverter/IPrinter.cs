/*
 * Contract with a single method that yields printer information as string key/value pairs.
 */
using System.Collections.Generic;

namespace MsOfficeConverter
{
    interface IPrinter
    {
        IDictionary<string, string> ReadPrinterInfoFromRegistry();
    }
}
