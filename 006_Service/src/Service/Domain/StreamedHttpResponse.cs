/*
 * StreamedHttpResponse wraps an HttpResponseMessage so the body can be read as a stream while the
 * request's logging scope stays open. Disposing first has the owning request service end that
 * request's logging, then disposes the message. Status, headers and the stream are read from the
 * message, which is set to null on Dispose, so they must be read before disposal.
 */
using MiveNia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Service.Domain
{
    internal class StreamedHttpResponse : IStreamedHttpResponse
    {
        public StreamedHttpResponse(IServiceHttpRequest requestService, HttpResponseMessage responseMessage)
        {
            this.RequestService = requestService;
            this.ResponseMessage = responseMessage;
        }

        private HttpResponseMessage ResponseMessage { get; set; }

        public Stream Response => this.ResponseMessage.Content.ReadAsStream();

        public IServiceHttpRequest RequestService { get; private set; }

        private bool _disposedValue;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// EndResponse runs before the message is disposed. Both references are cleared and
        /// _disposedValue is set, so repeated Dispose calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (this.RequestService != null)
                    {
                        this.RequestService.EndResponse(this);
                        this.RequestService = null;
                    }

                    if (this.ResponseMessage != null)
                    {
                        this.ResponseMessage.Dispose();
                        this.ResponseMessage = null;
                    }
                }

                _disposedValue = true;
            }
        }

        public int StatusCode => (int)this.ResponseMessage.StatusCode;

        public string StatusDescription => this.ResponseMessage.ReasonPhrase;

        /// <summary>
        /// Each read builds a new dictionary that merges response and content headers. Multiple
        /// values are joined with commas, and a name found in both groups is appended. Example: "a"
        /// then "b" gives "a,b".
        /// </summary>
        public IDictionary<string, string> Headers
        {
            get
            {
                IDictionary<string, string> headers = new Dictionary<string, string>();

                foreach (var headerGroup in new HttpHeaders[] { this.ResponseMessage.Headers, this.ResponseMessage.Content.Headers })
                {
                    foreach (var header in headerGroup)
                    {
                        var value = string.Join(",", header.Value.ToArray());
                        if (headers.ContainsKey(header.Key))
                        {
                            headers[header.Key] += "," + value;
                        }
                        else
                        {
                            headers[header.Key] = value;
                        }
                    }
                }

                return headers;
            }
        }

        /// <summary>
        /// Covers 200 through 299 inclusive.
        /// </summary>
        public bool IsSuccessStatusCode => this.StatusCode >= 200 && this.StatusCode <= 299;

        public void EnsureSuccessStatusCode()
        {
            if (!this.IsSuccessStatusCode)
            {
                // Throws a plain Exception carrying the status code; the body is not read.
                throw new Exception($"Invalid HTTP-{this.StatusCode} response");
            }
        }
    }
}
