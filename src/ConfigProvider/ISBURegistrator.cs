/*
 * Registers by loading a URL in a Windows Forms WebBrowser and waiting for a page to finish
 * loading. SBURegister navigates, then checks about once a second, pumping the message loop
 * between checks, until RegCompleted has seen a finished document whose URL has no '?' or the wait
 * runs out. It returns whether that completion was seen. The get and set provider methods do
 * nothing.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.DataType;
using MelsaVex.Helper.DataObject;

namespace MelsaVex.Provider.ConfigProvider
{
    public class ISBURegistrator : BaseProvider
    {
        private bool bRegComplete;
        /// <summary>
        /// Serializes SBURegister calls on one instance, so bRegComplete belongs to a single
        /// navigation at a time.
        /// </summary>
        private object thisLock = new Object();

        public ISBURegistrator()
            : base(ISBNHUProviderType.ConfiguratorProvider)
        {

        }

        public override bool IsProviderAvailable()
        {
            return true;
        }

        public override BaseDataObject GetConfiguration(ConfigureContext context)
        {
            // no get functionality, by design
            return null;
        }

        public override int SetConfiguration(ConfigureContext context, BaseDataObject dataobj)
        {
            int result = -1;

            // no set functionality, by design

            return result;
        }

        public bool SBURegister(string strUri)
        {
            WebBrowser web = null;
            try
            {
                lock (thisLock)
                {
                        bool result = false;
                        web = new WebBrowser();

                        // The flag is reset before the handler is attached, so a true left over
                        // from an earlier call on this instance cannot end the wait early.
                        bRegComplete = false;
                        web.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(RegCompleted);

                        web.Navigate(new Uri(strUri));

                        // Wait for registration complete (timeout in 30 sec.)
                        DateTime start = DateTime.Now;

                        while (true)
                        {
                            Thread.Sleep(1000);
                            TimeSpan interval = DateTime.Now - start;
                            if (interval.Seconds > 30 || bRegComplete)
                            {
                                result = bRegComplete;
                                break;
                            }
                            // The DocumentCompleted event is raised through the message loop, so
                            // pumping it here lets RegCompleted run while this thread waits.
                            Application.DoEvents();
                        }

                        return result;
                }
            }
            catch (Exception e)
            {
                // Any exception, including an invalid URI, is logged and reported as a failed
                // registration.
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "SBURegister()", "Exception -- {0}", e.Message);
                return false;
            }
            finally
            {
                // Disposed on every path, also when the URI is not valid or navigation throws.
                if (web != null)
                    web.Dispose();
            }
        }

        private void RegCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // The activation URL itself carries a query string, so its own completion is ignored;
            // only a later document whose URL has no '?' counts as a completed registration.
            if (!e.Url.ToString().Contains("?"))
            {
                bRegComplete = true;
            }
        }


    }
}
