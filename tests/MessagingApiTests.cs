/*
 * Runs EnterpriseWechatService_Entrance against the stub messaging API started by the shared
 * StubHosts fixture, checking token fetching, userid and department lookups, message sending,
 * error results and the daily log file. The exact API error codes asserted come from the replies
 * of that stub process. Each MessagingApiTests test gets a new instance whose constructor resets
 * parts of the static Cnn settings and builds a new entrance, so a test that changes other Cnn
 * values restores them in a finally block. ReplyHelperTests needs no fixture and checks
 * ExecResult.ToJson and the UtilsExtension table helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using EnterpriseWechatService;
using Xunit;

namespace EnterpriseWechatService.Tests
{
    /// <summary>
    /// Token, userid, department, message and log calls against the messaging API stand-in, with the
    /// members of stubs/wechat-data.json.
    /// </summary>
    [Collection("stubs")]
    public class MessagingApiTests
    {
        /// <summary>
        /// Fixture shared by the whole "stubs" collection, used here to read what the stub process
        /// printed and where the log folder is.
        /// </summary>
        readonly StubHosts stubs;
        readonly EnterpriseWechatService_Entrance entrance;

        public MessagingApiTests(StubHosts stubs)
        {
            this.stubs = stubs;
            // Logging starts off so only the logging test writes the day's log file.
            Cnn.IsLog = 0;
            // Emptying the key lets the first test tell whether building the entrance stored a
            // token.
            Cnn.PullInterfaceKey = "";
            entrance = new EnterpriseWechatService_Entrance();
        }

        [Fact]
        public void Construction_fetches_and_stores_the_token()
        {
            // The constructor cleared the key just before creating the entrance, so a non-empty
            // value here can only come from that construction.
            Assert.NotEqual("", Cnn.PullInterfaceKey);
            ExecResult token = entrance.Pull_Get_Token();
            Assert.True(token.result, token.msg);
            Assert.Equal(Cnn.PullInterfaceKey, token.data);
        }

        [Fact]
        public void A_wrong_secret_fails_with_the_api_code_and_keeps_the_stored_token()
        {
            string stored = Cnn.PullInterfaceKey;
            // The stub rejects this secret with code 40001; the finally block restores the value
            // StubHosts set, since Cnn is static and later tests must still authenticate.
            Cnn.corpsecret = "wrong";
            try
            {
                ExecResult token = entrance.Pull_Get_Token();
                Assert.False(token.result);
                Assert.Equal("接口调用失败,【返回码:40001,调用结果:invalid credential】", token.msg);
                // A failed fetch must leave the previously stored token in place.
                Assert.Equal(stored, Cnn.PullInterfaceKey);
            }
            finally
            {
                Cnn.corpsecret = "stub-secret";
            }
        }

        [Fact]
        public void Userid_by_mobile_and_its_failures()
        {
            ExecResult known = entrance.Pull_Get_userid("13800000002");
            Assert.True(known.result, known.msg);
            Assert.Equal("LiSi", known.data);
            Assert.Contains("/cgi-bin/user/getuserid?access_token=" + Cnn.PullInterfaceKey, known.InterfaceUrl);
            // The request body sent to the API carries only the mobile number.
            Assert.Equal("{\"mobile\":\"13800000002\"}", known.strRequest);

            ExecResult unknown = entrance.Pull_Get_userid("13900000000");
            Assert.False(unknown.result);
            Assert.Contains("返回码:46004", unknown.msg);

            // Replacing the key makes the API answer 40014; no restore is needed because the next
            // test's constructor clears the key and builds a new entrance.
            Cnn.PullInterfaceKey = "expired";
            Assert.Contains("返回码:40014", entrance.Pull_Get_userid("13800000002").msg);
        }

        [Fact]
        public void Departments_of_a_member()
        {
            ExecResult dep = entrance.Pull_Get_Dep("ZhangSan");
            Assert.True(dep.result, dep.msg);
            // For this call, data holds the parsed Get_UserDep reply rather than a string.
            Assert.Equal(new List<int> { 1, 2 }, ((ResponseLibrary.Get_UserDep)dep.data).department);
            Assert.Contains("返回码:60111", entrance.Pull_Get_Dep("Nobody").msg);
        }

        [Fact]
        public void A_text_message_is_delivered()
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new ResponseLibrary.Push_Send
            {
                touser = "ZhangSan",
                msgtype = "text",
                agentid = Cnn.AgentId,
                text = new ResponseLibrary.Push_SendText("审批单待处理"),
            });
            ExecResult sent = entrance.Pull_Push_Send(json);
            Assert.True(sent.result, sent.msg);
            string msgid = ((ResponseLibrary.Get_sendText)sent.data).msgid;
            // Lines polls the captured output for about two seconds; Assert.Single requires
            // exactly one delivery line for this msgid.
            Assert.Single(stubs.Lines(string.Format("delivered {0} to ZhangSan: 审批单待处理", msgid)));

            // Swapping the recipient for an unknown user makes the same body fail with 81013.
            Assert.Contains("返回码:81013", entrance.Pull_Push_Send(json.Replace("ZhangSan", "Nobody")).msg);
        }

        [Fact]
        public void An_unreachable_api_gives_the_exception_result()
        {
            string url = Cnn.InterfaceUrl;
            // Loopback port 1 is used so the connection fails; the entrance is expected to turn
            // the exception into a result instead of throwing.
            Cnn.InterfaceUrl = "http://127.0.0.1:1/cgi-bin";
            try
            {
                ExecResult result = entrance.Pull_Get_userid("13800000001");
                Assert.False(result.result);
                Assert.Equal("程序异常!", result.msg);
                Assert.Contains("WebException", result.data.ToString());
            }
            finally
            {
                Cnn.InterfaceUrl = url;
            }
        }

        [Fact]
        public void Each_exchange_is_logged_in_the_days_file()
        {
            // Log entries go under Cnn.logStr, which StubHosts set to its temporary LogFolder.
            Cnn.IsLog = 1;
            entrance.Pull_Get_userid("13800000001");
            entrance.Pull_Push_Send("{\"touser\":\"ZhangSan\",\"agentid\":1000003,\"text\":{\"content\":\"日志\"}}");
            // The file name is the current date, yyyy-MM-dd, inside the EnterpriseWechatLog
            // subfolder.
            string log = File.ReadAllText(Path.Combine(stubs.LogFolder, "EnterpriseWechatLog", DateTime.Now.ToString("yyyy-MM-dd") + ".log"), System.Text.Encoding.Default);
            Assert.Contains("\"userid\":\"ZhangSan\"", log);
            Assert.Contains("Message:获取userid", log);
            Assert.Contains("Message:发送应用消息_文本", log);
        }
    }

    /// <summary>
    /// The reply helpers as a caller uses them.
    /// </summary>
    public class ReplyHelperTests
    {
        /// <summary>
        /// Plain class whose two string properties become the table columns in FillDataTable.
        /// </summary>
        class Row
        {
            public string Mobile { get; set; }
            public string Content { get; set; }
        }

        [Fact]
        public void ToJson_fills_a_missing_message()
        {
            Assert.Contains("\"msg\":\"失败!\"", new ExecResult().ToJson());
            Assert.Contains("\"msg\":\"成功!\"", new ExecResult { result = true }.ToJson());
        }

        [Fact]
        public void FillDataTable_and_IsNullTable()
        {
            DataTable table = UtilsExtension.FillDataTable(new List<Row> { new Row { Mobile = "13800000001", Content = "a" } });
            // As asserted, IsNullTable is true for this one-row table and false for the CreateData
            // result below.
            Assert.True(table.IsNullTable());
            Assert.Equal("13800000001", table.Rows[0]["Mobile"]);
            Assert.False(UtilsExtension.CreateData(new Row()).IsNullTable());
            // An empty list yields null, not an empty table.
            Assert.Null(UtilsExtension.FillDataTable(new List<Row>()));
        }
    }
}
