/*
 * Builds the JSON reply envelope: each constructor takes one response object and stores it either
 * as the error member or wrapped in a SuccessResponse as the success member, and Serialize writes
 * the result as UTF-8 JSON text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace MsOfficeConverter.Data
{
	[DataContract]
	public class RootResponse
	{
		private ErrorResponse _errorResult = null;

		private SuccessResponse _successResult = null;

		/// <summary>
		/// Only this constructor fills ErrorResult; each of the others wraps its argument in
		/// SuccessResponse, and because the setters are private, a built instance holds at most one
		/// of the two members.
		/// </summary>
		public RootResponse(ErrorResponse resp)
		{
			ErrorResult = resp;
		}

        public RootResponse(LoadResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(DocumentAttributesResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(ConvertResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(CloseResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(CompareResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(DocumentRevisionsResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(SaveAsResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        public RootResponse(ExportShapesResponse resp)
        {
            SuccessResult = new SuccessResponse(resp);
        }

        /// <summary>
        /// With EmitDefaultValue = false the unset member is left out, so the JSON carries an
        /// "error" key or an "OK" key, not both.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "error")]
        public ErrorResponse ErrorResult
        {
			get { return _errorResult; }
			private set { _errorResult = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "OK")]
        public SuccessResponse SuccessResult
        {
			get { return _successResult; }
			private set { _successResult = value; }
		}
		
		public String Serialize()
		{
            byte[] json;
            using (var memStream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(RootResponse));
                serializer.WriteObject(memStream, this);
                json = memStream.ToArray();
            }
			return Encoding.UTF8.GetString(json);
		}
	}
}
