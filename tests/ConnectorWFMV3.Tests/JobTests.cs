using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Contracts;
using Contracts.Data;
using SynergyServerScripting.Connectors;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    /// <summary>
    /// One test a job of the library, through WFMApiClient against the WFM API stand-in.
    /// </summary>
    public class JobTests : IClassFixture<StubFixture>
    {
        private readonly string _base_url;
        private readonly ListLogger _logger = new ListLogger();

        public JobTests(StubFixture fixture)
        {
            _base_url = fixture.Server.Address;
        }

        private static string[] Ids(XDocument xdoc, string element_name)
        {
            return xdoc.Descendants(element_name).Select(e => (string)e.Element("ID")).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void TestConnection_reads_this_years_jobs_and_throws_without_a_server_or_with_a_refused_token()
        {
            StubFixture.Connect(_base_url, _logger).TestConnection();
            Assert.Contains("Info: Called " + _base_url + string.Format("job.api/list?detailed=true&from={0}0101&to={0}1231", DateTime.Now.Year), _logger.Lines);

            string no_server_url = string.Format("http://127.0.0.1:{0}/", StubFixture.FreePort());
            Assert.ThrowsAny<Exception>(() => StubFixture.Connect(no_server_url, _logger).TestConnection());

            Exception refused = Assert.ThrowsAny<Exception>(() => StubFixture.Connect(_base_url, _logger, access_token: "").TestConnection());
            Assert.Contains("error status code returned: Unauthorized", refused.Message);
        }

        [Fact]
        public void GetJobsXml_joins_the_chunks_of_a_range_and_refuses_a_non_integer_job_call_size()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);
            XDocument jobs = client.GetJobsXml(new DateTime(2023, 1, 1), new DateTime(2026, 12, 31));

            Assert.Equal(new[] { "J2023-001", "J2024-002", "J2025-003", "J2026-004" }, Ids(jobs, "Job"));
            Assert.Equal(4, jobs.Root.Element("Jobs").Elements("Job").Count());
            Assert.Equal(4, client.EndRequestCountForConnectorRun());

            WFMApiClient bad_size_client = StubFixture.Connect(_base_url, _logger, job_call_size: "twelve");
            Assert.Throws<Exception>(() => bad_size_client.GetJobsXml(new DateTime(2023, 1, 1), new DateTime(2026, 12, 31)));
            Assert.Equal(0, bad_size_client.EndRequestCountForConnectorRun());
        }

        [Fact]
        public void A_manual_run_reads_only_the_test_jobs_their_invoices_and_clients_and_skips_blank_staff()
        {
            List<ConnectorManualModeSetting> settings = new List<ConnectorManualModeSetting>
            {
                new ConnectorManualModeSetting { Name = "Job Number", Value = "J2024-002" },
                new ConnectorManualModeSetting { Name = "Job Number", Value = "J9999" },
                new ConnectorManualModeSetting { Name = "Client Name", Value = "acme" },
                new ConnectorManualModeSetting { Name = "Staff Email", Value = " " }
            };
            WFMApiClient client = StubFixture.Connect(_base_url, _logger, ConnectorRunType.Manual, settings);

            XDocument jobs = client.GetJobsXml(DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(new[] { "J2024-002" }, Ids(jobs, "Job"));
            Assert.Contains("Error: No match for test job number provided: J9999", _logger.Lines);
            Assert.Equal(new[] { "I-1002" }, Ids(client.GetInvoicesXml(), "Invoice"));
            Assert.Equal(new[] { "1", "2" }, Ids(client.GetClientsXml(jobs, null), "Client"));
            Assert.Null(client.GetStaffXml().Root);
            Assert.Equal(6, client.EndRequestCountForConnectorRun());
        }

        [Fact]
        public void GetClientsXml_reads_all_clients_or_those_modified_since_a_time()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);

            Assert.Equal(new[] { "1", "2", "3" }, Ids(client.GetClientsXml(null, null), "Client"));
            Assert.Equal(new[] { "2", "3" }, Ids(client.GetClientsXml(new DateTime(2025, 1, 1)), "Client"));
        }

        [Fact]
        public void GetStaffXml_reads_the_staff_list()
        {
            XDocument staff = StubFixture.Connect(_base_url, _logger).GetStaffXml();

            Assert.Equal(new[] { "erin@firm.example", "finn@firm.example" }, staff.Descendants("Email").Select(e => e.Value));
        }

        [Fact]
        public void GetCustomFieldsXml_reads_the_definitions()
        {
            XDocument definitions = StubFixture.Connect(_base_url, _logger).GetCustomFieldsXml();

            Assert.Equal(new[] { "1", "2" }, Ids(definitions, "CustomFieldDefinition"));
        }

        [Fact]
        public void Custom_field_values_of_a_job_client_contact_and_task_reach_their_callbacks()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);
            ConcurrentDictionary<string, XDocument> values = new ConcurrentDictionary<string, XDocument>();
            ThreadedRequestQueue queue = new ThreadedRequestQueue();
            queue.Enqueue(() => client.GetJobCustomFieldsXmlAsync("J2024-002", x => values["job"] = x));
            queue.Enqueue(() => client.GetClientCustomFieldsXmlAsync("2", x => values["client"] = x));
            queue.Enqueue(() => client.GetContactCustomFieldsXmlAsync("21", x => values["contact"] = x));
            queue.Enqueue(() => client.GetTaskCustomFieldsXmlAsync("201", x => values["task"] = x));
            queue.RunAllRequests(_logger);

            Assert.Equal("North1", string.Concat(values["job"].Descendants("CustomField").Select(f => f.Element("Text") ?? f.Element("Number")).Select(e => e.Value)));
            Assert.Equal("South", values["client"].Descendants("Text").Single().Value);
            Assert.Equal("3", values["contact"].Descendants("Number").Single().Value);
            Assert.Equal("East", values["task"].Descendants("Text").Single().Value);
        }

        [Fact]
        public void GetInvoicesXml_reads_the_current_invoices_and_one_invoices_details()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);
            XDocument details = null;
            ThreadedRequestQueue queue = new ThreadedRequestQueue();
            queue.Enqueue(() => client.GetInvoiceDetailsXmlAsync("I-1001", x => details = x));
            queue.RunAllRequests(_logger);

            Assert.Equal("Paid", details.Descendants("Status").Last().Value);
            Assert.Equal(new[] { "I-1002", "I-1003" }, Ids(client.GetInvoicesXml(), "Invoice"));
        }

        [Fact]
        public void A_jobs_documents_are_read_and_a_documents_file_downloaded_but_no_file_for_an_error_answer()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);
            XDocument documents = null;
            ThreadedRequestQueue queue = new ThreadedRequestQueue();
            queue.Enqueue(() => client.GetDocumentsXmlAsync("J2024-002", x => documents = x));
            queue.RunAllRequests(_logger);

            string filename = Path.GetTempFileName();
            client.Download(documents.Descendants("URL").Single().Value, filename);
            Assert.Equal("Engagement letter for the annual accounts.", File.ReadAllText(filename));
            File.Delete(filename);

            Assert.ThrowsAny<Exception>(() => client.Download(_base_url + "files/D9", filename));
            Assert.False(File.Exists(filename));
        }

        [Fact]
        public void A_failed_async_call_is_retried_once_then_logged_and_its_callback_not_called()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);
            bool called = false;
            ThreadedRequestQueue queue = new ThreadedRequestQueue();
            queue.Enqueue(() => client.GetInvoiceDetailsXmlAsync("I-9999", x => called = true));
            queue.RunAllRequests(_logger);

            Assert.False(called);
            Assert.Equal(2, client.EndRequestCountForConnectorRun());
            Assert.Contains(_logger.Lines, line => line.StartsWith("Error: Error while running task (failed after retry attempts)") && line.Contains("invoice.api/get/I-9999"));
        }

        [Fact]
        public void A_closed_client_sends_no_more_requests()
        {
            WFMApiClient client = StubFixture.Connect(_base_url, _logger);
            client.CloseHttpClient();

            Assert.ThrowsAny<Exception>(() => client.GetStaffXml());
            Assert.DoesNotContain(_logger.Lines, line => line.Contains("Called"));
        }
    }
}
