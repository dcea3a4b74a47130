/*
 * Drives text-message pushes to the enterprise WeChat API for rows returned by a stored procedure.
 * The constructor first requests an access token, which Pull_Get_Token stores in
 * Cnn.PullInterfaceKey. The request methods put query values in a Hashtable and pass it, with an
 * HTTP method and an operation name, to EnterpriseWechatService_Pull.RequestInterface. They then
 * deserialize the returned JSON and check errcode. Pull_ShortMessage combines them: for each row
 * it maps the mobile number to a userid, sends the text, and records the outcome in
 * Tb_Hspr_WechatProcessPushLog by IID.
 */
using System.Data.SqlClient;

using System.Data;


using System;

namespace EnterpriseWechatService
{
    public class EnterpriseWechatService_Entrance
    {
        /// <summary>
        /// Each new instance makes one token request. Its result is discarded, so a failed request
        /// is not reported here and later calls run with whatever token Cnn holds.
        /// </summary>
        public EnterpriseWechatService_Entrance()
        {
            this.Pull_Get_Token();
        }

        /// <summary>
        /// Reads pending rows through the stored procedure and pushes each one. Returns the outcome
        /// of the last push attempted. A row with an empty mobile or content is skipped and left
        /// pending. If no row reaches the push step (no rows, failed lookups, empty userid), the
        /// default result, false with no message, is returned. Database and procedure errors are
        /// rethrown.
        /// </summary>
        public ExecResult Pull_ShortMessage(string BussID, string BusinessType, string BusinessDetailedType, string CommID, string mySQLContionString)
        {
            ExecResult execResult = new ExecResult();
            try
            {
                string strSql_Back = string.Empty;
                // Parameters are bound by name. Null arguments become empty strings so that each
                // one is sent as a value rather than treated as not supplied.
                string strSql = "Exec Proc_WeChatBatchInformationPush @BussID,@BusinessType,@BusinessDetailedType,@CommID;";
                // Only the first result set is used; if the procedure returns none, the exception
                // is rethrown by the catch below.
                DataTable dataInfoTable = new Cnn_Data(mySQLContionString).GetDataSet(strSql,
                    new SqlParameter("@BussID", BussID ?? ""),
                    new SqlParameter("@BusinessType", BusinessType ?? ""),
                    new SqlParameter("@BusinessDetailedType", BusinessDetailedType ?? ""),
                    new SqlParameter("@CommID", CommID ?? "")).Tables[0];
                // IsNullTable returns true when the table is non-null and has at least one row, so
                // the loop runs only when there is data.
                if (dataInfoTable.IsNullTable())
                {
                    string mobile = string.Empty;
                    string Content = string.Empty;
                    foreach (DataRow dr in dataInfoTable.Rows)
                    {
                        // Each row must have Mobile, Content and IID columns. A missing column
                        // throws and stops processing of every remaining row.
                        mobile = dr["Mobile"].ToString();
                        Content = dr["Content"].ToString();
                        if (!string.IsNullOrEmpty(mobile) && !string.IsNullOrEmpty(Content))
                        {
                            // Makes one lookup request per row with no caching, so a mobile number
                            // that appears in two rows is looked up twice.
                            ExecResult ER_Mobile = Pull_Get_userid(mobile);
                            if (ER_Mobile.result)
                            {
                                string userid = ER_Mobile.data.ToString();

                                // An empty userid skips both the push and the log update, leaving
                                // the row unchanged.
                                if (!string.IsNullOrEmpty(userid))
                                {
                                    ResponseLibrary.Push_Send push_Send = new ResponseLibrary.Push_Send();
                                    push_Send.touser = userid;
                                    push_Send.toparty = "";
                                    push_Send.totag = "";
                                    push_Send.msgtype = "text";
                                    // The message is plain text for the agent configured in Cnn;
                                    // toparty and totag are empty, so only touser addresses the
                                    // message.
                                    push_Send.agentid = Cnn.AgentId;
                                    push_Send.text = new ResponseLibrary.Push_SendText(Content);
                                    push_Send.safe = 0;
                                    push_Send.enable_id_trans = 0;
                                    push_Send.enable_duplicate_check = 0;
                                    push_Send.duplicate_check_interval = 1800;
                                    string pushTextJson = Newtonsoft.Json.JsonConvert.SerializeObject(push_Send);
                                    ExecResult ER_Push = Pull_Push_Send(pushTextJson);
                                    if (!ER_Push.result)
                                    {
                                        // A failed push still sets IsPush to '是' and stores the
                                        // error text. Request, Response and InterfaceUrl in both
                                        // branches come from the userid lookup, not from the push
                                        // call.
                                        strSql_Back = @" UPDATE Tb_Hspr_WechatProcessPushLog SET
                                                    IsPush = '是',
                                                    PushResult = @PushResult,
                                                    WechatUserid = @WechatUserid,
                                                    Request = @Request,
                                                    Response = @Response,
                                                    InterfaceUrl = @InterfaceUrl
                                                    WHERE IID = @IID ";
                                        new Cnn_Data(mySQLContionString).Execute(strSql_Back,
                                            new SqlParameter("@PushResult", string.Format("推送信息失败，根据手机号获取userid成功，手机号【{0}】userid【{1}】错误信息:{2}", dr["Mobile"], userid, ER_Push.msg)),
                                            new SqlParameter("@WechatUserid", userid),
                                            new SqlParameter("@Request", ER_Mobile.strRequest ?? ""),
                                            new SqlParameter("@Response", ER_Mobile.strResponse ?? ""),
                                            new SqlParameter("@InterfaceUrl", ER_Mobile.InterfaceUrl ?? ""),
                                            new SqlParameter("@IID", dr["IID"].ToString()));
                                    }
                                    else {
                                        strSql_Back = @" UPDATE Tb_Hspr_WechatProcessPushLog SET
                                                    IsPush = '是',
                                                    PushResult = '推送信息成功!',
                                                    WechatUserid = @WechatUserid,
                                                    Request = @Request,
                                                    Response = @Response,
                                                    InterfaceUrl = @InterfaceUrl
                                                    WHERE IID = @IID ";
                                        new Cnn_Data(mySQLContionString).Execute(strSql_Back,
                                            new SqlParameter("@WechatUserid", userid),
                                            new SqlParameter("@Request", ER_Mobile.strRequest ?? ""),
                                            new SqlParameter("@Response", ER_Mobile.strResponse ?? ""),
                                            new SqlParameter("@InterfaceUrl", ER_Mobile.InterfaceUrl ?? ""),
                                            new SqlParameter("@IID", dr["IID"].ToString()));
                                    }
                                    execResult = ER_Push;
                                }
                            }
                            else
                            {
                                // A failed lookup also sets IsPush to '是'. It stores the lookup
                                // error but no WechatUserid.
                                strSql_Back = @" UPDATE Tb_Hspr_WechatProcessPushLog SET
                                                    IsPush = '是',
                                                    PushResult = @PushResult,
                                                    Request = @Request,
                                                    Response = @Response,
                                                    InterfaceUrl = @InterfaceUrl
                                                    WHERE IID = @IID ";
                                new Cnn_Data(mySQLContionString).Execute(strSql_Back,
                                    new SqlParameter("@PushResult", string.Format("根据手机号获取userid失败，手机号【{0}】{1}", dr["Mobile"], ER_Mobile.msg)),
                                    new SqlParameter("@Request", ER_Mobile.strRequest ?? ""),
                                    new SqlParameter("@Response", ER_Mobile.strResponse ?? ""),
                                    new SqlParameter("@InterfaceUrl", ER_Mobile.InterfaceUrl ?? ""),
                                    new SqlParameter("@IID", dr["IID"].ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // These assignments change only the local value; throw then rethrows with the
                // original stack, and the caller never receives this object.
                execResult.result = false;
                execResult.msg = "程序异常!";
                execResult.data = ex.ToString();
                throw;
            }
            return execResult;
        }
        /// <summary>
        /// 企业微信推送
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="content"></param>
        private void Pull_Message(string mobile, string content)
        {
            try
            {
                ExecResult ER_userid = Pull_Get_userid(mobile);
                if (ER_userid.result)
                {
                    string userid = ER_userid.data.ToString();
                    ExecResult ER_dep = Pull_Get_Dep(userid);
                    if (ER_dep.result)
                    {
                        ResponseLibrary.Get_UserDep userDep = (ResponseLibrary.Get_UserDep)ER_dep.data;

                        ResponseLibrary.Push_Send push_Send = new ResponseLibrary.Push_Send();

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }

        #region 请求接口
        /// <summary>
        /// 获取userid
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        public ExecResult Pull_Get_userid(string mobile)
        {
            // Posts the mobile number as the only request value under the operation name
            // "获取userid".
            ExecResult execResult = new ExecResult();
            try
            {
                System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
                hashtable.Add("mobile", mobile);
                EnterpriseWechatService_Pull enterpriseWechatService_Pull = new EnterpriseWechatService_Pull();
                // On success, data holds the response body as text, which is deserialized next.
                execResult = enterpriseWechatService_Pull.RequestInterface(hashtable, "Post", "获取userid");
                if (execResult.result)
                {
                    System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // Raises JavaScriptSerializer's default maximum JSON length to int.MaxValue so
                    // large responses do not fail to deserialize.
                    javaScriptSerializer.MaxJsonLength = int.MaxValue;
                    ResponseLibrary.Get_UserID userID = javaScriptSerializer.Deserialize<ResponseLibrary.Get_UserID>(execResult.data.ToString());
                    // errcode 0 counts as success, and data is replaced with just the userid
                    // string. On a nonzero code, msg carries the code and errmsg, and data still
                    // holds the raw response text.
                    if (userID.errcode.Equals(0))
                    {
                        execResult.result = true;
                        execResult.data = userID.userid;
                    }
                    else
                    {
                        execResult.result = false;
                        execResult.msg = string.Format("接口调用失败,【返回码:{0},调用结果:{1}】", userID.errcode, userID.errmsg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including malformed JSON, is returned as a failed result with the
                // exception text in data rather than thrown.
                execResult.result = false;
                execResult.msg = "程序异常!";
                execResult.data = ex.ToString();
            }
            return execResult;
        }

        /// <summary>
        /// 获取部门成员
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public ExecResult Pull_Get_Dep(string userid)
        {
            // Same pattern as Pull_Get_userid, sent with GET. On success, data holds the whole
            // Get_UserDep object, so callers must cast it.
            ExecResult execResult = new ExecResult();
            try
            {
                System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
                hashtable.Add("userid", userid);
                EnterpriseWechatService_Pull enterpriseWechatService_Pull = new EnterpriseWechatService_Pull();
                execResult = enterpriseWechatService_Pull.RequestInterface(hashtable, "Get", "获取成员部门");
                if (execResult.result)
                {
                    System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    javaScriptSerializer.MaxJsonLength = int.MaxValue;
                    ResponseLibrary.Get_UserDep userDep = javaScriptSerializer.Deserialize<ResponseLibrary.Get_UserDep>(execResult.data.ToString());
                    if (userDep.errcode.Equals(0))
                    {
                        execResult.result = true;
                        execResult.data = userDep;
                    }
                    else
                    {
                        execResult.result = false;
                        execResult.msg = string.Format("接口调用失败,【返回码:{0},调用结果:{1}】", userDep.errcode, userDep.errmsg);
                    }
                }
            }
            catch (Exception ex)
            {
                execResult.result = false;
                execResult.msg = "程序异常!";
                execResult.data = ex.ToString();
            }
            return execResult;
        }


        /// <summary>
        /// 推送信息
        /// </summary>
        /// <param name="sendTextJson"></param>
        /// <returns></returns>
        public ExecResult Pull_Push_Send(string sendTextJson)
        {
            // Sends no query values; the prepared JSON body is passed as the fourth argument to
            // RequestInterface.
            ExecResult execResult = new ExecResult();
            try
            {
                System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
                EnterpriseWechatService_Pull enterpriseWechatService_Pull = new EnterpriseWechatService_Pull();
                execResult = enterpriseWechatService_Pull.RequestInterface(hashtable, "Post", "发送应用消息_文本", sendTextJson);
                if (execResult.result)
                {
                    System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    javaScriptSerializer.MaxJsonLength = int.MaxValue;
                    ResponseLibrary.Get_sendText source = javaScriptSerializer.Deserialize<ResponseLibrary.Get_sendText>(execResult.data.ToString());
                    if (source.errcode.Equals(0))
                    {
                        // On success, data becomes the deserialized Get_sendText object rather
                        // than the raw text.
                        execResult.result = true;
                        execResult.data = source;
                    }
                    else
                    {
                        execResult.result = false;
                        execResult.msg = string.Format("接口调用失败,【返回码:{0},调用结果:{1}】", source.errcode, source.errmsg);
                    }
                }
            }
            catch (Exception ex)
            {
                execResult.result = false;
                execResult.msg = "程序异常!";
                execResult.data = ex.ToString();
            }
            return execResult;
        }
        public ExecResult Pull_Get_Token()
        {
            ExecResult execResult = new ExecResult();
            try
            {
                System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
                EnterpriseWechatService_Pull enterpriseWechatService_Pull = new EnterpriseWechatService_Pull();
                execResult = enterpriseWechatService_Pull.RequestInterface(hashtable, "Get", "获取token");
                if (execResult.result)
                {
                    System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    javaScriptSerializer.MaxJsonLength = int.MaxValue;
                    ResponseLibrary.Get_Token getToken = javaScriptSerializer.Deserialize<ResponseLibrary.Get_Token>(execResult.data.ToString());
                    if (getToken.errcode.Equals(0))
                    {
                        execResult.result = true;
                        execResult.data = getToken.access_token;
                        // The shared token is written only here, on success; a failed refresh
                        // leaves the earlier token in place.
                        Cnn.PullInterfaceKey = getToken.access_token;
                    }
                    else
                    {
                        execResult.result = false;
                        execResult.msg = string.Format("接口调用失败,【返回码:{0},调用结果:{1}】", getToken.errcode, getToken.errmsg);
                    }
                }
            }
            catch (Exception ex)
            {
                execResult.result = false;
                execResult.msg = "程序异常!";
                execResult.data = ex.ToString();
            }
            return execResult;
        }
        #endregion

    }
}
