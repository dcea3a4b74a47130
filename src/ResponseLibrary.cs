/*
 * Holds classes shaped like the JSON the messaging API exchanges. There are four reply types, each
 * with errcode and errmsg plus the one field a caller reads from that reply, and the request body
 * for a text message, whose content sits in a nested Push_SendText. Member names are matched to
 * JSON field names by name, so renaming one breaks the mapping.
 */
using System.Collections.Generic;

namespace EnterpriseWechatService
{
    /// <summary>
    /// 企业微信接口的请求与返回实体，成员名即接口的JSON字段名
    /// </summary>
    public class ResponseLibrary
    {
        #region 返回实体
        /// <summary>
        /// 获取token的返回
        /// </summary>
        public class Get_Token
        {
            public int errcode { get; set; }
            public string errmsg { get; set; }
            public string access_token { get; set; }
        }

        /// <summary>
        /// 根据手机号获取userid的返回
        /// </summary>
        public class Get_UserID
        {
            public int errcode { get; set; }
            public string errmsg { get; set; }
            public string userid { get; set; }
        }

        /// <summary>
        /// 获取成员部门的返回
        /// </summary>
        public class Get_UserDep
        {
            public int errcode { get; set; }
            public string errmsg { get; set; }
            /// <summary>
            /// 成员所属部门id列表
            /// </summary>
            public List<int> department { get; set; }
        }

        /// <summary>
        /// 发送应用消息的返回
        /// </summary>
        public class Get_sendText
        {
            public int errcode { get; set; }
            public string errmsg { get; set; }
            /// <summary>
            /// 消息id
            /// </summary>
            public string msgid { get; set; }
        }
        #endregion

        #region 请求实体
        /// <summary>
        /// 发送应用消息_文本的请求
        /// </summary>
        public class Push_Send
        {
            public string touser { get; set; }
            public string toparty { get; set; }
            public string totag { get; set; }
            public string msgtype { get; set; }
            public int agentid { get; set; }
            /// <summary>
            /// Serialized as a nested object, giving "text":{"content":...}.
            /// </summary>
            public Push_SendText text { get; set; }
            public int safe { get; set; }
            public int enable_id_trans { get; set; }
            public int enable_duplicate_check { get; set; }
            public int duplicate_check_interval { get; set; }
        }

        /// <summary>
        /// 文本消息内容
        /// </summary>
        public class Push_SendText
        {
            public Push_SendText(string content)
            {
                this.content = content;
            }

            public string content { get; set; }
        }
        #endregion
    }
}
