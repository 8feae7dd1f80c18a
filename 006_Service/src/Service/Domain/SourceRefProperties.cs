/*
 * Plain data shapes for a source reference: a type and a file id, plus original and revised
 * comparison references that each carry a password.
 */
namespace Service.Domain
{
    public class ComparisonRefProperties
    {
        public string refType { get; set; }
        public string fileId { get; set; }
        public string password { get; set; }
    }
    public class SourceRefProperties
    {
        public string refType { get; set; }
        public string fileId { get; set; }
        public ComparisonRefProperties original { get; set; }
        public ComparisonRefProperties revised { get; set; }
    }
}
