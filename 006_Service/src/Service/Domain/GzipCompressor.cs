/*
 * Writes a stream into an HTTP response and gzip-compresses it only when three things hold: the
 * payload is at least 500 bytes, the Accept-Encoding value contains gzip, and the content type
 * contains svg or application/json. CompressIfNecessary checks these conditions first. It then
 * either compresses into the response output stream and adds a Content-Encoding header, or copies
 * the stream unchanged and logs the reason.
 */
using MySystem.Web;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using NLog;

namespace Service.Domain
{	
	class GzipCompressor : IGzipCompressor
	{		
		static Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// The size check compares the whole input length against this value, so a 499-byte JSON
		/// body is sent uncompressed.
		/// </summary>
		public const int MIN_UNCOMPRESSED_DATASIZE = 500;

		public GzipCompressor(){			
		}

		public void CompressIfNecessary(Stream inputStream, string acceptEncoding, string contentTypeString, HttpResponseBase response){

			if(checkAllIfDatacanBeCompressed(inputStream,acceptEncoding,contentTypeString)){
				bool compressed = Compress(inputStream, response.OutputStream);
				if(compressed){
					response.AddHeader("Content-Encoding", "gzip");
				}
				else{
					inputStream.CopyTo(response.OutputStream);
				}
			}
			else{
				inputStream.CopyTo(response.OutputStream);
				logger.Info("Data not compressed, data type = " + contentTypeString?.ToLower() + " data length = " + inputStream.Length.ToString() + " AcceptEncoding = " + acceptEncoding);
			}
		}

		public bool Compress(Stream inputStream, Stream outputStream){

			bool compressed = false;

			// Passing true leaves the response output stream open after the GZipStream is
			// disposed.
			using(GZipStream gzip = new GZipStream(outputStream, CompressionMode.Compress, true)){
			
				// Rewinding ensures the whole input is compressed even if it was read or written
				// before.
				inputStream.Seek(0, SeekOrigin.Begin);
				inputStream.CopyTo(gzip);
	
				gzip.Close();
				outputStream.Seek(0, SeekOrigin.Begin);
				compressed = true;
			}

			return compressed;
		}

		public bool checkAllIfDatacanBeCompressed(Stream inputStream, string acceptEncoding, string contentTypeString){
			if(inputStream.Length >= MIN_UNCOMPRESSED_DATASIZE){
				// Both checks use lower-cased substring matches, so "GZIP, deflate" qualifies.
				if(acceptEncoding != null && acceptEncoding.ToLower().Contains("gzip")){
					if(contentTypeString != null){
						if(contentTypeString.ToLower().Contains("svg") || contentTypeString.ToLower().Contains("application/json")){
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
