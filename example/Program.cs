/*
 * Prints the four settings Cnn exposes and points Cnn's log folder at a temporary directory. It
 * then writes one info entry, one pull entry and one push entry through Cnn, and prints the paths
 * where today's info log and the shared pull and push log are expected.
 */
using System;
using System.IO;

namespace PullRecord.Example
{
    /// <summary>
    /// 示例：打印 Cnn 读到的设置，经 Cnn 写信息日志、拉取日志与推送日志
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            Console.WriteLine("PullInterfaceUrl:     " + Cnn.InterfaceUrl);
            Console.WriteLine("PullInterfaceKey:     " + Cnn.PullInterfaceKey);
            Console.WriteLine("PullDay:              " + Cnn.PullDay);
            Console.WriteLine("PullSQLContionString: " + Cnn.MySQLContionString);

            // Set before any logging call so that all three entries land under this folder and not
            // wherever logStr pointed before.
            Cnn.logStr = Path.Combine(Path.GetTempPath(), "PullRecordExample", "ERP_logFils");
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            Cnn.LogInfo("开始拉取考勤记录", "", "", "Info", Cnn.InterfaceUrl);
            Cnn.SaveLog("{\"key\":\"" + Cnn.PullInterfaceKey + "\"}", "{\"ret\":0}", "拉取成功", Cnn.InterfaceUrl);
            Cnn.SaveLogPush("{\"pin\":\"1001\"}", "{\"ret\":0}", "推送成功", Cnn.InterfaceUrl);

            // The backslash format is the same one the tests read back, with the log type as the
            // folder name and the date as the file name.
            Console.WriteLine("info log:             " + string.Format(@"{0}\{1}\{2}.log", Cnn.logStr, "Info", day));
            Console.WriteLine("pull and push log:    " + string.Format(@"{0}\{1}\{2}.log", Cnn.logStr, "WorkAttendanceLog", day));
        }
    }
}
