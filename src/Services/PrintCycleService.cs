/*
 * Groups queued gang sheets into print cycles. Sheets are grouped by order and chunk when printing
 * by order, by job and chunk for job work or multi_print batches, and otherwise by chunk alone.
 * All three methods check these rules in the same order, order first, so the current cycle, the
 * cycle count and the removal of a cycle agree with one another.
 */
using System.Collections.Generic;
using System.Linq;
using Models;

namespace Services
{
    public static class PrintCycleService
    {
        public static List<GangSheet> CurrentCycleSheets(Queue<GangSheet> queue, string work_type,
            bool print_by_order, string batch_print_type)
        {
            if (queue == null || queue.Count == 0) return new List<GangSheet>();
            // The head of the queue defines the current cycle. Matching sheets are collected from
            // anywhere in the queue, not only from a run that starts at the head.
            var head = queue.First();
            if (GroupsByOrder(work_type, print_by_order))
                return queue.Where(g => g.order_id == head.order_id && g.chunk == head.chunk).ToList();
            if (GroupsByJob(work_type, batch_print_type))
                return queue.Where(g => g.job_id == head.job_id && g.chunk == head.chunk).ToList();
            return queue.Where(g => g.chunk == head.chunk).ToList();
        }

        /// <summary>
        /// For example, sheets (order 1, chunk 1), (order 1, chunk 2) and (order 2, chunk 1) give 3
        /// cycles when grouped by order, but only 2 when grouped by chunk alone.
        /// </summary>
        public static int TotalCycles(Queue<GangSheet> queue, string work_type, bool print_by_order, string batch_print_type)
        {
            if (queue == null || queue.Count == 0) return 0;
            if (GroupsByOrder(work_type, print_by_order))
                return queue.Select(g => new { g.order_id, g.chunk }).Distinct().Count();
            if (GroupsByJob(work_type, batch_print_type))
                return queue.Select(g => new { g.job_id, g.chunk }).Distinct().Count();
            return queue.Select(g => g.chunk).Distinct().Count();
        }

        /// <summary>
        /// Builds a new queue without any sheet of finished's cycle and keeps the other sheets in
        /// their original order. A null or empty queue is returned as it is.
        /// </summary>
        public static Queue<GangSheet> WithoutCycle(Queue<GangSheet> queue, GangSheet finished,
            string work_type, bool print_by_order, string batch_print_type)
        {
            if (queue == null || queue.Count == 0) return queue;
            if (GroupsByOrder(work_type, print_by_order))
                return new Queue<GangSheet>(queue.Where(g => !(g.order_id == finished.order_id && g.chunk == finished.chunk)));
            if (GroupsByJob(work_type, batch_print_type))
                return new Queue<GangSheet>(queue.Where(g => !(g.job_id == finished.job_id && g.chunk == finished.chunk)));
            return new Queue<GangSheet>(queue.Where(g => g.chunk != finished.chunk));
        }

        /// <summary>
        /// This is decided from the head sheet only; a chunk_count of 1, the default, means the
        /// sheet is not chunked.
        /// </summary>
        public static bool IsChunked(Queue<GangSheet> queue) =>
            queue != null && queue.Count > 0 && queue.First().chunk_count > 1;

        private static bool GroupsByOrder(string workType, bool printByOrder) =>
            workType == "order" || printByOrder;

        /// <summary>
        /// This is checked only after GroupsByOrder, so a job work type with print_by_order set
        /// still groups by order.
        /// </summary>
        private static bool GroupsByJob(string workType, string batchPrintType) =>
            workType == "job" || batchPrintType == "multi_print";
    }
}
