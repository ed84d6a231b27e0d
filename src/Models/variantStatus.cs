/*
 * Readiness of one variant type: total and ready counts, plus a processing flag.
 */
namespace Models
{
    public class VariantStatus
    {
        public string variant_type { get; set; }
        public int total { get; set; }
        public int ready { get; set; }
        public bool processing { get; set; }
    }
}
