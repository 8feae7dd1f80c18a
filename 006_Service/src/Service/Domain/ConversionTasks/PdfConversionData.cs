/*
 * Holds the intermediate file path that an email conversion publishes to its observers.
 */
using System;

namespace Service.Domain.ConversionTasks
{
    public class PdfConversionData
    {
        public String intermediatePdfPath;

        public PdfConversionData()
        {
        }
    }
}
