using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using NLog;

namespace room_custom_provider.lib
{
    /// <summary>
    /// HTTP and XML helpers for the Exchange Web Services requests
    /// </summary>
    public static class HttpUtilities
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Proxy from the setting ProxyUrl, none when it is blank
        /// </summary>
        public static IWebProxy getConfiguredWebProxy()
        {
            string proxyUrl = ConfigurationManager.AppSettings["ProxyUrl"];
            return string.IsNullOrWhiteSpace(proxyUrl) ? null : new WebProxy(proxyUrl);
        }

        /// <summary>
        /// POST a SOAP request with the service account's credentials
        /// </summary>
        /// <returns>the answer's text, null when the request failed</returns>
        public static string XMLPostRequest(string body, string url, IWebProxy proxy)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["Username"], ConfigurationManager.AppSettings["Password"]);
                request.Proxy = proxy;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                logger.Error(url + ": " + e.Message);
                logger.Error(e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Strip the namespaces from elements and attributes, in place
        /// </summary>
        public static void RemoveNamespaces(XDocument xdoc)
        {
            foreach (XElement e in xdoc.Root.DescendantsAndSelf())
            {
                e.Name = e.Name.LocalName;
                e.ReplaceAttributes(e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)).ToList());
            }
        }
    }
}
