/*
 * Exercises the print pipeline's helpers on in-memory data. PrintCycleService groups a gang-sheet
 * queue into print cycles by mode, chunking and print type. AutoLoadSchedule parses time strings
 * and finds the next one, and VariantChoice maps variant names to the empty legacy value.
 * ConfigurationServiceTests parses variant-type XML and reads and writes keys of the test
 * assembly's config through Settings, then restores the defaults in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Models;
using Services;
using Xunit;

namespace Turbine_Printer.Tests
{
    public class PrintCycleServiceTests
    {
        // Order 1 / job 10 in two chunks, then order 2 / job 11 in one.
        static Queue<GangSheet> Queue() => new Queue<GangSheet>(new[]
        {
            new GangSheet { order_id = 1, job_id = 10, chunk = 1, chunk_count = 2, filename = "a" },
            new GangSheet { order_id = 1, job_id = 10, chunk = 2, chunk_count = 2, filename = "b" },
            new GangSheet { order_id = 2, job_id = 11, chunk = 1, chunk_count = 1, filename = "c" },
        });

        static string Names(IEnumerable<GangSheet> sheets) => string.Concat(sheets.Select(s => s.filename));

        [Fact]
        public void CyclesGroupByOrderThenJobThenChunk()
        {
            var queue = Queue();
            // With chunking on, a batch cycle is only the head chunk a; with it off, multi_print
            // still takes only a, while single_print takes a and c, one sheet from each order,
            // leaving chunk b.
            Assert.Equal("a", Names(PrintCycleService.CurrentCycleSheets(queue, "batch", true, "single_print")));
            Assert.Equal("a", Names(PrintCycleService.CurrentCycleSheets(queue, "batch", false, "multi_print")));
            Assert.Equal("ac", Names(PrintCycleService.CurrentCycleSheets(queue, "batch", false, "single_print")));

            // Job mode counts three cycles whether chunking is on or off, and single_print batch
            // mode counts two: a with c, then b.
            Assert.Equal(3, PrintCycleService.TotalCycles(queue, "job", true, null));
            Assert.Equal(3, PrintCycleService.TotalCycles(queue, "job", false, null));
            Assert.Equal(2, PrintCycleService.TotalCycles(queue, "batch", false, "single_print"));

            var head = queue.First();
            // Removing the head's cycle drops only a in order mode, but drops both a and c in
            // single_print batch mode.
            Assert.Equal("bc", Names(PrintCycleService.WithoutCycle(queue, head, "order", false, null)));
            Assert.Equal("b", Names(PrintCycleService.WithoutCycle(queue, head, "batch", false, "single_print")));
        }

        [Fact]
        public void EmptyQueueHasNoCycleAndChunkingFollowsTheHead()
        {
            var empty = new Queue<GangSheet>();
            // A null queue still yields an empty sequence, and WithoutCycle on an empty queue
            // returns that same instance.
            Assert.Empty(PrintCycleService.CurrentCycleSheets(null, "job", false, null));
            Assert.Equal(0, PrintCycleService.TotalCycles(empty, "job", false, null));
            Assert.Same(empty, PrintCycleService.WithoutCycle(empty, new GangSheet(), "job", false, null));

            var queue = Queue();
            // IsChunked looks at the head: true while chunk 1 of 2 leads, false once c with its
            // single chunk is first, and false for an empty queue.
            Assert.True(PrintCycleService.IsChunked(queue));
            queue.Dequeue();
            queue.Dequeue();
            Assert.False(PrintCycleService.IsChunked(queue));
            Assert.False(PrintCycleService.IsChunked(empty));
        }
    }

    public class AutoLoadScheduleTests
    {
        [Fact]
        public void NextIsTheFirstLaterTimeOrTomorrowsFirst()
        {
            // Surrounding blanks are trimmed, the duplicate 08:00 collapses, and 8pm and null are
            // dropped, leaving 08:00 and 14:00 in sorted order.
            var schedule = new AutoLoadSchedule(new[] { "14:00", " 08:00", "8pm", null, "08:00" });
            var day = new DateTime(2026, 12, 24);
            Assert.True(schedule.Any);
            Assert.Equal("08:00, 14:00", schedule.ToString());
            // At 09:30 the next time is 14:00 on the same day.
            Assert.Equal(day.AddHours(14), schedule.Next(day.AddHours(9.5)));
            // A time equal to now is passed over.
            Assert.Equal(day.AddDays(1).AddHours(8), schedule.Next(day.AddHours(14)));
            // After the last time of the day, the search wraps to 08:00 on the next day.
            Assert.Equal(day.AddDays(1).AddHours(8), schedule.Next(day.AddHours(23.99)));
        }

        [Fact]
        public void NoTimesMeansNoNextLoad()
        {
            var schedule = new AutoLoadSchedule(null);
            Assert.False(schedule.Any);
            // With no times, Next throws instead of returning a value, so Any is the check to make
            // before calling it.
            Assert.Throws<ArgumentOutOfRangeException>(() => schedule.Next(DateTime.Now));
        }
    }

    public class VariantChoiceTests
    {
        [Fact]
        public void LegacyAndBatchDefaultBecomeEmpty()
        {
            Assert.Equal("", VariantChoice.FromTurbine(null));
            Assert.Equal("", VariantChoice.FromTurbine("legacy"));
            Assert.Equal("upscaled", VariantChoice.FromTurbine("upscaled"));

            // Scheduled loads and the batch default follow the batch; a manual pick wins otherwise.
            Assert.Equal("vectorized", VariantChoice.Effective("upscaled", "vectorized", true));
            // A manual pick of batch defers to the batch's variant, here legacy, which maps to
            // empty; a null pick also yields empty, even though the batch says vectorized.
            Assert.Equal("", VariantChoice.Effective("batch", "legacy", false));
            Assert.Equal("upscaled", VariantChoice.Effective("upscaled", "vectorized", false));
            Assert.Equal("", VariantChoice.Effective(null, "vectorized", false));

            Assert.Equal("", VariantChoice.ForOrderOrJob("batch"));
            Assert.Equal("", VariantChoice.ForOrderOrJob(null));
            Assert.Equal("upscaled", VariantChoice.ForOrderOrJob("upscaled"));
        }
    }

    public class ConfigurationServiceTests
    {
        [Fact]
        public void ParseVariantTypesKeepsNamedEntries()
        {
            // Entries without a name are dropped and values are trimmed, so a missing value reads
            // as empty; enabled reads false for ' FALSE', while a missing attribute and yes both
            // read as enabled.
            var options = ConfigurationService.ParseVariantTypes(XDocument.Parse(
                "<configuration><variantTypes><add name='A' value=' x ' /><add name='B' value='y' enabled=' FALSE' />" +
                "<add value='z' /><add name='C' enabled='yes' /></variantTypes></configuration>"));
            Assert.Equal(new[] { "A:x:True", "B:y:False", "C::True" },
                options.Select(o => o.Display + ":" + o.Value + ":" + o.Enabled));
        }

        [Fact]
        public void EnabledVariantTypesComeFromTheConfigFile()
        {
            // Reads the test assembly's own config file, so this pins its enabled display names
            // and their order.
            Assert.Equal(new[] { "Legacy", "Upscaled" },
                ConfigurationService.EnabledVariantTypes().Select(o => o.Display));
        }

        [Fact]
        public void VariantTypeIsWrittenBackAndMissingKeysReadEmpty()
        {
            try
            {
                ConfigurationService.VariantType = "upscaled";
                // Reloading after each write makes the next read load the saved file rather than a
                // cached copy.
                Settings.Reload();
                Assert.Equal("upscaled", ConfigurationService.VariantType);
                ConfigurationService.VariantType = null;
                Settings.Reload();
                Assert.Equal("", ConfigurationService.VariantType);

                Settings.Set("bucketUploadPrefix", null);
                Settings.Set("chunkedPrinting", null);
                Settings.Set("devMode", null);
                // With these keys removed, the prefix reads empty, chunked printing defaults to on
                // and dev mode to off.
                Assert.Equal("", ConfigurationService.BucketUploadPrefix);
                Assert.True(ConfigurationService.ChunkedPrinting);
                Assert.False(ConfigurationService.DevMode);
            }
            finally
            {
                // Restores the values other tests depend on, such as chunkedPrinting staying on
                // for the chunked job sheets that JobLoaderTests expects.
                Settings.Set("variantType", "batch");
                Settings.Set("bucketUploadPrefix", "cuts/");
                Settings.Set("chunkedPrinting", "true");
                Settings.Set("devMode", "false");
            }
        }
    }
}
