/*
 * Stretches WebClient so each request it creates gets a configurable timeout. HTTP requests also
 * share one cookie container, so cookies persist across calls, and gzip or deflate responses are
 * decompressed automatically.
 */
using System;
using System.Net;

namespace QUABEREL
{
    public class CookieAwareWebClient : WebClient
    {
        private int _timeout;

        /// <summary>
        /// The same container is handed to every HTTP request. Replacing it drops the cookies
        /// collected so far.
        /// </summary>
        public CookieContainer CookieContainer { get; set; }
        public Uri Uri { get; set; }

        /// <summary>
        /// Chains to the container overload, which sets the 15000 ms (15 second) default.
        /// </summary>
        public CookieAwareWebClient() : this(new CookieContainer())
        {
        }
        public int Timeout
        {
            get
            {
                return this._timeout;
            }
            set
            {
                this._timeout = value;
            }
        }

        public CookieAwareWebClient(CookieContainer cookies)
        {
            CookieContainer = cookies;
            // The value is in milliseconds and is read when each request is built, so later
            // changes apply to later requests.
            _timeout = 15000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var objWebRequest = base.GetWebRequest(address);
            objWebRequest.Timeout = _timeout;
            // Only HttpWebRequest accepts cookies and decompression settings. Requests for other
            // schemes get just the timeout.
            if (objWebRequest is HttpWebRequest request)
            {
                request.CookieContainer = CookieContainer;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return objWebRequest;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            return base.GetWebResponse(request);
        }
    }
}
