/*
 * Holds a status code, description and body, and treats any 2xx code as success.
 */
using System;

namespace MiveNia
{
    public class CachedHttpResponse
    {
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string Body { get; set; }

        public bool IsSuccessStatusCode
        {
            get
            {
                // The bounds are inclusive: 200 and 299 count as success, 300 does not, and a
                // failure makes EnsureSuccessStatusCode throw.
                return StatusCode >= 200 && StatusCode <= 299;
            }
        }
        public void EnsureSuccessStatusCode()
        {
            if (!this.IsSuccessStatusCode)
            {
                throw new Exception(string.Format("Invalid HTTP-{0} response", StatusCode));
            }
        }
    }
}
