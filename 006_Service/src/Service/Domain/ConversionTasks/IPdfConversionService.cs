/*
 * Carries one converted page's result: the intermediate file name and its page number, both set
 * once in the constructor.
 */
using NLog;
using MiveNia;

namespace Service.Domain.ConversionTasks
{
    public class IntermediatePageConversionData
    {
        public IntermediatePageConversionData (string sourceFileName, int pageNumber)
        {
            SourceFileName = sourceFileName;
            PageNumber = pageNumber;
        }
        public string SourceFileName { get; private set; }
        public int PageNumber {get; private set;}
    }
}
