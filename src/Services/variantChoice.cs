/*
 * Maps the variant picked in the UI and the batch's own variant to the value actually used, with
 * null and "legacy" both turned into an empty string.
 */
namespace Services
{
    public static class VariantChoice
    {
        public const string BatchDefault = "batch";

        public static string FromTurbine(string variant_type) =>
            variant_type == null || variant_type == "legacy" ? "" : variant_type;

        /// <summary>
        /// Scheduled loads always follow the batch's variant, whatever is selected.
        /// </summary>
        public static string Effective(string selected, string batch_variant_type, bool scheduled) =>
            scheduled || selected == BatchDefault ? FromTurbine(batch_variant_type) : selected ?? "";

        public static string ForOrderOrJob(string selected) => selected == BatchDefault ? "" : selected ?? "";
    }
}
