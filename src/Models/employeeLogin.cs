/*
 * Result of an employee login: a message, the employee id and the employee name.
 */
using log4net;

namespace Models
{
    public class EmployeeLogin
    {
        public string message { get; set; }
        public int employee_id { get; set; }
        public string employee_name { get; set; }
    }
}
