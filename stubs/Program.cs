// Stand-in launcher: starts the stand-ins named on the command line on 127.0.0.1 and runs until
// it is stopped.
//   --api PORT [data.json]              the messaging API stand-in (WechatApiServer.cs); the data
//                                       file defaults to wechat-data.json beside the program
//   --sql PORT [--db FILE] [a.sql ...]  the SQL Server stand-in (TdsServer.cs), storing in the
//                                       SQLite file (else in memory) after running the .sql files
string apiPort = null, sqlPort = null, dbFile = null, dataFile = Path.Combine(AppContext.BaseDirectory, "wechat-data.json");
var sqlFiles = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--api") apiPort = args[++i];
    else if (args[i] == "--sql") sqlPort = args[++i];
    else if (args[i] == "--db") dbFile = args[++i];
    else if (args[i].EndsWith(".json")) dataFile = args[i];
    else sqlFiles.Add(args[i]);
}
if (apiPort == null && sqlPort == null)
{
    Console.Error.WriteLine("usage: Stubs [--api PORT [data.json]] [--sql PORT [--db FILE] [a.sql ...]]");
    return 2;
}
if (sqlPort != null)
{
    var sql = new TdsServer(int.Parse(sqlPort), dbFile, sqlFiles);
    sql.Start();
    Console.WriteLine("SQL Server stand-in on {0}", sql.Address);
}
if (apiPort != null)
{
    var api = new WechatApiServer(int.Parse(apiPort), dataFile);
    new Thread(api.Run) { IsBackground = true }.Start();
    Console.WriteLine("messaging API stand-in on {0}", api.BaseAddress);
}
Thread.Sleep(Timeout.Infinite);
return 0;
