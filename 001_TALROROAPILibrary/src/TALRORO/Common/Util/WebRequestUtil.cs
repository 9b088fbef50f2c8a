using System.Net;

namespace TALRORO.Common.Util
{
    public class WebRequestUtil
    {
        public static HttpWebRequest CreateHttpWebRequest(string url, int timeout, bool keepAlive, bool noCache)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Timeout covers getting the response or request stream, and ReadWriteTimeout covers
            // each later read or write. Both are in milliseconds and set to the same value.
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.KeepAlive = keepAlive;
            if (noCache)
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return request;
        }
    }
}
