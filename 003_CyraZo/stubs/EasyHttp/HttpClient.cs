// Stand-in for EasyHttp (not served by the registry): only the members CyraZo's
// AuthorizationHandler calls, doing real HTTP through HttpWebRequest.
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace EasyHttp.Http
{
    public class HttpClient
    {
        public HttpResponse Get(string url)
        {
            return Send(Create(url, "GET"));
        }

        public HttpResponse Post(string url, string data, string contentType)
        {
            var request = Create(url, "POST");
            request.ContentType = contentType;
            var body = Encoding.UTF8.GetBytes(data ?? string.Empty);
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return Send(request);
        }

        private static HttpWebRequest Create(string url, string method)
        {
            var request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = method;
            return request;
        }

        /// <summary>
        /// An error status comes back as a response with its body; only a failed connection throws.
        /// </summary>
        private static HttpResponse Send(HttpWebRequest request)
        {
            try
            {
                using (var response = (HttpWebResponse) request.GetResponse())
                    return Read(response);
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                using (response)
                    return Read(response);
            }
        }

        private static HttpResponse Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new HttpResponse(response.StatusCode, reader.ReadToEnd());
        }
    }

    public class HttpResponse
    {
        public HttpResponse(HttpStatusCode statusCode, string rawText)
        {
            StatusCode = statusCode;
            RawText = rawText;
        }

        public HttpStatusCode StatusCode { get; }

        public string RawText { get; }

        /// <summary>
        /// The body read as JSON into T.
        /// </summary>
        public T StaticBody<T>()
        {
            return JsonConvert.DeserializeObject<T>(RawText);
        }
    }
}
