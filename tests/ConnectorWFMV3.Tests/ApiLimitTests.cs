using System;
using System.Diagnostics;
using ConnectorWFMV3;
using SynergyServerScripting.Connectors;
using WfmApiStub;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    /// <summary>
    /// The API's limit answer (HTTP 429), against a stand-in whose call limit is already reached.
    /// </summary>
    public class ApiLimitTests : IDisposable
    {
        private readonly WfmApiServer _limited_server = StubFixture.StartStub(0);
        private readonly ListLogger _logger = new ListLogger();

        public void Dispose()
        {
            _limited_server.Stop();
        }

        [Fact]
        public void A_synchronous_call_logs_the_429_and_throws_the_limit_message()
        {
            WFMApiClient client = StubFixture.Connect(_limited_server.Address, _logger);

            Exception limit = Assert.ThrowsAny<Exception>(() => client.GetStaffXml());
            Assert.Contains("You have now reached that limit", limit.Message);
            Assert.Contains(_logger.Lines, line => line.StartsWith("Error: ") && line.Contains("staff.api/list , error status code returned: TooManyRequests"));
        }

        [Fact]
        public void An_async_call_waits_the_configured_delay_before_its_one_retry_then_logs_the_limit()
        {
            WFMApiClient client = StubFixture.Connect(_limited_server.Address, _logger);
            client.DelayInSecondsForWorkflowMaxThrottling = 1;
            bool called = false;
            ThreadedRequestQueue queue = new ThreadedRequestQueue();
            queue.Enqueue(() => client.GetInvoiceDetailsXmlAsync("I-1001", x => called = true));
            Stopwatch stopwatch = Stopwatch.StartNew();
            queue.RunAllRequests(_logger);

            Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(1));
            Assert.False(called);
            Assert.Equal(2, client.EndRequestCountForConnectorRun());
            Assert.Contains(_logger.Lines, line => line.StartsWith("Error: Error while running task (failed after retry attempts)") && line.Contains("You have now reached that limit"));
        }
    }
}
