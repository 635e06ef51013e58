/*
 * Tests Cnn's settings read from the app config and its three logging calls. Each test gets a new
 * temporary folder as logStr, logs under a URL made unique by a Guid, then checks today's log file
 * text. LogRows and AssertRow check the matching row in dbo.Tb_HR_ZKTecoAttendanceLog, which has
 * to exist exactly once, or not at all for LogInfo.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace PullRecord.Tests
{
    public class CnnTests
    {
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

        public CnnTests()
        {
            // The constructor runs before every test, so no test reads log text written by
            // another.
            Cnn.logStr = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ERP_logFils");
        }

        /// <summary>
        /// 日志表中该地址的行
        /// </summary>
        private static DataRowCollection LogRows(string url)
        {
            return new Cnn_Data(Cnn.MySQLContionString)
                .GetDataSet($"SELECT * FROM dbo.Tb_HR_ZKTecoAttendanceLog WHERE InterfaceUrl = N'{url}'").Tables[0].Rows;
        }

        private static void AssertRow(string url, string message)
        {
            // Exactly one row must match the URL; its ID must be a Guid and its AddTime within the
            // last minute.
            DataRow row = (DataRow)Assert.Single(LogRows(url));
            Assert.Equal(new object[] { "请求", "应答", message }, new[] { row["Request"], row["response"], row["Message"] });
            Assert.IsType<Guid>(row["ID"]);
            Assert.True(DateTime.Now - (DateTime)row["AddTime"] < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ReadsSettingsFromAppConfig()
        {
            Assert.Equal("http://localhost/iclock/api", Cnn.InterfaceUrl);
            Assert.Equal("test-key", Cnn.PullInterfaceKey);
            Assert.Equal("1", Cnn.PullDay);
            Assert.StartsWith("Data Source=127.0.0.1,1433;", Cnn.MySQLContionString);
        }

        [Fact]
        public void SaveLogWritesBaseDirectoryLogAndRow()
        {
            // The Guid keeps the row lookup unique, because the log table is never cleared between
            // runs.
            string url = "http://localhost/" + Guid.NewGuid();
            Cnn.SaveLog("请求", "应答", url);
            // The overload without a message writes under the base directory's Log folder, not
            // under logStr.
            string text = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"\Log\" + Today + ".log");
            Assert.Contains($"URL:\n{url}\n\r\nRequest:\n请求\n\r\nResponse:\n应答\n\r\n", text);
            AssertRow(url, "");
        }

        [Fact]
        public void SaveLogAndSaveLogPushWriteMessageToFileAndRow()
        {
            string pull = "http://localhost/pull/" + Guid.NewGuid(), push = "http://localhost/push/" + Guid.NewGuid();
            Cnn.SaveLog("请求", "应答", "拉取成功", pull);
            Cnn.SaveLogPush("请求", "应答", "推送成功", push);
            string text = File.ReadAllText(string.Format(@"{0}\{1}\{2}.log", Cnn.logStr, "WorkAttendanceLog", Today));
            // With a message, a Message line follows an extra blank line; pull and push entries
            // share the WorkAttendanceLog file.
            Assert.Contains($"URL:\n{pull}\n\r\nRequest:\n请求\n\r\nResponse:\n应答\n\r\n\r\nMessage:拉取成功\r\n", text);
            Assert.Contains($"URL:\n{push}\n\r\nRequest:\n请求\n\r\nResponse:\n应答\n\r\n\r\nMessage:推送成功\r\n", text);
            AssertRow(pull, "拉取成功");
            AssertRow(push, "推送成功");
        }

        [Fact]
        public void LogInfoWritesNamedFileOnly()
        {
            string url = "http://localhost/info/" + Guid.NewGuid();
            Cnn.LogInfo("信息", "请求", "", "InfoLog", url);
            string text = File.ReadAllText(string.Format(@"{0}\{1}\{2}.log", Cnn.logStr, "InfoLog", Today));
            // With an empty third argument the entry has no Response section, starts with a
            // lowercase url label, and writes no database row.
            Assert.Contains($"url:\n{url}\n\r\nRequest:\n请求\n\r\n\r\nMessage:信息\r\n", text);
            Assert.DoesNotContain("Response:", text);
            Assert.Empty(LogRows(url));
        }
    }
}
