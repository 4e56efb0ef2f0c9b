/*
 * Stretches WebClient so each request it creates uses a timeout in milliseconds. The default is
 * 15000, or the value given to the constructor.
 */
using System;
using System.Net;

namespace QUABEREL
{
    public class WebDownload : WebClient
    {
        private int _timeout;

        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public WebDownload() : base()
        {
            _timeout = 15000;
        }

        public WebDownload(int timeout) : base()
        {
            _timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var objWebRequest = base.GetWebRequest(address);
            // The timeout is copied onto each new request, so changing Timeout affects only
            // requests created afterwards.
            objWebRequest.Timeout = _timeout;
            return objWebRequest;
        }
    }
}
