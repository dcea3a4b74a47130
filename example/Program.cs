using System;

namespace EnterpriseWechatService
{
    /// <summary>
    /// The caller's part: settings from App.config into Cnn, then one batch push of the pending rows
    /// whose keys are given on the command line (BussID BusinessType BusinessDetailedType CommID).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example.exe BussID BusinessType BusinessDetailedType CommID");
                return 2;
            }
            Cnn.InterfaceUrl = Cnn.GetWebSettings("InterfaceUrl");
            Cnn.corpid = Cnn.GetWebSettings("corpid");
            Cnn.corpsecret = Cnn.GetWebSettings("corpsecret");
            Cnn.AgentId = int.Parse(Cnn.GetWebSettings("AgentId"));
            Cnn.IsLog = int.Parse(Cnn.GetWebSettings("IsLog"));
            Cnn.logStr = Cnn.GetWebSettings("logStr");
            Cnn.MySQLContionString = Cnn.GetWebSettings("MySQLContionString");

            EnterpriseWechatService_Entrance entrance = new EnterpriseWechatService_Entrance();
            ExecResult result = entrance.Pull_ShortMessage(args[0], args[1], args[2], args[3], Cnn.MySQLContionString);
            Console.WriteLine(result.ToJson());
            return result.result ? 0 : 1;
        }
    }
}
