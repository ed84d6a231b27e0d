/*
 * Machine status record with an optional auto-load employee and a list of auto-load time strings;
 * the list starts empty, not null.
 */
using System.Collections.Generic;
using log4net;

namespace Models
{
    public class MachineStatus
    {
        public int id { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public AutoLoadEmployee auto_load_employee { get; set; }
        public List<string> auto_load_times { get; set; } = new List<string>();
    }

    public class AutoLoadEmployee
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
