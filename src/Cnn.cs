/*
 * Holds static settings for the enterprise WeChat API client and appends plain-text entries to
 * daily log files. The access token field starts empty and is filled by Pull_Get_Token.
 * GetWebSettings reads one appSettings key and returns an empty string instead of throwing.
 * SaveLog, SaveLogPush and LogInfo each build a path from logStr, a folder name and today's date,
 * create the folder when needed and append one formatted block. Any exception raised while logging
 * is caught and dropped, so a logging failure does not reach the caller.
 */
using System;

using System.Configuration;


using System.IO;

using System.Text;
namespace EnterpriseWechatService
{
    public class Cnn
    {
        /// <summary>
        /// Base address for API requests, stored without a trailing slash.
        /// </summary>
        public static string InterfaceUrl = "https://qyapi.weixin.qq.com/cgi-bin";
        /// <summary>
        /// Starts empty and is overwritten by Pull_Get_Token on each successful token request. That
        /// request runs in the EnterpriseWechatService_Entrance constructor.
        /// </summary>
        public static string PullInterfaceKey = "";

        /// <summary>
        /// Static connection string that starts empty; Cnn_Data does not read it and takes its own
        /// string through its constructor.
        /// </summary>
        public static string MySQLContionString = "";

        //1:写日志 0:不写日志
        public static int IsLog = 1;

       /// <summary>
       /// Root folder for every log method. Because it is a public static field, changing it
       /// redirects all later log writes in the process.
       /// </summary>
       public static string logStr = @"D:\ERP_logFils";

        /// <summary>
        /// Corp identifier paired with corpsecret below; both are public static fields, so any code
        /// in the process can read or replace them.
        /// </summary>
        public static string corpid = "YOUR_CORP_ID";
        /// <summary>
        /// Copied into the agentid of every text message that Pull_ShortMessage builds.
        /// </summary>
        public static int AgentId = 1000003;
        public static string corpsecret = "YOUR_CORP_SECRET";

        #region 获取配置文件节点
        /// <summary>
        /// Asks AppSettingsReader for Key as a string. A missing key or any read error gives an
        /// empty string, so callers cannot tell a missing key from an empty value.
        /// </summary>
        public static string GetWebSettings(string Key)
        {
            String strRet = "";

            try
            {
                AppSettingsReader reader = new AppSettingsReader();
                // strRet.GetType() is typeof(string) here because strRet was just set to an empty
                // string.
                strRet = Convert.ToString(reader.GetValue(Key, strRet.GetType()));
            }
            catch
            {
                strRet = "";
            }

            return strRet;
        }
        #endregion

