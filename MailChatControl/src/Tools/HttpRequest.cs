/*
 * Blocking HTTP POST helpers over one shared HttpClient. Form fields go out URL-encoded or as
 * multipart with an optional file, or a reply body is saved to disk. Every request runs through
 * Post, which fills the optional HttpRequestOut with the status and body length and yields the
 * body only for 2xx replies. The public methods log any exception and return null or false
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Tools
{
    // 一次传输的回报
    public class HttpRequestOut
    {
        public int inStatusCode;
        public long lonLength;
    }

    public class HttpRequest
    {
        private static HttpRequest mInstance;
        private static object mInstanceLockObject = new object();
        public static HttpRequest Instance
        {
            get
            {
                lock (mInstanceLockObject)
                {
                    if (mInstance == null)
                        mInstance = new HttpRequest();
                    return mInstance;
                }
            }
        }

        // HttpClient 使用 http_proxy 设置
        private HttpClient hcClient = new HttpClient();

        public JObject PostJson(string strUrl, Dictionary<string, string> dicParameter)
        {
            // The content delegate runs inside the shared PostJson's try block, so errors while
            // building the content are logged too.
            return PostJson(strUrl, () => new FormUrlEncodedContent(dicParameter), null);
        }

        // upload 参数为本地文件路径, 作为文件上传
        public JObject PostJson(string strUrl, Dictionary<string, string> dicParameter, HttpRequestOut hroOut)
        {
            return PostJson(strUrl, delegate ()
            {
                // The upload file is read whole into memory and sent under its own file name; any
                // other null value goes as an empty text part.
                MultipartFormDataContent mfdcContent = new MultipartFormDataContent();
                foreach (KeyValuePair<string, string> kvpItem in dicParameter)
                {
                    if (kvpItem.Key == "upload")
                        mfdcContent.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(kvpItem.Value)), "upload", Path.GetFileName(kvpItem.Value));
                    else
                        mfdcContent.Add(new StringContent(kvpItem.Value ?? ""), kvpItem.Key);
                }
                return mfdcContent;
            }, hroOut);
        }

        /// <summary>
        /// The file is written only after a 2xx body is fully in memory, so a failed request leaves
        /// any file at strSavePath as it was.
        /// </summary>
        public bool Download(string strUrl, Dictionary<string, string> dicParameter, string strSavePath, HttpRequestOut hroOut)
        {
            try
            {
                byte[] bytBody = Post(strUrl, new FormUrlEncodedContent(dicParameter), hroOut);
                if (bytBody == null)
                    return false;
                System.IO.File.WriteAllBytes(strSavePath, bytBody);
                return true;
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex);
                return false;
            }
        }

        /// <summary>
        /// A non-2xx reply and a thrown error both give null, and so does a body that is not a JSON
        /// object. Only hroOut's status code, which is set whenever a response arrives, tells these
        /// cases apart.
        /// </summary>
        private JObject PostJson(string strUrl, FuncDelegate<HttpContent> funContent, HttpRequestOut hroOut)
        {
            try
            {
                byte[] bytBody = Post(strUrl, funContent(), hroOut);
                if (bytBody == null)
                    return null;
                return JObject.Parse(System.Text.Encoding.UTF8.GetString(bytBody));
            }
            catch (Exception ex)
            {
                LogFactory.WriteError(ex);
                return null;
            }
        }

        // 非2xx返回 null
        private byte[] Post(string strUrl, HttpContent hcContent, HttpRequestOut hroOut)
        {
            using (HttpResponseMessage hrmResponse = hcClient.PostAsync(strUrl, hcContent).Result)
            {
                // The body is read for every status so that hroOut gets its length. For example, a
                // 404 with a 30-byte error body sets 404 and 30 while the method returns null.
                byte[] bytBody = hrmResponse.Content.ReadAsByteArrayAsync().Result;
                if (hroOut != null)
                {
                    hroOut.inStatusCode = (int)hrmResponse.StatusCode;
                    hroOut.lonLength = bytBody.Length;
                }
                return hrmResponse.IsSuccessStatusCode ? bytBody : null;
            }
        }
    }
}
