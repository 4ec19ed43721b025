/*
 * Sends one synchronous HTTP request and returns the response body, decoded as UTF-8 text.
 */
using System.IO;
using System.Net;
using System.Text;

namespace LanriZo.Play.Win
{
    public static class RequestHelper
    {
        public static string HttpRequest(string url, string data, string method, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // If no content type is given, the request's content type is left unset.
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }
            // A request body is written only for non-empty data, so a null or empty string sends
            // no request stream.
            if (!string.IsNullOrEmpty(data))
            {
                byte[] body = Encoding.UTF8.GetBytes(data);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            // GetResponse throws a WebException on error status codes, so failures reach the
            // caller instead of a returned body.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
