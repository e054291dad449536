// Stand-in for the maker's activation web site (www.activation.example), which can't be had here.
// Requests reach it through the proxy setting (http_proxy), so they carry the site's Host header.
// GET /support/go/vpro/hv17activation.htm?COMPONENT records the registration on standard output and
// redirects to a page of the same site without a query string; anything else is 404.
using System;
using System.Net;

namespace ActivationServer
{
    public class Program
    {
        private const string ActivationPath = "/support/go/vpro/hv17activation.htm";
        private const string RegisteredPath = "/support/go/vpro/registered.htm";

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string strComponent = request.Url.Query.TrimStart('?');

                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == ActivationPath && strComponent.Length > 0)
                {
                    Console.WriteLine("registered {0}", strComponent);
                    response.Redirect("http://" + request.Url.Authority + RegisteredPath);
                }
                else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == RegisteredPath && strComponent.Length == 0)
                {
                    byte[] page = System.Text.Encoding.ASCII.GetBytes("<html><body>Registered</body></html>");
                    response.ContentType = "text/html";
                    response.OutputStream.Write(page, 0, page.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
