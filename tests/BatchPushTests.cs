using System.Data;
using System.Data.SqlClient;
using System.Linq;
using EnterpriseWechatService;
using Xunit;

namespace EnterpriseWechatService.Tests
{
    /// <summary>
    /// The batch push through both stand-ins, and reading a setting.
    /// </summary>
    [Collection("stubs")]
    public class BatchPushTests
    {
        readonly StubHosts stubs;

        public BatchPushTests(StubHosts stubs)
        {
            this.stubs = stubs;
            // Cnn is static and shared, so logging is turned off here for every test that builds
            // this class.
            Cnn.IsLog = 0;
        }

        DataTable Query(string sql)
        {
            // Also used for INSERT and DROP, which leave the filled table without columns.
            using (var connection = new SqlConnection(stubs.ConnectionString))
            using (var adapter = new SqlDataAdapter(sql, connection))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        [Fact]
        public void Pending_rows_are_pushed_and_their_outcomes_written_back()
        {
            // Only the first three rows match the pushed keys and have both mobile and content:
            // two mobiles belong to known members and one does not. The fourth row has another
            // BussID, the fifth an empty mobile and the sixth empty content, and all three must
            // stay untouched.
            Query(@"INSERT INTO Tb_Hspr_WechatProcessPushLog (BussID, BusinessType, BusinessDetailedType, CommID, Mobile, Content) VALUES
                    (N'B1', N'请假', N'年假', N'C1', N'13800000001', N'年假待审批'),
                    (N'B1', N'请假', N'年假', N'C1', N'13800000002', N'年假已通过'),
                    (N'B1', N'请假', N'年假', N'C1', N'13900000000', N'无此手机号'),
                    (N'B2', N'请假', N'年假', N'C1', N'13800000001', N'另一单据'),
                    (N'B1', N'请假', N'年假', N'C1', N'', N'无手机号'),
                    (N'B1', N'请假', N'年假', N'C1', N'13800000002', N'')");

            ExecResult result = new EnterpriseWechatService_Entrance().Pull_ShortMessage("B1", "请假", "年假", "C1", stubs.ConnectionString);

            Assert.True(result.result, result.msg);
            // Single means exactly one delivery line, so no message was sent twice.
            Assert.Single(stubs.Lines("to ZhangSan: 年假待审批"));
            Assert.Single(stubs.Lines("to LiSi: 年假已通过"));
            DataRow[] rows = Query("SELECT Mobile, IsPush, PushResult, WechatUserid FROM Tb_Hspr_WechatProcessPushLog ORDER BY IID").Rows.Cast<DataRow>().ToArray();
            Assert.Equal(new object[] { "13800000001", "是", "推送信息成功!", "ZhangSan" }, rows[0].ItemArray);
            Assert.Equal(new object[] { "13800000002", "是", "推送信息成功!", "LiSi" }, rows[1].ItemArray);
            Assert.Equal("是", rows[2]["IsPush"]);
            // A failed user lookup still marks the row as pushed and keeps the API's error code in
            // the result text.
            Assert.StartsWith("根据手机号获取userid失败，手机号【13900000000】接口调用失败,【返回码:46004", (string)rows[2]["PushResult"]);
            Assert.Equal(System.DBNull.Value, rows[3]["IsPush"]);
            Assert.Equal(System.DBNull.Value, rows[4]["IsPush"]);
            Assert.Equal(System.DBNull.Value, rows[5]["IsPush"]);

            Query("DROP TABLE Tb_Hspr_WechatProcessPushLog");
            // With the table gone, the database error must escape Pull_ShortMessage as a
            // SqlException rather than come back as a failed ExecResult.
            Assert.Throws<SqlException>(() => new EnterpriseWechatService_Entrance().Pull_ShortMessage("B1", "请假", "年假", "C1", stubs.ConnectionString));
        }

        [Fact]
        public void GetWebSettings_reads_appSettings()
        {
            Assert.Equal("ww-stub-corp", Cnn.GetWebSettings("corpid"));
            // A missing key yields an empty string, not null.
            Assert.Equal("", Cnn.GetWebSettings("NoSuchKey"));
        }
    }
}
