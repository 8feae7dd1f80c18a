/*
 * Reply to a portfolio extraction. The data member holds a list of files, and each file pairs a
 * display name with a file path.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MiveNia
{
    public class PdfProcessingExtractPortfolioResponseFile
    {
        public PdfProcessingExtractPortfolioResponseFile()
        {
        }

        public string displayName { set; get; }
        public string filePath { set; get; }
    }
        
    public class PdfProcessingExtractPortfolioResponseData
    {
        public PdfProcessingExtractPortfolioResponseData()
        {
        }

        /// <summary>
        /// No constructor creates this list, so it is null whenever the reply carries no files.
        /// Iterating it without a null check throws in that case.
        /// </summary>
        public List<PdfProcessingExtractPortfolioResponseFile> files { set; get; }
    }

    public class PdfProcessingExtractPortfolioResponse
    {
        public PdfProcessingExtractPortfolioResponse()
        {
        }
        
        public PdfProcessingExtractPortfolioResponseData data { set; get; }
    }


}
