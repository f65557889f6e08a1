// Starts the stand-in of the WFM API: dotnet run --project stubs/WfmApiStub -- PORT [DATA_FILE] [--limit N]
using System;
using System.IO;
using System.Threading;

namespace WfmApiStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int limit_index = Array.IndexOf(args, "--limit");
            int limit = limit_index >= 0 ? int.Parse(args[limit_index + 1]) : -1;
            string data_file = args.Length > 1 && limit_index != 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "wfm-data.xml");

            WfmApiServer server = new WfmApiServer(int.Parse(args[0]), data_file, limit);
            server.Start();
            Console.WriteLine("WFM API stand-in serving {0} from {1}", server.Address, data_file);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
