using System;
using System.IO;
using System.Net;
using System.Text;

namespace camera.utils
{
    class HttpHelp
    {
        /// <summary>
        /// GET请求，返回响应内容，出错时返回空串
        /// </summary>
        public static String HttpGet2(String url) {

            // Any failure gives an empty string, including an HTTP error status, because
            // GetResponse throws for those, so callers cannot tell an error from an empty body.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";

                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "";
            }
        }
    }
}
