/*
 * Sends one call to the enterprise messaging API and returns its raw outcome. RequestInterface
 * joins Cnn.InterfaceUrl with the path for the named call. It adds either the corp credentials or
 * the current access token to the query string, then sends a GET that carries the hashtable in the
 * query or a POST that carries a JSON body. The URL, request body and response text go into an
 * ExecResult, and any exception becomes a failed result instead of escaping. When Cnn.IsLog is 1,
 * each call is logged, with message sends going to their own log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace EnterpriseWechatService
{
    /// <summary>
    /// 调用企业微信接口。接口地址由Cnn.InterfaceUrl加上各接口的路径组成。
    /// </summary>
    public class EnterpriseWechatService_Pull
    {
        /// <summary>
        /// 接口名称与路径
        /// </summary>
        private static readonly Dictionary<string, string> InterfacePath = new Dictionary<string, string>
        {
            { "获取token", "/gettoken" },
            { "获取userid", "/user/getuserid" },
            { "获取成员部门", "/user/get" },
            { "发送应用消息_文本", "/message/send" }
        };

        #region 请求接口
        /// <summary>
        /// 请求接口。Get把hashtable放入查询串，Post发送strBody，为空时发送hashtable的JSON。
        /// 除获取token外都带上access_token=Cnn.PullInterfaceKey。接口有应答时result为true，data为应答文本。
        /// </summary>
        /// <param name="hashtable">参数</param>
        /// <param name="method">Get或Post</param>
        /// <param name="interfaceName">接口名称</param>
        /// <param name="strBody">Post的请求体</param>
        /// <returns></returns>
        public ExecResult RequestInterface(Hashtable hashtable, string method, string interfaceName, string strBody = "")
        {
            ExecResult execResult = new ExecResult();
            try
            {
                // An unknown interface name throws KeyNotFoundException here; the catch turns it
                // into a failed result, and InterfaceUrl is left unset.
                StringBuilder url = new StringBuilder(Cnn.InterfaceUrl + InterfacePath[interfaceName]);
                // Only the token call goes out without a token, so Cnn.PullInterfaceKey must be
                // filled before any other call; a null key makes EscapeDataString throw, and the
                // call fails.
                if (interfaceName == "获取token")
                    url.AppendFormat("?corpid={0}&corpsecret={1}", Uri.EscapeDataString(Cnn.corpid), Uri.EscapeDataString(Cnn.corpsecret));
                else
                    url.AppendFormat("?access_token={0}", Uri.EscapeDataString(Cnn.PullInterfaceKey));
                // Any method other than Post, in any letter case, is sent as GET.
                bool isPost = method.Equals("Post", StringComparison.OrdinalIgnoreCase);
                string strRequest = string.Empty;
                // The query already has its '?', so GET parameters are joined with '&'; values are
                // escaped but keys are not, e.g. {userid: ZhangSan} gives
                // .../user/get?access_token=T&userid=ZhangSan.
                if (isPost)
                    strRequest = string.IsNullOrEmpty(strBody) ? new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(hashtable) : strBody;
                else
                    foreach (DictionaryEntry entry in hashtable)
                        url.AppendFormat("&{0}={1}", entry.Key, Uri.EscapeDataString(Convert.ToString(entry.Value)));
                // These are recorded before sending, so the log still shows the URL and body when
                // the send fails.
                execResult.InterfaceUrl = url.ToString();
                execResult.strRequest = strRequest;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(execResult.InterfaceUrl);
                request.Method = isPost ? "POST" : "GET";
                if (isPost)
                {
                    // ContentLength must count UTF-8 bytes, not characters: the body 年假 is 2
                    // characters but 6 bytes.
                    byte[] data = Encoding.UTF8.GetBytes(strRequest);
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }
                // GetResponse throws on an error HTTP status, so result is true only for a success
                // status; an errcode inside the JSON is not checked here and is left to the
                // caller.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    execResult.strResponse = reader.ReadToEnd();
                execResult.result = true;
                execResult.data = execResult.strResponse;
            }
            catch (Exception ex)
            {
                execResult.result = false;
                execResult.msg = "程序异常!";
                execResult.data = ex.ToString();
            }
            // Logging runs after both branches; on failure the exception text stands in for the
            // response.
            if (Cnn.IsLog == 1)
            {
                string strResponse = execResult.result ? execResult.strResponse : Convert.ToString(execResult.data);
                if (interfaceName == "发送应用消息_文本")
                    Cnn.SaveLogPush(execResult.strRequest, strResponse, interfaceName, execResult.InterfaceUrl);
                else
                    Cnn.SaveLog(execResult.strRequest, strResponse, interfaceName, execResult.InterfaceUrl);
            }
            return execResult;
        }
        #endregion
    }
}
