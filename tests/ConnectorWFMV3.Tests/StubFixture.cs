using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Contracts;
using Contracts.Data;
using WfmApiStub;

namespace ConnectorWFMV3.Tests
{
    /// <summary>
    /// The WFM API stand-in, started in-process on a free port for a test class.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public StubFixture()
        {
            Server = StartStub(-1);
        }

        public WfmApiServer Server { get; private set; }

        public static WfmApiServer StartStub(int limit)
        {
            WfmApiServer server = new WfmApiServer(FreePort(), Path.Combine(AppContext.BaseDirectory, "wfm-data.xml"), limit);
            server.Start();
            return server;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A client joined as a connector joins it: configured, then initialised with a token.
        /// </summary>
        public static WFMApiClient Connect(string base_url, ListLogger logger, ConnectorRunType run_type = ConnectorRunType.Scheduled,
            List<ConnectorManualModeSetting> settings = null, string job_call_size = null, string access_token = "token")
        {
            ConnectorInfo info = new ConnectorInfo();
            info.configuration.Add(new ConnectorConfigInfo { name = "Base API URL", value = base_url });
            info.configuration.Add(new ConnectorConfigInfo { name = "Job Call Size", value = job_call_size });
            WFMApiClient client = new WFMApiClient(info, logger, settings, run_type);
            client.InitialiseHttpClient(access_token, "tenant");
            client.StartRequestCountForConnectorRun();
            return client;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class ListLogger : ILogger
    {
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void LogMessage(string message, LogLevel level)
        {
            Lines.Enqueue(level + ": " + message);
        }
    }
}
