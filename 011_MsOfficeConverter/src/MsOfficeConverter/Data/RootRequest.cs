/*
 * Models a JSON request envelope in which exactly one of several optional sub-requests is filled
 * in, and converts it to and from JSON with DataContractJsonSerializer. A caller deserializes the
 * incoming text or stream, then calls DetectType to learn which single member is present and so
 * which operation is wanted. Serialize goes the other way, producing UTF-8 JSON text with absent
 * members left out.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ComponentModel.Design.Serialization;

namespace MsOfficeConverter.Data
{
	[DataContract]
    public class RootRequest
    {
		/// <summary>
		/// Each private field backs one request kind and starts null; a null field means that kind
		/// is absent.
		/// </summary>
		private DocumentAttributesRequest _documentAttributesRequest = null;
		
		private ConvertRequest _convertRequest = null;

        private LoadRequest _loadRequest = null;

        private CloseRequest _closeRequest = null;

        private CompareRequest _compareRequest = null;

        private DocumentRevisionsRequest _documentRevisionsRequest = null;

        private SaveAsRequest _saveAsRequest = null;

        private ExportShapesRequest _exportShapesRequest = null;

        public RootRequest()
		{
		}

		/// <summary>
		/// EmitDefaultValue = false drops null members on Serialize, so a request holding only a
		/// convert member serializes as {"convert":{...}} alone; each Name value is the JSON key
		/// matched on Deserialize.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "documentAttributes")]
		public DocumentAttributesRequest DocumentAttributesRequest
		{
			get { return this._documentAttributesRequest; }
			set { this._documentAttributesRequest = value; }
		}

		[DataMember(EmitDefaultValue = false, Name = "convert")]
		public ConvertRequest ConvertRequest
		{
			get { return _convertRequest; }
			set { _convertRequest = value; }
		}
        
        [DataMember(EmitDefaultValue = false, Name = "load")]
        public LoadRequest LoadRequest
        {
            get { return _loadRequest; }
            set { _loadRequest = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "close")]
        public CloseRequest CloseRequest
        {
            get { return _closeRequest; }
            set { _closeRequest = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "compare")]
        public CompareRequest CompareRequest
        {
            get { return _compareRequest; }
            set { _compareRequest = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "documentRevisions")]
        public DocumentRevisionsRequest DocumentRevisionsRequest
        {
            get { return _documentRevisionsRequest; }
            set { _documentRevisionsRequest = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "saveAs")]
        public SaveAsRequest SaveAsRequest
        {
            get { return _saveAsRequest; }
            set { _saveAsRequest = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "exportShapes")]
        public ExportShapesRequest ExportShapesRequest
        {
            get { return _exportShapesRequest; }
            set { _exportShapesRequest = value; }
        }

        public static RootRequest Deserialize(String jsonStr)
        {
            // The string is encoded as UTF-8 bytes and handed to the stream overload, so both
            // entry points share one parsing path; the stream is disposed once ReadObject returns.
            using (var memStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
            {
                return RootRequest.Deserialize(memStream);
            }
        }

        public static RootRequest Deserialize(Stream jsonStream)
        {
            // A new serializer is built on each call; keys matching no DataMember name are
            // ignored, so such input leaves every property null and DetectType later rejects it.
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(RootRequest));
            return (RootRequest)deserializer.ReadObject(jsonStream);
        }

		public String Serialize()
		{
            byte[] json;
            using (var memStream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(RootRequest));
                serializer.WriteObject(memStream, this);
                // ToArray copies the written bytes before the stream is disposed; the serializer
                // writes UTF-8, which the decode below relies on.
                json = memStream.ToArray();
            }
			return Encoding.UTF8.GetString(json);
		}

        public RequestType DetectType()
        {
            // Close is only a starting value: a result is returned only when exactly one member is
            // set, and then that member's branch has assigned it.
            RequestType res = RequestType.Close;
            // Every non-null member is counted, so the order of the checks never decides the
            // result; for example convert plus load gives a count of 2 and an exception rather
            // than Load.
            int nDefinedReqests = 0;
            if (null != ConvertRequest)
            {
                ++nDefinedReqests;
                res = RequestType.Convert;
            }
            if (null != DocumentAttributesRequest)
            {
                ++nDefinedReqests;
                res = RequestType.DocumentAttributes;
            }
            if (null != LoadRequest)
            {
                ++nDefinedReqests;
                res = RequestType.Load;
            }
            if (null != CloseRequest)
            {
                ++nDefinedReqests;
                res = RequestType.Close;
            }
            if (null != CompareRequest)
            {
                ++nDefinedReqests;
                res = RequestType.Compare;
            }
            if (null != DocumentRevisionsRequest)
            {
                ++nDefinedReqests;
                res = RequestType.DocumentRevisions;
            }
            if (null != SaveAsRequest)
            {
                ++nDefinedReqests;
                res = RequestType.SaveAs;
            }
            if (null != ExportShapesRequest)
            {
                ++nDefinedReqests;
                res = RequestType.ExportShapes;
            }

            if (nDefinedReqests > 1)
                throw new Exception("Wrong request type. More than 1 requests were found");

            if (0 == nDefinedReqests)
                throw new Exception("Wrong request type. None of the requests were found");

            return res;
        }

        /// <summary>
        /// The values map one to one onto the serializable members; a new request kind needs a
        /// field, a DataMember property, a branch in DetectType and a value here.
        /// </summary>
        public enum RequestType {Convert, DocumentAttributes, Load, Close, Compare, DocumentRevisions, SaveAs, ExportShapes}
    }
}
