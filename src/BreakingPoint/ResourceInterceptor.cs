/*
 * Filters navigation in an Awesomium web view. Most links open in the system's default browser
 * instead of loading in place. Resource requests pass through unchanged.
 */
using System;
using System.Linq;
using Awesomium.Core;

namespace BreakingPoint
{
    public class ResourceInterceptor : IResourceInterceptor
    {
        public ResourceInterceptor()
        {
        }

        public virtual bool OnFilterNavigation(NavigationRequest request)
        {
            // Only URLs containing "/download/" or the two Twitter widget addresses load in the
            // view. Every other navigation is filtered by returning true.
            if (!request.Url.ToString().Contains("/download/") && !request.Url.ToString().Contains("platform.twitter.com/widgets/") && !request.Url.ToString().Contains("syndication.twitter.com"))
            {
                Uri target;
                // Only absolute http or https URLs are opened externally. Others, such as a
                // mailto: link, are just blocked.
                if (Uri.TryCreate(request.Url.ToString(), UriKind.Absolute, out target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(target.AbsoluteUri);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null lets every resource load as the browser asked for it.
        /// </summary>
        public ResourceResponse OnRequest(ResourceRequest request)
        {
            return null;
        }
    }
}
