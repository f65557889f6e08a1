// The caller's part, as a connector does it: dotnet run --project example -- [BASE_URL] FROM TO [manual JOB_NUMBER...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ConnectorWFMV3;
using Contracts;
using Contracts.Data;
using SynergyServerScripting.Connectors;

namespace ConnectorWFMV3.Example
{
    public class ConsoleLogger : ILogger
    {
        public void LogMessage(string message, LogLevel level)
        {
            Console.WriteLine("[{0}] {1}", level, message);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                string base_url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
                DateTime from = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime to = DateTime.ParseExact(args[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                bool is_manual = args.Length > 3 && args[3] == "manual";
                List<ConnectorManualModeSetting> settings = args.Skip(4).Select(n => new ConnectorManualModeSetting { Name = "Job Number", Value = n }).ToList();

                ConnectorInfo connector_info = new ConnectorInfo();
                connector_info.configuration.Add(new ConnectorConfigInfo { name = "Base API URL", value = base_url });
                ILogger logger = new ConsoleLogger();
                WFMApiClient client = new WFMApiClient(connector_info, logger, settings, is_manual ? ConnectorRunType.Manual : ConnectorRunType.Scheduled);

                client.InitialiseHttpClient("example-token", "example-tenant");
                client.StartRequestCountForConnectorRun();
                client.TestConnection();
                XDocument jobs = client.GetJobsXml(from, to);
                XDocument clients = client.GetClientsXml(jobs, null);
                XDocument staff = client.GetStaffXml();
                XDocument custom_fields = client.GetCustomFieldsXml();
                XDocument invoices = client.GetInvoicesXml();

                ConcurrentBag<XDocument> custom_values = new ConcurrentBag<XDocument>();
                ConcurrentBag<XDocument> documents = new ConcurrentBag<XDocument>();
                ConcurrentBag<XDocument> invoice_details = new ConcurrentBag<XDocument>();
                ThreadedRequestQueue queue = new ThreadedRequestQueue();
                foreach (string id in Ids(jobs, "Job"))
                {
                    queue.Enqueue(() => client.GetJobCustomFieldsXmlAsync(id, custom_values.Add));
                    queue.Enqueue(() => client.GetDocumentsXmlAsync(id, documents.Add));
                }
                foreach (string id in Ids(jobs, "Task"))
                {
                    queue.Enqueue(() => client.GetTaskCustomFieldsXmlAsync(id, custom_values.Add));
                }
                foreach (string id in Ids(clients, "Client"))
                {
                    queue.Enqueue(() => client.GetClientCustomFieldsXmlAsync(id, custom_values.Add));
                }
                foreach (string id in Ids(clients, "Contact"))
                {
                    queue.Enqueue(() => client.GetContactCustomFieldsXmlAsync(id, custom_values.Add));
                }
                foreach (string id in Ids(invoices, "Invoice"))
                {
                    queue.Enqueue(() => client.GetInvoiceDetailsXmlAsync(id, invoice_details.Add));
                }
                queue.RunAllRequests(logger);

                string folder = Directory.CreateTempSubdirectory("wfm-example-").FullName;
                List<string> downloads = new List<string>();
                foreach (XElement document in documents.SelectMany(d => d.Descendants("Document")))
                {
                    string filename = Path.Combine(folder, (string)document.Element("FileName"));
                    client.Download((string)document.Element("URL"), filename);
                    downloads.Add(string.Format("{0} ({1} bytes)", filename, new FileInfo(filename).Length));
                }
                int request_count = client.EndRequestCountForConnectorRun();
                client.CloseHttpClient();

                Console.WriteLine("Jobs: {0} ({1})", Ids(jobs, "Job").Count, string.Join(", ", Ids(jobs, "Job")));
                Console.WriteLine("Clients: {0}, staff: {1}", Ids(clients, "Client").Count, staff.Descendants("Staff").Count());
                Console.WriteLine("Custom field definitions: {0}, values: {1}", custom_fields.Descendants("CustomFieldDefinition").Count(), custom_values.Sum(v => v.Descendants("CustomField").Count()));
                Console.WriteLine("Invoices: {0}, invoice details: {1}", Ids(invoices, "Invoice").Count, invoice_details.Count);
                Console.WriteLine("Documents: {0}, downloaded: {1}", downloads.Count, string.Join(", ", downloads));
                Console.WriteLine("Requests this run: {0}", request_count);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        private static List<string> Ids(XDocument xdoc, string element_name)
        {
            return xdoc.Descendants(element_name).Select(e => (string)e.Element("ID")).ToList();
        }
    }
}
