// Stand-in launcher: starts the stand-ins named on the command line on 127.0.0.1.
//   --api PORT [data.json]   the messaging API stand-in (WechatApiServer.cs); data file defaults to wechat-data.json beside the program
// It runs until it is stopped.
string apiPort = null, dataFile = Path.Combine(AppContext.BaseDirectory, "wechat-data.json");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--api") apiPort = args[++i];
    else if (args[i].EndsWith(".json")) dataFile = args[i];
}
if (apiPort == null)
{
    Console.Error.WriteLine("usage: Stubs --api PORT [data.json]");
    return 2;
}
var api = new WechatApiServer(int.Parse(apiPort), dataFile);
Console.WriteLine("messaging API stand-in on {0}", api.BaseAddress);
api.Run();
return 0;
