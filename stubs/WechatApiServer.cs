// Stand-in for the enterprise messaging API (".../cgi-bin"), a server on the internet that
// can't be had here. It serves the four calls that EnterpriseWechatService makes, from the
// corp, secret, agent and members of a small JSON data file, and writes one "delivered" line to
// its output for every message it accepts.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

sealed class WechatApiServer
{
    readonly HttpListener listener = new HttpListener();
    readonly JsonNode data;
    readonly HashSet<string> tokens = new HashSet<string>();
    int lastMsgId;

    public string BaseAddress { get; }

    public WechatApiServer(int port, string dataFile)
    {
        data = JsonNode.Parse(File.ReadAllText(dataFile));
        BaseAddress = string.Format("http://127.0.0.1:{0}/cgi-bin", port);
        listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        listener.Start();
    }

    public void Run()
    {
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            JsonObject answer;
            try
            {
                answer = Answer(context.Request.Url.AbsolutePath, context.Request.QueryString, body);
            }
            catch (Exception)
            {
                // Any failure while answering, such as a body that is not JSON or a missing field,
                // gets this one code.
                answer = Reply(47001, "data format error");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    JsonObject Answer(string path, System.Collections.Specialized.NameValueCollection query, string body)
    {
        if (path == "/cgi-bin/gettoken")
        {
            if (query["corpid"] != (string)data["corpid"]) return Reply(40013, "invalid corpid");
            if (query["corpsecret"] != (string)data["corpsecret"]) return Reply(40001, "invalid credential");
            string token = Guid.NewGuid().ToString("N");
            // Tokens are kept forever, though expires_in says 7200; tokens from the real API lapse
            // after that many seconds.
            tokens.Add(token);
            JsonObject ok = Reply(0, "ok");
            ok["access_token"] = token;
            ok["expires_in"] = 7200;
            return ok;
        }
        if (!tokens.Contains(query["access_token"] ?? "")) return Reply(40014, "invalid access_token");
        JsonArray members = data["members"].AsArray();
        switch (path)
        {
            case "/cgi-bin/user/getuserid":
                {
                    string mobile = (string)JsonNode.Parse(body)["mobile"];
                    JsonNode member = members.FirstOrDefault(m => (string)m["mobile"] == mobile);
                    if (member == null) return Reply(46004, "user not found by mobile");
                    JsonObject ok = Reply(0, "ok");
                    ok["userid"] = (string)member["userid"];
                    return ok;
                }
            case "/cgi-bin/user/get":
                {
                    JsonNode member = members.FirstOrDefault(m => (string)m["userid"] == query["userid"]);
                    if (member == null) return Reply(60111, "userid not found");
                    JsonObject ok = Reply(0, "ok");
                    ok["userid"] = (string)member["userid"];
                    ok["name"] = (string)member["name"];
                    ok["department"] = member["department"].DeepClone();
                    return ok;
                }
            case "/cgi-bin/message/send":
                {
                    JsonNode message = JsonNode.Parse(body);
                    if ((int)message["agentid"] != (int)data["agentid"]) return Reply(40056, "invalid agentid");
                    string content = (string)message["text"]["content"];
                    // Only touser is read; toparty and totag are ignored, whereas the real API
                    // delivers to parties and tags as well.
                    var users = ((string)message["touser"] ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
                    var known = users.Where(u => members.Any(m => (string)m["userid"] == u)).ToList();
                    if (known.Count == 0) return Reply(81013, "user & party & tag all invalid");
                    string msgid = "msg" + (++lastMsgId);
                    foreach (string user in known)
                        Console.WriteLine("delivered {0} to {1}: {2}", msgid, user, content);
                    JsonObject ok = Reply(0, "ok");
                    ok["invaliduser"] = string.Join("|", users.Except(known));
                    ok["msgid"] = msgid;
                    return ok;
                }
        }
        return Reply(404, "no such api: " + path);
    }

    static JsonObject Reply(int errcode, string errmsg)
    {
        return new JsonObject { ["errcode"] = errcode, ["errmsg"] = errmsg };
    }
}
