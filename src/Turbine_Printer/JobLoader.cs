/*
 * Talks to the production API for the print station: it fetches the gang-sheet queue, the current
 * batch and an XML layout, and sends a printed length back. Each public method builds its own
 * RestClient on ApiEndpoint and sends the machine token as an Authorization header and employee_id
 * as a parameter. It runs the request synchronously and treats only status 200 as success. On
 * failure, FetchGangSheets and GetCurrentBatch return null and store the body's message in
 * LastErrorMessage. FetchWasatchData returns null without touching it, and PutOrderHeightInTurbine
 * only logs.
 */
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Models;
using Services;
using System.Reflection;
using log4net;
using System.Net;

namespace Turbine_Printer
{
    class JobLoader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Human-readable message returned by Portal on the last failed
        /// batch request (401 / 403 / 404 / 422). Read at the WPF call sites to
        /// render actionable guidance instead of a generic 500 dialog.</summary>
        public string LastErrorMessage { get; private set; }

        // url: the printer code's choice — proper job_id for printing legacy jobs/orders
        public Queue<GangSheet> FetchGangSheets(string url, int employee_id, string variant_type = null, string after_job_id = null)
        {
            // A null url becomes an empty path, so the request goes to ApiEndpoint itself.
            var action_path = url ?? "";
            var client = new RestClient(ConfigurationService.ApiEndpoint);
            var request = new RestRequest(action_path, Method.GET);
            log.DebugFormat("Making API request for job data: {0}{1} variant_type={2}", ConfigurationService.ApiEndpoint, action_path, variant_type ?? "(legacy)");
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            request.AddParameter("employee_id", employee_id); // query string → ?employee_id=X

            // Legacy per-job chunking — see ConfigurationService.ChunkedPrinting.
            if (ConfigurationService.ChunkedPrinting)
                request.AddQueryParameter("chunked", "true");

            // QR-triggered fetches: filter the 'chunks' payload by variant_type so the
            // batch advance only fires when the user actually scanned a chunk of that
            // variant. Other variants stay queued locally for the next scan instead of
            // being silently dequeued.
            if (!string.IsNullOrEmpty(variant_type))
                request.AddQueryParameter("variant_type", variant_type);

            // Refire/resume context: the caller (SendPrinterOrderButton) captures the last-
            // printed proper job_id before the new load and passes it here. Turbine uses it
            // in its chunked branch to find the next chunk to print, even when batch.loaded_at
            // is NULL (caller's MarkJobLastPrinted results got cleared by a batch retire).
            AddResumeParameter(request, after_job_id);

            // Execute blocks until the call ends; when no response arrives RestSharp reports
            // status 0, which falls into the failure branch.
            IRestResponse response = client.Execute(request);
            var statusCode = ReturnNumericStatusCode(response.StatusCode);

            if (statusCode == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);
                // The JSON array becomes the queue in array order, so its first element is
                // dequeued first.
                return JsonConvert.DeserializeObject<Queue<GangSheet>>(response.Content);
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
                // LastErrorMessage is written only here and in GetCurrentBatch's failure path, so
                // after a successful call it still holds the previous failure's message.
                RecordError(response);
                return null;
            }
        }

        // current_work_type: selects which Wasatch layout is fetched
        // note: this only performs the GET request and passes data along: does not print anything
        public XmlDocument FetchWasatchData(Queue<GangSheet> gang_queue, string current_work_type, bool print_by_order, int employee_id, Batch current_batch = null, string after_job_id = null)
        {
            log.InfoFormat("Fetching Wasatch Layout: {0} print by order: {1}", current_work_type, print_by_order);

            string action_path = "";
            string resumeJobId = null;
            // Only the front sheet decides the layout path and chunk; an empty queue makes First
            // throw InvalidOperationException.
            var gang_sheet = gang_queue.First();

            // print_by_order wins over any work type: with work type "batch" and print_by_order
            // true the path is print_orders/{order_id}/layout.
            if ((current_work_type == "order") || (print_by_order))
            {
                action_path = string.Format("print_orders/{0}/layout", gang_sheet.order_id);
            }
            else if ((current_work_type == "job") || ((current_work_type == "batch" && current_batch.print_type == "multi_print")))
            {
                action_path = string.Format("print_jobs/{0}/layout", gang_sheet.job_id);
            }
            else
            {
                // Reached for "batch" with a print_type other than "multi_print" and for any other
                // work type string, so current_batch must be non-null on this path.
                action_path = string.Format("print_batches/{0}/layout", current_batch.id);
                // after_job_id only applies to batch layouts, so ship it only here.
                resumeJobId = after_job_id;
            }

            var client = new RestClient(ConfigurationService.ApiEndpoint);
            var request = new RestRequest(action_path, Method.GET);
            log.DebugFormat("Making API request for job data: {0}{1}", ConfigurationService.ApiEndpoint, action_path);
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            request.AddParameter("employee_id", employee_id); // query string → ?employee_id=X

            // For chunked jobs (each gang_sheet entry is a different chunk), tell Turbine which
            // chunk to render. gang_sheet.job_id alone can't disambiguate because chunks of the
            // same order share a parent print_jobs row.
            if (gang_sheet.chunk_count > 1)
            {
                log.InfoFormat("Requesting chunk {0} of {1} for this layout.", gang_sheet.chunk, gang_sheet.chunk_count);
                request.AddQueryParameter("chunk", gang_sheet.chunk.ToString());
            }

            // Adds nothing unless the batch branch set resumeJobId, so order and job layouts never
            // carry after_job_id.
            AddResumeParameter(request, resumeJobId);

            IRestResponse response = client.Execute(request);
            var statusCode = ReturnNumericStatusCode(response.StatusCode);
            if (statusCode == 200)
            {
                XmlDocument xml = new XmlDocument();
                log.DebugFormat("Received XML response from API: {0}", response.Content);
                // LoadXml throws XmlException for a 200 body that isn't XML, and nothing here
                // catches it.
                xml.LoadXml(response.Content);
                return xml;
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
                // No RecordError call here, so LastErrorMessage keeps whatever it held before.
                return null;
            }
        }

        public Batch GetCurrentBatch(int employee_id, string batch_id = null,
                                     string after_job_id = null, string variant_type = null,
                                     IEnumerable<int> skip_batch_ids = null, bool forAutoLoad = false)
        {
            string action_path = "print_batches";
            // With a batch id the named batch is fetched, e.g. batch_id "42" gives
            // print_batches/42/batch_by_id; without one the plain print_batches path is used.
            if (batch_id != null)
                action_path = "print_batches/" + batch_id + "/batch_by_id";

            var client = new RestClient(ConfigurationService.ApiEndpoint);
            var request = new RestRequest(action_path, Method.GET);
            log.DebugFormat("Making API request for job data: {0}{1}", ConfigurationService.ApiEndpoint, action_path);
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            request.AddParameter("employee_id", employee_id); // ?employee_id=X

            AddResumeParameter(request, after_job_id);

            // Multi-variant batches: ask Turbine for one variant at a time. We pass
            // "legacy" when the printer box isn't configured for any variant so
            // legacy-only jobs don't get routed through a typed pipeline.
            if (variant_type != null)
                request.AddQueryParameter("variant_type", variant_type == "" ? "legacy" : variant_type);

            // Exclude the given batches from the next pick.
            if (skip_batch_ids != null && skip_batch_ids.Any())
                request.AddQueryParameter("skip_batch_ids", string.Join(",", skip_batch_ids));

            // Cold-start auto-pick flag; manual loaders leave it unset.
            if (forAutoLoad)
                request.AddQueryParameter("auto_load", "true");

            IRestResponse response = client.Execute(request);
            var statusCode = ReturnNumericStatusCode(response.StatusCode);

            if (statusCode == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);
                Batch result = JsonConvert.DeserializeObject<Batch>(response.Content);
                log.DebugFormat("Batch data response deserialized for batch id: {0}", result.id);
                return result;
            }
            else
            {
                log.DebugFormat("Couldn't load batch data for this error: {0} {1}", response.Content, response.StatusCode);
                RecordError(response);
                return null;
            }
        }

        public void PutOrderHeightInTurbine(double height, int employee_id, int order_id, int? job_id = null)
        {
            log.InfoFormat("Putting order data for id: {0} with height: {1}", order_id, height);
            // job_id is authoritative when present —
            // order_id is ambiguous for legacy jobs (one order can produce N gang sheets).
            string action_path = string.Format("print_orders/{0}", order_id);
            // With order_id 10 and job_id 55 the request goes to print_jobs/55, and order_id then
            // appears only in the log line.
            if (job_id.HasValue) action_path = string.Format("print_jobs/{0}", job_id);

            var client = new RestClient(ConfigurationService.ApiEndpoint);
            var request = new RestRequest(action_path, Method.PUT);
            log.DebugFormat("Making API request for job data: {0}{1}", ConfigurationService.ApiEndpoint, action_path);
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            // The printed height is sent as chunk_length.
            request.AddParameter("chunk_length", height);
            request.AddParameter("employee_id", employee_id); // ?employee_id=X
            
            IRestResponse response = client.Execute(request);
            var statusCode = ReturnNumericStatusCode(response.StatusCode);
            
            // The method returns nothing and records no error, so callers cannot tell whether the
            // height was stored; only the log shows the outcome.
            if (statusCode == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
            }
        }

        // Only set the `after_job_id` query parameter when the caller actually has
        // one — avoiding an empty-string param.
        private static void AddResumeParameter(RestRequest request, string after_job_id)
        {
            // Whitespace-only ids are dropped too, since IsNullOrWhiteSpace is used.
            if (!string.IsNullOrWhiteSpace(after_job_id))
                request.AddQueryParameter("after_job_id", after_job_id);
        }

        // Pull the `message` field out of an error response body. Failures
        // are best-effort — if the body isn't JSON, leave LastErrorMessage null so
        // the WPF caller can fall back to a default message.
        private void RecordError(IRestResponse response)
        {
            try
            {
                // A null body is read as "", for which Json.NET returns null, so err?.message
                // yields null; a body {"message":"Batch not found"} stores that text.
                var err = JsonConvert.DeserializeAnonymousType(
                    response.Content ?? "",
                    new { message = "" });
                LastErrorMessage = err?.message;
            }
            catch (JsonException)
            {
                // Non-JSON bodies, such as an HTML error page, raise a JsonException subtype and
                // leave the message null.
                LastErrorMessage = null;
            }
        }

        /// <summary>
        /// Casts the enum to its numeric code, e.g. HttpStatusCode.OK becomes 200 and a missing
        /// response 0.
        /// </summary>
        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            return (int)status_code;
        }

    }
}
