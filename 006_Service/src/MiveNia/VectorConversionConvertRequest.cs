using System.Collections.Generic;
using Newtonsoft.Json;

namespace MiveNia
{
    public class VectorConversionConvertRequestChildDocument
    {
        /// <summary>
        /// JsonProperty maps xref to the JSON name "ref", which is a C# keyword and cannot be a
        /// plain property name.
        /// </summary>
        [JsonProperty("ref")]
        public string xref { get; set; }
        public string localPath { get; set; }
    }
    public class VectorConversionConvertRequestData
    {
        public VectorConversionConvertRequestData()
        {
            // In this call the caller can specify which child references they want converted...
            // all of the parent references would be pulled into this list and returned exactly as
            // received (least-needed) thus setting up a default of empty but not null, leaving the
            // null checks out of the code when checking children references is enabled
            children = new List<VectorConversionConvertRequestChildDocument>();
        }

        public string src { get; set; }
        public string dest { get; set; }
        public string destFormat { get; set; }
        public int pageNumber { get; set; }
        public string password { get; set; }
        /// <summary>
        /// There is no null handling setting on this member, so a null vectorTolerance is written
        /// to the JSON as null rather than left out.
        /// </summary>
        public double? vectorTolerance { get; set; }
        public List<WatermarkProperties> watermarks { get; set; }
        /// <summary>
        /// The constructor's empty list survives only when the JSON omits children; an explicit
        /// null replaces it.
        /// </summary>
        public IEnumerable<VectorConversionConvertRequestChildDocument> children { get; set; }
    }

    public class VectorConversionConvertRequest
    {
        public VectorConversionConvertRequest()
        {
        }

        public VectorConversionConvertRequestData data { get; set; }
    }
}
