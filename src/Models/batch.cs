/*
 * Plain data record for a batch: its state, type, print settings, job count, variant and the
 * readiness status of that variant.
 */
using log4net;

namespace Models
{
    public class Batch
    {
        public int id { get; set; }
        public string workflow_state { get; set; }
        public string batch_type { get; set; }
        public string print_type { get; set; }
        public bool print_by_order { get; set; }
        public string decoration_type { get; set; }
        public int jobs_count { get; set; }
        public string variant_type { get; set; }
        public VariantStatus variant_status { get; set; }
        public string assignment_warning { get; set; }
        /// <summary>
        /// Nullable, so a value that is not set stays null instead of 0.
        /// </summary>
        public int? auto_load_batch_limit { get; set; }
    }
}
