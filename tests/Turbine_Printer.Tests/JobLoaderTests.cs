/*
 * Calls JobLoader against the order server at ConfigurationService.ApiEndpoint, always as employee
 * 12, and asserts on that server's fixed batches, jobs and orders by id. The tests cover choosing
 * the current or next batch with filters, and fetching gang-sheet queues for batch, job and order
 * paths. They also build the Wasatch layout XML from a queue, write a height back, and read the
 * error text left in LastErrorMessage when a request is refused. Read confirms writes by fetching
 * the stored resource directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Models;
using Services;
using Xunit;

namespace Turbine_Printer.Tests
{
    /// <summary>JobLoader against the order server stand-in (stubs/order_server.py, stubs/orders.json).</summary>
    public class JobLoaderTests
    {
        const int Employee = 12;

        /// <summary>
        /// Joins filenames in dequeue order, so each assertion checks the order of the sheets as
        /// well as which ones came back.
        /// </summary>
        static string Files(Queue<GangSheet> sheets) => string.Join(",", sheets.Select(s => s.filename));

        [Fact]
        public void LoadsABatchByIdAndTheNextBatch()
        {
            var loader = new JobLoader();
            var batch = loader.GetCurrentBatch(Employee, "42", variant_type: "upscaled");
            Assert.Equal("multi_print", batch.print_type);
            Assert.Equal(2, batch.variant_status.total);
            Assert.True(batch.variant_status.processing);

            // Batch 40 is printed, so 41 is next; "" asks for legacy batches, which 42 is not.
            Assert.Equal(41, loader.GetCurrentBatch(Employee).id);
            Assert.Equal(42, loader.GetCurrentBatch(Employee, variant_type: "upscaled").id);
            // Skipping batch 41 makes 43 the next batch found for the legacy filter.
            Assert.Equal(43, loader.GetCurrentBatch(Employee, variant_type: "", skip_batch_ids: new[] { 41 }).id);
            Assert.Equal("Batch 43 is assigned to DTF Station 2.",
                loader.GetCurrentBatch(Employee, variant_type: "", forAutoLoad: true).assignment_warning);
            // Giving after_job_id 51 for batch 41 leaves a jobs_count of 1.
            Assert.Equal(1, loader.GetCurrentBatch(Employee, "41", after_job_id: "51").jobs_count);
        }

        [Fact]
        public void LoadsTheSheetsOfABatchAJobAndAnOrder()
        {
            var loader = new JobLoader();
            // chunkedPrinting is on in App.config, so job 55 comes in its two chunks.
            var batch = loader.FetchGangSheets("print_batches/42", Employee);
            Assert.Equal("J55_chunk1.png,J55_chunk2.png,J56_sheet.png", Files(batch));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new WebClient().DownloadData(batch.First().url).Take(4));

            // With the upscaled variant and after job 55, only job 56's sheet remains, and its url
            // points into the upscaled path.
            var upscaled = loader.FetchGangSheets("print_batches/42", Employee, "upscaled", "55");
            Assert.Equal("J56_sheet.png", Files(upscaled));
            Assert.Contains("/upscaled/", upscaled.Single().url);

            Assert.Equal(2, loader.FetchGangSheets("print_jobs/55", Employee).Count);
            Assert.Equal("J51_sheet.png", Files(loader.FetchGangSheets("print_orders/901", Employee)));
        }

        [Fact]
        public void GetsTheLayoutForAnOrderAJobChunkAndABatch()
        {
            var loader = new JobLoader();
            var job = loader.FetchGangSheets("print_jobs/55", Employee);
            // Dequeuing chunk 1 leaves chunk 2 at the head of the queue passed to
            // FetchWasatchData.
            job.Dequeue();
            // The head sheet is chunk 2 of 2, so only that chunk is laid out.
            var xml = loader.FetchWasatchData(job, "job", false, Employee);
            Assert.Equal("J55_chunk2.png", xml.SelectSingleNode("/WASATCH/LAYOUT/FILE").InnerText);

            var order = loader.FetchGangSheets("print_orders/901", Employee);
            Assert.Equal("25.0", loader.FetchWasatchData(order, "batch", true, Employee).SelectSingleNode("/WASATCH/LAYOUT/@height").Value);

            var batch = loader.GetCurrentBatch(Employee, "41");
            var sheets = loader.FetchGangSheets("print_batches/41", Employee);
            Assert.Equal("55.0", loader.FetchWasatchData(sheets, "batch", false, Employee, batch).SelectSingleNode("/WASATCH/LAYOUT/@height").Value);
            // The same batch laid out after job 51 gets a height of 30.0 instead of 55.0.
            Assert.Equal("30.0", loader.FetchWasatchData(sheets, "batch", false, Employee, batch, "51").SelectSingleNode("/WASATCH/LAYOUT/@height").Value);
        }

        [Fact]
        public void RecordsAHeightOnTheJobOrElseTheOrder()
        {
            var loader = new JobLoader();
            // The first call gives job 52, the second gives no job, and the checks below look for
            // the height on job 52 and on order 905, while order 904 must have none.
            loader.PutOrderHeightInTurbine(17.5, Employee, 902, 52);
            loader.PutOrderHeightInTurbine(41.25, Employee, 905);
            Assert.Contains("\"chunk_length\": 17.5", Read("print_jobs/52"));
            Assert.DoesNotContain("chunk_length", Read("print_orders/904"));
            Assert.Contains("\"chunk_length\": 41.25", Read("print_orders/905"));
        }

        /// <summary>
        /// Sends the machine token in the Authorization header and the employee id in the query, so
        /// the test sees what the server stored.
        /// </summary>
        static string Read(string path)
        {
            var client = new WebClient();
            client.Headers["Authorization"] = "Token token=" + ConfigurationService.MachineToken;
            return client.DownloadString(ConfigurationService.ApiEndpoint + path + "?employee_id=" + Employee);
        }

        [Fact]
        public void ARefusedRequestLeavesTheServersMessage()
        {
            var loader = new JobLoader();
            Assert.Null(loader.GetCurrentBatch(Employee, "40"));
            Assert.Equal("Batch 40 is printed and can't be loaded.", loader.LastErrorMessage);
            Assert.Null(loader.FetchGangSheets("print_jobs/999", Employee));
            Assert.Equal("Job 999 not found.", loader.LastErrorMessage);

            // The layout request records nothing, so the last message stays.
            var missing = new Queue<GangSheet>(new[] { new GangSheet { order_id = 999 } });
            Assert.Null(loader.FetchWasatchData(missing, "order", true, Employee));
            Assert.Equal("Job 999 not found.", loader.LastErrorMessage);
        }
    }
}
