using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

namespace VelteZo
{
    /// <summary>
    /// HTTP transport of the user-management client. Each operation's URL is the root plus its
    /// name. A reply with status 200 yields the element named after the result, deserialized into
    /// the requested type; anything else yields the reply's text or the exception's message.
    /// </summary>
    public class WcfClientLibBase
    {
        public const string Namespace = "http://tempuri.org/";

        public string x_glad_token;
        public string x_glad_sys_token;

        public string WcfEndPoint { get; set; }

        public string UserEndPoint
        {
            get { return WcfEndPoint; }
        }

        public string AppEndpoint
        {
            get { return WcfEndPoint; }
        }

        protected Object HttpPost(string url, string message, Type type, string resultName)
        {
            try
            {
                return Read(Send(url, message), type, resultName);
            }
            catch (Exception e)
            {
                return Failure(e);
            }
        }

        protected Object HttpGet(string url, Type type, string resultName)
        {
            try
            {
                return Read(Send(url, null), type, resultName);
            }
            catch (Exception e)
            {
                return Failure(e);
            }
        }

        protected void HttpAsyncPost(string url, string message)
        {
            HttpWebRequest request;
            try { request = Send(url, message); }
            catch (WebException) { return; }
            request.BeginGetResponse(ar =>
            {
                try { request.EndGetResponse(ar).Close(); }
                catch (WebException) { }
            }, null);
        }

        private HttpWebRequest Send(string url, string message)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (x_glad_token != null)
                request.Headers["x-glad-token"] = x_glad_token;
            if (x_glad_sys_token != null)
                request.Headers["x-glad-sys-token"] = x_glad_sys_token;
            if (message != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(message);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            return request;
        }

        private static Object Read(HttpWebRequest request, Type type, string resultName)
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                string text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                if (response.StatusCode != HttpStatusCode.OK)
                    return text;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                XmlNode node = doc.GetElementsByTagName(resultName, Namespace)[0];
                if (node == null)
                    return text;

                return Serializer(type, resultName).Deserialize(new XmlNodeReader(node));
            }
        }

        /// <summary>
        /// XmlSerializer reads the configuration while it builds a serializer, which fails under
        /// Mono while a request context made by hand is current; it is built outside it.
        /// </summary>
        private static XmlSerializer Serializer(Type type, string resultName)
        {
            HttpContext context = HttpContext.Current;
            HttpContext.Current = null;
            try
            {
                return new XmlSerializer(type, new XmlRootAttribute(resultName) { Namespace = Namespace });
            }
            finally
            {
                HttpContext.Current = context;
            }
        }

        private static string Failure(Exception e)
        {
            WebException web = e as WebException;
            if (web != null && web.Response != null)
            {
                using (web.Response)
                    return new StreamReader(web.Response.GetResponseStream()).ReadToEnd();
            }
            return e.Message;
        }
    }
}
