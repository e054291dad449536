// Stand-in for a browser engine: Mono's WebBrowser control has none on Debian. Mono loads this
// assembly when MONO_BROWSER_ENGINE=webkit and MONO_PATH names its folder. Navigating fetches the
// page over HTTP (redirects followed, the system proxy honoured) and reports the address it ended
// on as a finished load; nothing is rendered, and every other member does nothing.
using System;
using System.Net;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67 // events that this engine never raises

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        private Navigation m_navigation;

        public WebBrowser()
        {
            m_navigation = new Navigation(this);
        }

        public bool Load(IntPtr handle, int width, int height) { return true; }
        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { }

        public bool Initialized { get { return true; } }
        public IWindow Window { get { return null; } }
        public IDocument Document { get { return null; } }
        public bool Offline { get; set; }
        public INavigation Navigation { get { return m_navigation; } }

        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;

        /// <summary>
        /// Fetches the page; a finished load is raised only when a page came back.
        /// </summary>
        internal void Fetch(string strUrl)
        {
            string strFinalUrl = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
                // GetResponse throws a WebException for 4xx and 5xx statuses, so an error page
                // raises no finished load here, whereas a browser engine would load and report the
                // error page.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    strFinalUrl = response.ResponseUri.ToString();
                }
            }
            catch (System.Exception e)
            {
                Console.Error.WriteLine("mono-webkit: {0}: {1}", strUrl, e.Message);
            }

            LoadFinishedEventHandler handler = LoadFinished;
            if (strFinalUrl != null && handler != null)
            {
                handler(this, new LoadFinishedEventArgs(strFinalUrl));
            }
        }
    }

    internal class Navigation : INavigation
    {
        private WebBrowser m_browser;

        public Navigation(WebBrowser browser)
        {
            m_browser = browser;
        }

        public bool CanGoBack { get { return false; } }
        public bool CanGoForward { get { return false; } }
        public int HistoryCount { get { return 0; } }
        public bool Back() { return false; }
        public bool Forward() { return false; }
        public void Home() { }
        public void Reload() { }
        public void Reload(ReloadOption option) { }
        public void Stop() { }
        public void Go(int index) { }
        public void Go(int index, bool relative) { }
        /// <summary>
        /// Fetch runs synchronously, so Go blocks and LoadFinished fires on the calling thread; a
        /// real engine navigates asynchronously and raises start and progress events first.
        /// </summary>
        public void Go(string url) { m_browser.Fetch(url); }
        public void Go(string url, LoadFlags flags) { m_browser.Fetch(url); }
    }
}