        #region 记录日志
        /// <summary>
        /// 记录日志
        /// </summary>
        public static void SaveLog(string request, string response, string url)
        {

            // The file holds one entry per call, and every call on the same day appends to the
            // same file.
            try
            {
                // The date has no time part, so a new file starts with each local calendar day.
                string date = DateTime.Now.ToString("yyyy-MM-dd");

                // This local variable named Path hides System.IO.Path, which is why the next line
                // spells out the full type name.
                string Path = string.Format("{0}\\{1}\\{2}.log",
                    logStr,
                    "EnterpriseWechatLog",
                    string.Format("{0}", date));
                // Strips the file name to get the folder that has to exist before the file can be
                // opened.
                string str_path = System.IO.Path.GetDirectoryName(Path);


                #region 判断文件是否存在，如不存在则创动
                // CreateDirectory also creates any missing parent folders, so logStr need not
                // exist beforehand.
                if (!Directory.Exists(str_path))
                    Directory.CreateDirectory(str_path);
                #endregion
                #region 判断文件是否存在，如不存在则创动

                // Append creates the file when it is absent and writes at its end.
                // FileShare.ReadWrite lets other readers and writers keep the same daily file open
                // at the same time.
                using (FileStream stream = new FileStream(Path,
                                                           FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder sb = new StringBuilder();
                    // The URL section is always written, even when url is empty; the request and
                    // response sections are written only when they have text.
                    sb.AppendFormat("{0}:\n{1}\n\r\n", "URL", url);
                    if (!string.IsNullOrEmpty(request))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string str = sb.ToString();

                    // {1} is the local time to the second and {0} is the body, so each entry opens
                    // with a timestamped separator line.
                    string Message = string.Format("\r\n" +
                                             "---------------------CS时间:{1}-------------------------\r\n" + "{0}" + "\r\n"
                        , str, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    //开始写入
                    byte[] data = Encoding.Default.GetBytes(Message);
                    // Bytes come from Encoding.Default, which on .NET Framework is the machine's
                    // ANSI code page, so the file's encoding depends on the host's settings.
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                #endregion

            }
            catch (Exception)
            {
                //出异常了，也不想让写日志的影响整个流程了，所以在这里什么也不用做
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        public static void SaveLog(string request, string response, string Message, string url)
        {

            // Uses the same path, folder and sharing rules as the three-argument overload, and
            // adds a Message line after the body.
            try
            {
                string date = DateTime.Now.ToString("yyyy-MM-dd");

                string Path = string.Format("{0}\\{1}\\{2}.log",
                    logStr,
                    "EnterpriseWechatLog",
                    string.Format("{0}", date));
                string str_path = System.IO.Path.GetDirectoryName(Path);


                #region 判断文件是否存在，如不存在则创动
                if (!Directory.Exists(str_path))
                    Directory.CreateDirectory(str_path);
                #endregion
                #region 判断文件是否存在，如不存在则创动

                using (FileStream stream = new FileStream(Path,
                                                           FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("{0}:\n{1}\n\r\n", "URL", url);
                    if (!string.IsNullOrEmpty(request))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string str = sb.ToString();

                    // Here {0} is Message, {1} the body and {2} the time. A null or empty Message
                    // still writes the label "Message:" with nothing after it.
                    string str2 = string.Format("\r\n" + "-----------------------CS时间:{2}-----------------------\n\r\n" + "{1}" + "\r\nMessage:{0}\r\n", Message, str, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    //开始写入
                    byte[] data = Encoding.Default.GetBytes(str2);
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                #endregion

            }
            catch (Exception)
            {
                //出异常了，也不想让写日志的影响整个流程了，所以在这里什么也不用做
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        public static void SaveLogPush(string request, string response, string Message, string url)
        {

            // Builds exactly the same entry as the four-argument SaveLog and writes it to the same
            // EnterpriseWechatLog daily file.
            try
            {
                string date = DateTime.Now.ToString("yyyy-MM-dd");

                string Path = string.Format("{0}\\{1}\\{2}.log",
                    logStr,
                    "EnterpriseWechatLog",
                    string.Format("{0}", date));
                string str_path = System.IO.Path.GetDirectoryName(Path);


                #region 判断文件是否存在，如不存在则创动
                if (!Directory.Exists(str_path))
                    Directory.CreateDirectory(str_path);
                #endregion
                #region 判断文件是否存在，如不存在则创动

                using (FileStream stream = new FileStream(Path,
                                                           FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("{0}:\n{1}\n\r\n", "URL", url);
                    if (!string.IsNullOrEmpty(request))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string str = sb.ToString();

                    string str2 = string.Format("\r\n" + "-----------------------CS时间:{2}-----------------------\n\r\n" + "{1}" + "\r\nMessage:{0}\r\n", Message, str, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    //开始写入
                    byte[] data = Encoding.Default.GetBytes(str2);
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                #endregion

            }
            catch (Exception)
            {
                //出异常了，也不想让写日志的影响整个流程了，所以在这里什么也不用做
            }
        }
        /// <summary>
        /// 记录日志
        /// </summary>
        public static void LogInfo(string msg, string request = "", string response = "", string fileName = "", string url = "")
        {

            try
            {
                string date = DateTime.Now.ToString("yyyy-MM-dd");

                // The subfolder comes from fileName, so callers passing the same fileName share
                // one daily file. With the default empty fileName the path has an empty folder
                // segment, and Windows places the file directly under logStr.
                string Path = string.Format("{0}\\{1}\\{2}.log",
                    logStr,
                    fileName,
                    string.Format("{0}", date));
                string str_path = System.IO.Path.GetDirectoryName(Path);


                #region 判断文件是否存在，如不存在则创动
                if (!Directory.Exists(str_path))
                    Directory.CreateDirectory(str_path);
                #endregion
                #region 判断文件是否存在，如不存在则创动

                using (FileStream stream = new FileStream(Path,
                                                           FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder sb = new StringBuilder();
                    // The label is lower-case "url" here, while the other log methods write "URL".
                    sb.AppendFormat("{0}:\n{1}\n\r\n", "url", url);
                    if (!string.IsNullOrEmpty(request))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        sb.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string str = sb.ToString();

                    // msg takes the place that Message has in the other overloads.
                    string Message = string.Format("\r\n" + "-----------------------CS时间:{2}-----------------------\n\r\n" + "{1}" + "\r\nMessage:{0}\r\n", msg, str, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    //开始写入
                    byte[] data = Encoding.Default.GetBytes(Message);
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                #endregion

            }
            catch (Exception)
            {
                //出异常了，也不想让写日志的影响整个流程了，所以在这里什么也不用做
            }
        }
        #endregion

    }
}
