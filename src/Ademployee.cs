/*
 * Holds an employee's pin, name, deptnumber and msg, with ret defaulting to 1.
 */
namespace PullRecord
{
    public class Ademployee
    {
        public string pin { get; set; }
        public string name { get; set; }
        public string deptnumber { get; set; }
        public string msg { get; set; }
        public int ret { get; set; } = 1;


    }
}
