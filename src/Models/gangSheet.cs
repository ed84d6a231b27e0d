/*
 * One printable sheet, tied to an order, an item and an optional job, with its file name, URL and
 * chunk position.
 */
using log4net;

namespace Models
{
    public class GangSheet
    {
        public int order_id { get; set; }
        public int item_id { get; set; }
        public int? job_id { get; set; }
        public int account_id { get; set; }
        public string purchase_order { get; set; }
        public int quantity { get; set; }
        public string filename { get; set; }
        public string url { get; set; }
        public string decoration_type { get; set; }
        public string print_type { get; set; }
        /// <summary>
        /// Both values default to 1, which stands for a sheet that is not split into chunks.
        /// </summary>
        public int chunk { get; set; } = 1;
        public int chunk_count { get; set; } = 1;
    }
}
