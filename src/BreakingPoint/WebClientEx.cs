/*
 * A WebClient that keeps cookies across requests. Each outgoing HTTP request gets the shared
 * CookieContainer, and cookies from every response, synchronous or asynchronous, are added back to
 * it. The caller supplies the container and can swap it through the property, so several clients
 * can share one cookie session.
 */
using System;
using System.Net;
using System.Xml.Serialization;

namespace BreakingPoint
{
    public class WebClientEx : WebClient
    {
        // Cookie container
        CookieContainer container = new CookieContainer();

        public WebClientEx(CookieContainer container)
        {
            // Replaces the container created by the field initializer with the caller's.
            this.container = container;
        }

        public CookieContainer CookieContainer
        {
            get { return container; }
            set { container = value; }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var r = base.GetWebRequest(address);
            // Requests that are not HTTP, such as file: URIs, pass through without cookies.
            var request = r as HttpWebRequest;
            if (request != null)
            {
                request.CookieContainer = container;
            }
            return r;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            WebResponse response = base.GetWebResponse(request, result);
            // Both GetWebResponse overloads merge cookies, so synchronous and asynchronous
            // downloads keep the container current.
            ReadCookies(response);
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            ReadCookies(response);
            return response;
        }

        private void ReadCookies(WebResponse r)
        {
            var response = r as HttpWebResponse;
            if (response != null)
            {
                CookieCollection cookies = response.Cookies;
                // Cookies from this response join the shared container for the next request.
                container.Add(cookies);
            }
        }
    }
}
