/*
 * Wraps the WorkflowMax XML API for one connector: it builds relative service paths, sends them
 * through one HttpClient, and returns parsed XDocuments either synchronously or through callbacks.
 * InitialiseHttpClient has to run before any request, because the synchronous path refuses a null
 * client and every path resolves against its BaseAddress. Each request first passes
 * PrepareForApiCall, which waits on the process-wide RequestThrottler and adds to a per-run
 * counter read between StartRequestCountForConnectorRun and EndRequestCountForConnectorRun. Every
 * response body is pre-escaped, parsed and rejected unless its Response/Status is OK. In manual
 * runs, job, client, staff and invoice fetches switch to per-item lookups driven by test-mode
 * settings.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Concurrent;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System;
using System.Linq;
using SynergyServerScripting.Connectors;
using Contracts;
using Contracts.Data;

namespace ConnectorWFMV3
{
    public class WFMApiClient
    {
        private const string CURRENT_JOBS_SERVICE = "job.api/current?detailed=true";
        /// <summary>
        /// {0} takes a four-digit year Y, giving from=Y0101 and to=Y1231, so one call covers that
        /// whole calendar year.
        /// </summary>
        private const string ALL_JOBS_SERVICE = "job.api/list?detailed=true&from={0}0101&to={0}1231";
        /// <summary>
        /// Both placeholders are filled with yyyyMMdd dates by GetAllJobsXmlInChunks, and both ends
        /// of each window are sent.
        /// </summary>
        private const string JOBS_SERVICE_DATE_RANGE = "job.api/list?detailed=true&from={0}&to={1}";
        private const string SINGLE_JOB_SERVICE = "job.api/get/{0}";
        private const string ALL_CLIENTS_SERVICE = "client.api/list?detailed=true";
        private const string MODIFIED_SINCE_CLIENTS_SERVICE = "client.api/list?detailed=true&modifiedsince={0}";
        private const string CLIENT_SEARCH_SERVICE = "client.api/search?detailed=true&query={0}";
        private const string STAFF_SERVICE = "staff.api/list";
        private const string CUSTOM_FIELDS_SERVICE = "customfield.api/definition";
        private const string CURRENT_INVOICES_SERVICE = "invoice.api/current";  
        private const string JOB_INVOICE_SERVICE = "invoice.api/job/{0}";
        private const string INVOICE_DETAILS_SERVICE = "invoice.api/get/{0}";
        private const string JOB_DOCUMENTS_SERVICE = "job.api/documents/{0}";
        private const string JOB_CUSTOM_FIELDS_SERVICE = "job.api/get/{0}/customfield";
        private const string CLIENT_CUSTOM_FIELDS_SERVICE = "client.api/get/{0}/customfield";
        private const string CONTACT_CUSTOM_FIELDS_SERVICE = "client.api/contact/{0}/customfield";
        private const string TASK_CUSTOM_FIELDS_SERVICE = "job.api/task/{0}/customfield";

        //added for throttling
        private const string API_LIMIT_EXCEEDED_ERROR_CODE = "429";
        /// <summary>
        /// The async retry logic spots rate-limit failures by comparing exception messages with
        /// this exact string, so it serves as both the text shown to the user and the marker for
        /// the throttling delay.
        /// </summary>
        private const string API_LIMIT_EXCEEDED_ERROR_MESSAGE =  "Due to changes to Workflow Max, the number of calls oblazo Synergy can make to retrieve your data is extremely limited. \r\n" +
                                                                    "                                                                    You have now reached that limit and will not be able to read data from Workflow Max for 24 hours.\r\n" +
                                                                    "                                                                    Please consider reconfiguring your connector or contact Workflow Max support to inquire as to whether or not they can increase your API limit.";

        //test mode variables
        private ConnectorInfo _connector_instance;
        private readonly ILogger _logger;
        /// <summary>
        /// Name/value pairs read by IsTestMode; it may be null, which is treated as having no
        /// settings.
        /// </summary>
        private readonly List<ConnectorManualModeSetting> _test_mode_settings;
        private readonly ConnectorRunType _connector_run_type;

        //count for throttling
        private int _request_number_per_run = 0;
        private readonly object _lock = new object();

        /// <summary>
        /// Setting ServicePointManager.SecurityProtocol changes the default for the whole process,
        /// not just this client. No HttpClient is created here, so InitialiseHttpClient still has
        /// to be called.
        /// </summary>
        public WFMApiClient(ConnectorInfo connector_instance, ILogger logger, List<ConnectorManualModeSetting> test_mode_settings, ConnectorRunType connector_run_type)
        {
            // use TLS 1.2 as WFM accepts only newer TLS versions
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _connector_instance = connector_instance;
            _logger = logger;
            _test_mode_settings = test_mode_settings;
            _connector_run_type = connector_run_type;
        }

        /// <summary>
        /// Null until InitialiseHttpClient runs; GetApiXml checks for null, but the async and
        /// download paths use it directly.
        /// </summary>
        private HttpClient HttpClient { get; set; }
        /// <summary>
        /// Seconds to sleep before the single retry of an async call that failed with the
        /// rate-limit message; zero or a negative value means no extra wait.
        /// </summary>
        public int DelayInSecondsForWorkflowMaxThrottling { get; set; }

        public virtual XDocument GetJobsXml(DateTime earliest_date, DateTime latest_date)
        {
            // test mode will only apply to jobs as they are integral to other services as children
            List<string> test_mode_setting_values;
            // In a manual run the result is true even when no Job Number setting exists; the loop
            // then does nothing and a document with no root is returned.
            bool is_test_mode = IsTestMode("Job Number", out test_mode_setting_values);
            if (is_test_mode)
            {
                // Starts with no root: the first response that has a root becomes the document,
                // and each later one has all of its root's child elements appended to it.
                XDocument jobXMLDocument = new XDocument();
                foreach (string job_number_test_mode in test_mode_setting_values)
                {
                    if (!string.IsNullOrWhiteSpace(job_number_test_mode))
                    {
                        try
                        {
                            XDocument this_job_response_xml = GetSingleJobXml(job_number_test_mode);
                            if (this_job_response_xml != null && this_job_response_xml.Root != null)
                            {
                                if (jobXMLDocument.Root == null)
                                {
                                    jobXMLDocument = this_job_response_xml;
                                }
                                else {
                                    jobXMLDocument.Root.Add(this_job_response_xml.Root.Elements());
                                }
                            }
                        }
                        catch (NotOKException)
                        {
                            _logger.LogMessage(string.Format("No match for test job number provided: {0}", job_number_test_mode), LogLevel.Error);
                            continue;
                        }
                    }
                }
                // When no job number succeeded, Root is null; callers need to handle that case.
                return jobXMLDocument;
            }
            return GetAllJobsXmlInChunks(earliest_date, latest_date);
        }

        /// <summary>
        /// The return value depends only on the run type, not on whether matching settings exist.
        /// The out list is always non-null and holds the values of settings whose Name matches
        /// exactly (case-sensitive) and whose Value is not null.
        /// </summary>
        private bool IsTestMode(string test_mode_setting_name, out List<string> test_mode_setting_values)
        {
            test_mode_setting_values = new List<string>();
            if (_test_mode_settings != null)
            {
                test_mode_setting_values = _test_mode_settings.Where(s => s.Name == test_mode_setting_name && s.Value != null).Select(s => s.Value).ToList();
            }

            return _connector_run_type == ConnectorRunType.Manual;
        }

        private XDocument GetSingleJobXml(string job_number)
        {
            string request_url = string.Format(SINGLE_JOB_SERVICE, Uri.EscapeUriString(job_number));
            return GetApiXml(request_url);
        }

        private XDocument GetClientSearchXml(string search_string)
        {
            // A null name is sent as an empty query, and EscapeDataString escapes reserved
            // characters such as & and spaces, so a client name cannot break the query string.
            string request_url = string.Format(CLIENT_SEARCH_SERVICE, Uri.EscapeDataString(search_string ?? string.Empty));
            return GetApiXml(request_url);
        }

        /// <summary>
        /// Splits the date range into windows of the configured number of months and queues one
        /// async request for each, then merges the collected responses. Example with 12 months,
        /// earliest 1 Jan Y and latest 15 Mar Y+1: the first window is 1 Jan Y to 1 Jan Y+1, and
        /// the second starts 2 Jan Y+1 and is capped at 15 Mar Y+1. The next start, 16 Mar, is past
        /// latest, so two requests are made.
        /// </summary>
        private XDocument GetAllJobsXmlInChunks(DateTime earliest_date, DateTime latest_date)
        {
            ThreadedRequestQueue request_queue = new ThreadedRequestQueue();
            XDocument main_xdocument = null;
            var responses = new ConcurrentQueue<XDocument>();
            ConnectorConfigInfo job_call_size_config_value = _connector_instance.configuration.FirstOrDefault(c => c.name == "Job Call Size");
            int no_of_months_per_chunks = 12; //default
            // A missing or blank "Job Call Size" keeps the default of 12. Text that does not parse
            // stops the jobs fetch with an exception rather than falling back to 12.
            if (job_call_size_config_value != null && !string.IsNullOrWhiteSpace(job_call_size_config_value.value) && 
                !int.TryParse(job_call_size_config_value.value, out no_of_months_per_chunks))
            {
                throw new Exception(string.Format("The '{0}' configuration value of '{1}' was unable to be converted to an integer value. Skipping jobs for now, otherwise leave blank to use default value.",
                    "Job Call Size",
                    job_call_size_config_value.value));
            }

            //service has cap of looking ahead 1 year at a time
            DateTime since_date = earliest_date;
            const string date_format = "yyyyMMdd";
            while (since_date <= latest_date)
            {
                //service cap at a year
                DateTime next_date = since_date.AddMonths(no_of_months_per_chunks);
                // Capping at latest_date keeps the last window inside the range; the next start,
                // one day after, then ends the loop.
                if (next_date > latest_date)
                {
                    next_date = latest_date;
                }
                string path = string.Format(JOBS_SERVICE_DATE_RANGE, since_date.ToString(date_format), next_date.ToString(date_format));
                // path is declared inside the loop, so each queued delegate captures its own
                // window. Callbacks run on continuation threads, which is why results go into a
                // ConcurrentQueue.
                request_queue.Enqueue(() => this.GetApiXmlAsync(path, this_response_xml => responses.Enqueue(this_response_xml)));
                // Starting one day after the previous end stops adjacent windows from sharing a
                // boundary day, since both ends of a window are sent.
                since_date = next_date.AddDays(1);
            }
            // Responses are read only after this returns. A window that fails after its retry is
            // logged by GetApiXmlAsync and never calls back, so its jobs are missing from the
            // result without any exception.
            request_queue.RunAllRequests(_logger);

            XDocument response_xml;
            // Merging follows dequeue order, which is the order in which responses finished, not
            // date order. If the queue is empty the method returns null.
            while (responses.TryDequeue(out response_xml))
            {
                if (main_xdocument == null)
                {
                    main_xdocument = response_xml;
                }
                else
                {
                    main_xdocument = AssembleJobsXDocument(main_xdocument, response_xml);
                }
            }

            //combined xml gets returns as a combined version of all the chunks together
            return main_xdocument;
        }                

        /// <summary>
        /// Appends every Job element found at any depth of the later document to the first Jobs
        /// element of the main one. LINQ to XML copies elements that already have a parent, so
        /// latest_xdocument is left unchanged. If main has no Jobs element, the new jobs are
        /// dropped.
        /// </summary>
        private XDocument AssembleJobsXDocument(XDocument main_xdocument, XDocument latest_xdocument)
        {
            IEnumerable<XElement> child_nodes = latest_xdocument.Descendants("Job");
            var jobs_node = main_xdocument.Descendants("Jobs").FirstOrDefault();
            if (jobs_node != null)
            {
                jobs_node.Add(child_nodes);
            }

            return main_xdocument;
        }

        public virtual XDocument GetClientsXml(DateTime modified_since)
        {
            // Passing no jobs means a manual run searches only the configured Client Name values.
            return GetClientsXml(null, modified_since);
        }

        /// <summary>
        /// In a manual run it searches for the configured Client Name values plus each job's
        /// Client/Name and gathers the results in the same first-becomes-document, rest-appended
        /// way as GetJobsXml. Otherwise it makes one list call.
        /// </summary>
        public virtual XDocument GetClientsXml(XDocument jobs_xml, DateTime? modified_since)
        {
            // test mode will only apply to jobs as they are integral to linking clients 
            List<string> test_mode_setting_values;
            bool is_test_mode = IsTestMode("Client Name", out test_mode_setting_values);
            if (is_test_mode)
            {
                if(jobs_xml != null)
                {
                    foreach(XElement job_node in jobs_xml.Descendants("Job"))
                    {
                        // There is no blank check or de-duplication here, so a client shared by
                        // several jobs is searched once per job and each result is appended.
                        test_mode_setting_values.Add(job_node.GetValue<string>("Client/Name"));
                    }
                }

                XDocument clientsXMLDocument = new XDocument();
                foreach (string client_name_test_mode in test_mode_setting_values)
                {
                    try
                    {
                        XDocument this_client_response_xml = GetClientSearchXml(client_name_test_mode);
                        if (this_client_response_xml != null && this_client_response_xml.Root != null)
                        {
                            if (clientsXMLDocument.Root == null)
                            {
                                clientsXMLDocument = this_client_response_xml;
                            }
                            else
                            {
                                clientsXMLDocument.Root.Add(this_client_response_xml.Root.Elements());
                            }
                        }
                    }
                    catch (NotOKException)
                    {
                        _logger.LogMessage(string.Format("Could not retrieve client for test client name provided: {0}", client_name_test_mode), LogLevel.Error);
                        continue;
                    }
                }
                return clientsXMLDocument;
            }
            else
            {
                // The timestamp is formatted as given, with no time-zone conversion and no offset
                // suffix.
                string request_url = modified_since.HasValue 
                                    ? string.Format(MODIFIED_SINCE_CLIENTS_SERVICE, modified_since.Value.ToString("yyyy-MM-dd'T'HH:mm:ss"))
                                    : ALL_CLIENTS_SERVICE;
                return GetApiXml(request_url);
            }
        }

        public virtual XDocument GetStaffXml()
        {
            List<string> test_mode_setting_values;
            bool is_test_mode = IsTestMode("Staff Email", out test_mode_setting_values);
            if (is_test_mode)
            {
                //keeping this due to staff being last WFM call if they don't accept nonsense emails (registration) and therefore 
                // useful to make test mode quicker.
                bool is_null_or_blank = test_mode_setting_values.All(s => string.IsNullOrWhiteSpace(s));
                if (is_null_or_blank)
                {
                    return new XDocument();
                }
            }

            return GetApiXml(STAFF_SERVICE);
        }

        public virtual void GetJobCustomFieldsXmlAsync(string job_id, Action<XDocument> callback)
        {
            // Ids are inserted without escaping. The result arrives only through callback, which
            // is never called if both attempts fail.
            string request_url = string.Format(JOB_CUSTOM_FIELDS_SERVICE, job_id);
            GetApiXmlAsync(request_url, callback);
        }

        public virtual void GetClientCustomFieldsXmlAsync(string client_id, Action<XDocument> callback)
        {
            string request_url = string.Format(CLIENT_CUSTOM_FIELDS_SERVICE, client_id);
            GetApiXmlAsync(request_url, callback);
        }

        public virtual void GetContactCustomFieldsXmlAsync(string contact_id, Action<XDocument> callback)
        {
            string request_url = string.Format(CONTACT_CUSTOM_FIELDS_SERVICE, contact_id);
            GetApiXmlAsync(request_url, callback);
        }

        public virtual void GetTaskCustomFieldsXmlAsync(string task_id, Action<XDocument> callback)
        {
            string request_url = string.Format(TASK_CUSTOM_FIELDS_SERVICE, task_id);
            GetApiXmlAsync(request_url, callback);
        }

        public virtual XDocument GetCustomFieldsXml()
        {
            return GetApiXml(CUSTOM_FIELDS_SERVICE);
        }

        public virtual XDocument GetInvoicesXml()
        {
            // test mode will only apply to jobs as they are integral to linking clients 
            List<string> test_mode_setting_values;
            // Test mode is keyed on job numbers, fetching each listed job's invoices and merging
            // them as GetJobsXml does.
            bool is_test_mode = IsTestMode("Job Number", out test_mode_setting_values);
            if (is_test_mode)
            {
                XDocument invoicesXMLDocument = new XDocument();
                foreach (string job_number_test_mode in test_mode_setting_values)
                {
                    if (!string.IsNullOrWhiteSpace(job_number_test_mode))
                    {
                        try
                        {
                            string request_url = string.Format(JOB_INVOICE_SERVICE, Uri.EscapeUriString(job_number_test_mode));
                            XDocument this_job_response_xml = GetApiXml(request_url);
                            if (this_job_response_xml != null && this_job_response_xml.Root != null)
                            {
                                if (invoicesXMLDocument.Root == null)
                                {
                                    invoicesXMLDocument = this_job_response_xml;
                                }
                                else
                                {
                                    invoicesXMLDocument.Root.Add(this_job_response_xml.Root.Elements());
                                }
                            }
                        }
                        catch (NotOKException)
                        {
                            _logger.LogMessage(string.Format("No match for test job number provided: {0}", job_number_test_mode), LogLevel.Error);
                            continue;
                        }
                    }
                }
                return invoicesXMLDocument;
            }

            // Non-manual runs fetch only the current invoice list.
            return GetApiXml(CURRENT_INVOICES_SERVICE);
        }

        public virtual void GetDocumentsXmlAsync(string job_id, Action<XDocument> callback)
        {
            GetApiXmlAsync(string.Format(JOB_DOCUMENTS_SERVICE, job_id), callback);
        }

        public virtual void GetInvoiceDetailsXmlAsync(string invoice_id, Action<XDocument> callback)
        {
            GetApiXmlAsync(string.Format(INVOICE_DETAILS_SERVICE, invoice_id), callback);
        }

        /// <summary>
        /// Synchronous fetch: it throttles, blocks on the GET, maps HTTP failures to exceptions,
        /// then parses and checks the body. Unlike GetApiXmlAsync it never retries; every failure
        /// reaches the caller.
        /// </summary>
        private XDocument GetApiXml(string service_name)
        {           
            // First throws if no "Base API URL" entry is configured; the URL is used here only in
            // messages, since requests resolve against HttpClient.BaseAddress.
            string base_url = _connector_instance.configuration.First(c => c.name == "Base API URL").value;
            if (HttpClient == null)
            {
                throw new Exception("Unable to call WorkflowMax API " + base_url + service_name + ", HttpClient has not been initialized or has been closed.");
            }

            // This runs before the request, so a call that then fails is still throttled and
            // counted.
            PrepareForApiCall();
            Task<HttpResponseMessage> request_task = null;
            // This try covers only exceptions thrown while starting the request. A request that
            // later faults or times out throws AggregateException from Result below instead.
            try
            {
                request_task = HttpClient.GetAsync(service_name);
            }
            catch(Exception ex)
            {
                throw new Exception("Unable to call WorkflowMax API " + base_url + service_name + ", request has timed out. Exception message: " + ex.Message);
            }
            if (request_task == null || request_task.Result == null)
            {
                throw new Exception("Unable to call WorkflowMax API " + base_url + service_name + ". Request has timed out.");
            }

            HttpResponseMessage api_response = request_task.Result;

            if (!api_response.IsSuccessStatusCode)
            {
                // The numeric status code is compared, as StatusCode.ToString() gives the enum name.
                if (((int)api_response.StatusCode).ToString().Equals(API_LIMIT_EXCEEDED_ERROR_CODE))
                {
                    // Only the rate-limit case is logged here before throwing; other status
                    // failures are reported only through the thrown message.
                    _logger.LogMessage(string.Format("Unable to call WorkflowMax API {0}{1} , error status code returned: {2} ({3})", base_url, service_name,
                        api_response.StatusCode, api_response.ReasonPhrase), LogLevel.Error);
                    throw new Exception(API_LIMIT_EXCEEDED_ERROR_MESSAGE);
                }
                throw new Exception(string.Format("Unable to call WorkflowMax API {0}{1} , error status code returned: {2} ({3})", base_url, service_name,
                    api_response.StatusCode, api_response.ReasonPhrase));
            }

            string text = api_response.Content.ReadAsStringAsync().Result;
            _logger.LogMessage("Called " + base_url + service_name, LogLevel.Info);

            // service response contents may have errors, we must check it
            XDocument xdoc = ParseXml(text);
            // Throws NotOKException for a non-OK status, which the test-mode loops catch and skip.
            CheckXDoc(xdoc);

            return xdoc;
        }

        /// <summary>
        /// AllowNewRequest lets up to 60 calls through per window that starts with the first call;
        /// the next one sleeps for the rest of the minute while holding the throttler's lock,
        /// stalling every thread that calls it. Example: a 61st call at 42.7 s sleeps 60 - 42 = 18
        /// s, then starts a new window counting 1.
        /// </summary>
        private void PrepareForApiCall()
        {
            RequestThrottler.Instance.AllowNewRequest();

            lock (_lock)
            {
                _request_number_per_run++;
            }
        }

        /// <summary>
        /// Returns as soon as the GET has started; the result goes only to callback. attempt starts
        /// at 1, and any failure at attempt 1 reruns the whole request once with attempt 2, which
        /// passes through the throttle and the counter again. A failure at attempt 2 is logged, not
        /// thrown, and callback is never called. AttachedToParent makes these continuations
        /// children of any task this is called from, so that task waits for them.
        /// </summary>
        public void GetApiXmlAsync(string service_name, Action<XDocument> callback, int attempt = 1)
        {
            string base_url = _connector_instance.configuration.First(c => c.name == "Base API URL").value;
            PrepareForApiCall();
            this.HttpClient.GetAsync(service_name).ContinueWith(request_task =>
            {
                try
                {
                    // Result on a faulted or cancelled GET throws AggregateException, caught by
                    // the outer handler below.
                    HttpResponseMessage api_response = request_task.Result;
                    if (!api_response.IsSuccessStatusCode)
                    {
                        if (((int)api_response.StatusCode).ToString().Equals(API_LIMIT_EXCEEDED_ERROR_CODE))
                        {
                            throw new Exception(API_LIMIT_EXCEEDED_ERROR_MESSAGE);
                        }
                        throw new Exception(string.Format("Unable to call WorkflowMax API {0}{1}, error status code returned: {2} ({3})", 
                            base_url, service_name, api_response.StatusCode, api_response.ReasonPhrase));
                    }

                    // The body is read in a nested continuation, so errors from reading, parsing
                    // or checking are handled by the inner catches, not the outer ones.
                    api_response.Content.ReadAsStringAsync().ContinueWith(read_task =>
                    {
                        try
                        {
                            string text = read_task.Result;

                            _logger.LogMessage("Called " + base_url + service_name, LogLevel.Info);

                            // service response contents may have errors, we must check it
                            XDocument xdoc = WFMApiClient.ParseXml(text);
                            WFMApiClient.CheckXDoc(xdoc);

                            callback(xdoc);
                        }
                        catch (AggregateException agg_ex) // from HttpContent.ReadAsStringAsync()
                        {
                            if (attempt <= 1)
                            {
                                GetApiXmlAsync(service_name, callback, attempt + 1);
                            }
                            else
                            {
                                _logger.LogMessage(string.Format("Errors while running task (failed after retry attempts) in reading API HTTP response for {0}{1}: {2}", base_url, service_name, GetAggregateExceptionMessages(agg_ex)), LogLevel.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            // This also catches exceptions thrown by callback itself, so a
                            // callback failure at attempt 1 runs the request again and may call
                            // callback a second time.
                            if (attempt <= 1)
                            {
                                if (ex.Message.Equals(API_LIMIT_EXCEEDED_ERROR_MESSAGE))
                                {
                                    if (this.DelayInSecondsForWorkflowMaxThrottling > 0)
                                    {
                                        if (attempt == 1)
                                        {
                                            // The sleep blocks the continuation's thread before
                                            // the retry is issued.
                                            System.Threading.Thread.Sleep(this.DelayInSecondsForWorkflowMaxThrottling * 1000);
                                        }
                                    }
                                }
                                GetApiXmlAsync(service_name, callback, attempt + 1);
                            }
                            else
                            {
                                _logger.LogMessage(string.Format("Error while running task (failed after retry attempts) in reading API HTTP response for {0}{1}: {2}", base_url, service_name, ex.Message), LogLevel.Error);
                            }
                        }
                    }, TaskContinuationOptions.AttachedToParent);
                }
                catch (AggregateException agg_ex) // from HttpClient.GetAsync()
                {
                    if (attempt <= 1)
                    {
                        GetApiXmlAsync(service_name, callback, attempt + 1);
                    }
                    else
                    {
                        _logger.LogMessage(string.Format("Errors while running task (failed after retry attempts) in calling API HTTP request for {0}{1}: {2}", base_url, service_name, GetAggregateExceptionMessages(agg_ex)), LogLevel.Error);
                    }
                }
                catch (Exception ex)
                {
                    if (attempt <= 1)
                    {
                        // As above: the extra delay applies only to the rate-limit error and only before the single retry.
                        if (ex.Message.Equals(API_LIMIT_EXCEEDED_ERROR_MESSAGE) && this.DelayInSecondsForWorkflowMaxThrottling > 0)
                        {
                            System.Threading.Thread.Sleep(this.DelayInSecondsForWorkflowMaxThrottling * 1000);
                        }
                        GetApiXmlAsync(service_name, callback, attempt + 1);
                    }
                    else
                    {
                        _logger.LogMessage(string.Format("Error while running task (failed after retry attempts) in calling API HTTP request for {0}{1}: {2}", base_url, service_name, ex.Message), LogLevel.Error);
                    }
                }
            }, TaskContinuationOptions.AttachedToParent);
        }

        /// <summary>
        /// Synchronous download that overwrites or creates filename. file_url may be absolute or
        /// relative to BaseAddress, and the default authorization and tenant headers are sent with
        /// it. It skips the throttle and the request counter, and a non-success status throws from
        /// EnsureSuccessStatusCode.
        /// </summary>
        public void Download(string file_url, string filename)
        {
            using (HttpRequestMessage request_message = new HttpRequestMessage(HttpMethod.Get, file_url))
            {
                using (var stream = this.HttpClient.SendAsync(request_message).Result.EnsureSuccessStatusCode().Content.ReadAsStreamAsync().Result)
                {
                    using (System.IO.Stream output = new System.IO.FileStream(filename, System.IO.FileMode.Create))
                    {
                        stream.CopyToAsync(output).Wait();
                    }
                }
            }
        }

        /// <summary>
        /// Example: two inner exceptions "a" and "b" give "2 inner exceptions: 1. a 2. b ".
        /// </summary>
        private static string GetAggregateExceptionMessages(AggregateException ex)
        {
            StringBuilder ret = new StringBuilder(ex.InnerExceptions.Count.ToString() + " inner exceptions: ");
            for (int i = 0; i < ex.InnerExceptions.Count; i++)
            {
                Exception inner = ex.InnerExceptions[i];
                ret.AppendFormat("{0}. {1} ", i + 1, inner.Message);
            }

            return ret.ToString();
        }

        /// <summary>
        /// Checks in order: a root named response in any case, a Response/Status element, then a
        /// Status value equal to OK ignoring case. The first two failures throw plain Exception,
        /// and only the last throws NotOKException.
        /// </summary>
        private static void CheckXDoc(XDocument xdoc)
        {
            if (!xdoc.Root.Name.LocalName.Equals("response", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("WFM API web request did not return a valid response");
            }
            XElement status_element = xdoc.XPathSelectElement("Response/Status");
            if (status_element == null)
            {
                throw new Exception("WFM API web request did not receive a response status");
            }
            if (!status_element.Value.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new NotOKException("WFM API web request status was not OK");
            }
        }

        public static XDocument ParseXml(string text)
        {
            // Pre-escaping is needed because the API can return raw ampersands and angle-bracketed
            // links that XDocument.Parse would reject; text that is still malformed throws
            // XmlException.
            text = PreprocessXml(text);

            return XDocument.Parse(text);
        }

        /// <summary>
        /// The order matters: ampersands are escaped first. If the link rewrites ran first, their
        /// newly added &amp;lt; and &amp;gt; would not be touched by the ampersand pass anyway, but
        /// this order keeps existing entities intact. Example: "A &amp; B" becomes "A &amp;amp; B".
        /// Both http and https links are rewritten.
        /// </summary>
        public static string PreprocessXml(string text)
        {
            // preprocess to deal with ampersand in company names
            text = Regex.Replace(text, @"&(?!amp;|lt;|gt;|quot;|apos;|#[0-9]+;|#x[0-9a-fA-F]+;)", "&amp;");
            // fix mailto and http links, which are not escaped
            text = Regex.Replace(text, @"<mailto:(.*?)>", "&lt;mailto:$1&gt;");
            // The lazy .*? stops at the first closing bracket on the same line, so "<mailto:X>"
            // becomes "&lt;mailto:X&gt;" and the link turns into element text instead of a bogus
            // tag.
            text = Regex.Replace(text, @"<(https?://.*?)>", "&lt;$1&gt;");
            return text;
        }

        /// <summary>
        /// One throttled and counted call for the local clock's current year. HTTP, parse and
        /// status failures reach the caller as exceptions from GetApiXml.
        /// </summary>
        public void TestConnection()
        {
            // a simple method to test the connection by just getting this year's jobs
            XDocument xdoc = GetApiXml(string.Format(ALL_JOBS_SERVICE, DateTime.Now.Year));

            if (xdoc == null || xdoc.Root == null)
            {
                throw new Exception("Could not retrieve WorkflowMax data. See log for details.");
            }
        }

        public void CloseHttpClient()
        {
            if (this.HttpClient != null)
            {
                // Cancelling first makes pending async requests fault, so their continuations take
                // the retry-or-log path instead of hanging.
                this.HttpClient.CancelPendingRequests();
                this.HttpClient.Dispose();
            }
        }


        /// <summary>
        /// Relative service paths resolve against BaseAddress by standard URI rules, so the
        /// configured URL needs a trailing slash to keep its last path segment. Both headers are
        /// sent with every request, downloads included.
        /// </summary>
        public virtual void InitialiseHttpClient(string access_token, string tenant_id)
        {
            string base_url = _connector_instance.configuration.First(c => c.name == "Base API URL").value;

            this.HttpClient = new HttpClient
            {
                BaseAddress = new Uri(base_url)
            };
            // A request that runs longer than ten minutes is cancelled and surfaces as a failed
            // task.
            this.HttpClient.Timeout = TimeSpan.FromMinutes(10);
            this.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access_token);
            this.HttpClient.DefaultRequestHeaders.Add("Xero-tenant-id", tenant_id);            
        }

        /// <summary>
        /// Call this at the start of a run, then read EndRequestCountForConnectorRun at the end;
        /// the total includes retries from the async path.
        /// </summary>
        public void StartRequestCountForConnectorRun()
        {
            lock (_lock)
            {
                _request_number_per_run = 0;
            }
        }

        public int EndRequestCountForConnectorRun()
        {
            return _request_number_per_run;
        }
    }

    /// <summary>
    /// The only exception the test-mode loops skip; CheckXDoc throws it when the status element is
    /// present but not OK.
    /// </summary>
    class NotOKException : Exception
    {
        public NotOKException(string message) : base(message)
        {
        }
    }
}
