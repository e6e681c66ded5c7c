// Stand-in for the Awesomium browser engine (not served here): the resource interceptor's types, WebCore
// where it is registered, and a WebControl that shows pages in WPF's own WebBrowser and asks the
// interceptor before each of its navigations.
using System;
using System.Windows.Controls;
using System.Windows.Navigation;
using Awesomium.Core;

namespace Awesomium.Core
{
    public interface IResourceInterceptor
    {
        ResourceResponse OnRequest(ResourceRequest request);

        /// <summary>
        /// True blocks the navigation.
        /// </summary>
        bool OnFilterNavigation(NavigationRequest request);
    }

    public class NavigationRequest
    {
        public NavigationRequest(Uri url)
        {
            Url = url;
        }

        public Uri Url { get; private set; }
    }

    public class ResourceRequest
    {
    }

    public class ResourceResponse
    {
    }

    public static class WebCore
    {
        public static IResourceInterceptor ResourceInterceptor { get; set; }
    }
}

namespace Awesomium.Windows.Controls
{
    public class WebControl : ContentControl
    {
        private WebBrowser browser = new WebBrowser();

        public WebControl()
        {
            Content = browser;
            browser.Navigating += Browser_Navigating;
        }

        public Uri Source
        {
            get { return browser.Source; }
            set { browser.Source = value; }
        }

        // Each navigation, the first one and every clicked link, is asked of the interceptor
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            IResourceInterceptor interceptor = WebCore.ResourceInterceptor;
            if (interceptor != null && e.Uri != null && interceptor.OnFilterNavigation(new NavigationRequest(e.Uri)))
                e.Cancel = true;
        }
    }
}
