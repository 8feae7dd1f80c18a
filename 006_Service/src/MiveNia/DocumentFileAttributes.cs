namespace MiveNia
{
    /// <summary>
    /// Page count travels with its confidence; neither value has a range enforced here.
    /// </summary>
    public class DocumentFileAttributes
    {
        public int PageCount { get; set; }                     // document's page count
        public int PageCountConfidence { get; set; }           // pageCount value's confidence level
    }
}
