/*
 * Request body for the vector conversion service's info call. pccisVersion is a public field
 * rather than a property, and it has no default.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class VectorConversionInfoRequestData
    {
        public VectorConversionInfoRequestData()
        {
        }

        public string pccisVersion;
    }
    
    public class VectorConversionInfoRequest
    {
        public VectorConversionInfoRequest()
        {
        }
        
        public VectorConversionInfoRequestData data { set; get; }
    }
}
