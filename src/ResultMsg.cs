/*
 * Holds a ret code, a msg text and an errorlist of strings.
 */
namespace PullRecord
{
    public class ResultMsg
    {
        public int ret { get; set; }
        public string msg { get; set; }
        public string[] errorlist { get; set; }
    }
}
