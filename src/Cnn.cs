/*
 * Reads the pull interface address, key, day range and database connection string from appSettings
 * once, when the static fields initialize, and provides the logging helpers. GetWebSettings backs
 * every setting and turns a missing key or read error into an empty string, so callers see ""
 * instead of an exception. SaveLog and SaveLogPush append a timestamped block to a daily log file
 * and then insert the same URL, request and response as a row through Cnn_Data, using
 * MySQLContionString. LogInfo only writes the file. Each logging method catches its own
 * exceptions, so a failed log write does not reach the caller.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace PullRecord
{
    public class Cnn
    {
        #region 属性
        /// <summary>
        /// app.config配置文件中配置的接口地址
        /// </summary>
        public static string InterfaceUrl = GetWebSettings("PullInterfaceUrl");

        /// <summary>
        /// 接口密钥
        /// </summary>
        public static string PullInterfaceKey = GetWebSettings("PullInterfaceKey");

        /// <summary>
        /// 拉取时间范围（单位：日）
        /// </summary>
        public static string PullDay = (string.IsNullOrEmpty(GetWebSettings("PullDay")) == true) ? "1" : GetWebSettings("PullDay") ;

        /// <summary>
        /// 数据库连接常量
        /// </summary>
        public static string MySQLContionString = GetWebSettings("PullSQLContionString");


        /// <summary>
        /// 是否生成接口日志，1是0否
        /// </summary>
        public static Int32 IsLog = 1;

        /// <summary>
        /// 日志地址
        /// </summary>
        public static string logStr = @"C:\ERP_logFils";
        #endregion

        #region 辅助方法
        /// <summary>
        /// Web.config文件中单个AppSetting的值
        /// </summary>
        /// <param name="Key">要获取值的项的Key</param>
        /// <returns>项的Key取得的值</returns>
        private static string GetWebSettings(string Key)
        {
            string Text = "";
            try
            {
                // GetValue throws when the key is absent, so the catch turns that into an empty
                // string; Text.GetType() asks for the value as a string.
                AppSettingsReader ar = new AppSettingsReader();
                Text = Convert.ToString(ar.GetValue(Key, Text.GetType()));
            }
            catch
            {
                Text = "";
            }
            return Text;
        }
        #endregion

        #region 保存日志
        public static void SaveLog(string request, string response,string url)
        {
            try
            {
                // The yyyy-MM-dd date names the file, so all calls on the same day append to one
                // file.
                string nowtime = DateTime.Now.ToString("yyyy-MM-dd");
                string path = AppDomain.CurrentDomain.BaseDirectory + @"\Log\" + nowtime + ".log";
                string path_ = System.IO.Path.GetDirectoryName(path);
                // The folder is created on first use; CreateDirectory also creates any missing
                // parent folders.
                if (!Directory.Exists(path_))
                    Directory.CreateDirectory(path_);

                // Append mode creates the file if absent and writes at its end;
                // FileShare.ReadWrite lets other handles read or write the same file while this
                // one is open, so overlapping calls do not fail on a sharing lock.
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormat("{0}:\n{1}\n\r\n", "URL", url);
                    // Null or empty request and response sections are left out, while the URL line
                    // is always written.
                    if (!string.IsNullOrEmpty(request))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string newinfo = builder.ToString();
                    // Index 1 is the timestamp and index 0 the assembled sections, so the header
                    // line carries the time and the sections follow it.
                    string inser = string.Format("\r\n---------------------CS时间:{1}-------------------------\r\n{0}\r\n", newinfo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Encoding.Default depends on the runtime and machine, so anyone reading the
                    // file must use the same encoding to see the Chinese header correctly.
                    byte[] byt = System.Text.Encoding.Default.GetBytes(inser);
                    fs.Write(byt, 0, byt.Length);
                    fs.Close();
                }


                // NEWID() and GETDATE() are filled in by the server and this overload stores an
                // empty Message; because the insert follows the file write in the same try, a
                // failed file write also skips the database row.
                string sql = @"INSERT INTO dbo.Tb_HR_ZKTecoAttendanceLog
	                    (ID,AddTime,InterfaceUrl,Request,response,Message)
	                    VALUES
	                    (NEWID(),GETDATE(),@url,@request,@response,'')";
                Cnn_Data cd = new Cnn_Data(Cnn.MySQLContionString);
                // New SqlParameter objects are built on every call because a parameter can belong
                // to only one command; null arguments become empty strings, so these columns never
                // receive NULL from here.
                cd.Execute(sql, new SqlParameter[]
                {
                    new SqlParameter("@url", url ?? string.Empty),
                    new SqlParameter("@request", request ?? string.Empty),
                    new SqlParameter("@response", response ?? string.Empty)
                });
            }
            catch (Exception e)
            {

            }
        }
        #endregion

        #region 保存日志
        /// <summary>
        /// Same flow as the overload above, but the file goes under logStr\WorkAttendanceLog and
        /// Message is both printed in the file and stored in the Message column.
        /// </summary>
        public static void SaveLog(string request, string response,string Message,string url)
        {
            try
            {
                string nowtime = DateTime.Now.ToString("yyyy-MM-dd");
                string path = string.Format(@"{0}\{1}\{2}.log", logStr, "WorkAttendanceLog", string.Format("{0}", nowtime));
                string path_ = System.IO.Path.GetDirectoryName(path);
                if (!Directory.Exists(path_))
                    Directory.CreateDirectory(path_);

                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormat("{0}:\n{1}\n\r\n", "URL", url);
                    if (!string.IsNullOrEmpty(request))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string newinfo = builder.ToString();
                    // The argument order differs from the other overload: {2} is the timestamp,
                    // {1} the sections and {0} the Message, which is printed after them.
                    string inser = string.Format("\r\n-----------------------CS时间:{2}-----------------------\n\r\n{1}\r\nMessage:{0}\r\n", Message, newinfo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    byte[] byt = System.Text.Encoding.Default.GetBytes(inser);
                    fs.Write(byt, 0, byt.Length);
                    fs.Close();
                }


                string sql = @"INSERT INTO dbo.Tb_HR_ZKTecoAttendanceLog
	                    (ID,AddTime,InterfaceUrl,Request,response,Message)
	                    VALUES
	                    (NEWID(),GETDATE(),@url,@request,@response,@message)";

                Cnn_Data cd = new Cnn_Data(Cnn.MySQLContionString);
                cd.Execute(sql, new SqlParameter[]
                {
                    new SqlParameter("@url", url ?? string.Empty),
                    new SqlParameter("@request", request ?? string.Empty),
                    new SqlParameter("@response", response ?? string.Empty),
                    new SqlParameter("@message", Message ?? string.Empty)
                });
            }
            catch (Exception e)
            {

            }
        }
        #endregion

        #region 保存日志
        /// <summary>
        /// Writes the same file block and database row as the four-argument SaveLog; the two differ
        /// only by name.
        /// </summary>
        public static void SaveLogPush(string request, string response, string Message,string url)
        {
            try
            {
                string nowtime = DateTime.Now.ToString("yyyy-MM-dd");
                string path = string.Format(@"{0}\{1}\{2}.log", logStr, "WorkAttendanceLog", string.Format("{0}", nowtime));
                string path_ = System.IO.Path.GetDirectoryName(path);
                if (!Directory.Exists(path_))
                    Directory.CreateDirectory(path_);

                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormat("{0}:\n{1}\n\r\n", "URL", url);
                    if (!string.IsNullOrEmpty(request))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string newinfo = builder.ToString();
                    string inser = string.Format("\r\n-----------------------CS时间:{2}-----------------------\n\r\n{1}\r\nMessage:{0}\r\n", Message, newinfo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    byte[] byt = System.Text.Encoding.Default.GetBytes(inser);
                    fs.Write(byt, 0, byt.Length);
                    fs.Close();
                }


                string sql = @"INSERT INTO dbo.Tb_HR_ZKTecoAttendanceLog
	                    (ID,AddTime,InterfaceUrl,Request,response,Message)
	                    VALUES
	                    (NEWID(),GETDATE(),@url,@request,@response,@message)";

                Cnn_Data cd = new Cnn_Data(Cnn.MySQLContionString);
                cd.Execute(sql, new SqlParameter[]
                {
                    new SqlParameter("@url", url ?? string.Empty),
                    new SqlParameter("@request", request ?? string.Empty),
                    new SqlParameter("@response", response ?? string.Empty),
                    new SqlParameter("@message", Message ?? string.Empty)
                });
            }
            catch (Exception e)
            {

            }
        }
        #endregion

        #region 写日志记录
        /// <summary>
        /// 写日志记录
        /// </summary>
        /// <param name="msg"></param>
        public static void LogInfo(string msg,string request = "", string response = "", string fileName = "",string url="")
        {
            try
            {
                string nowtime = DateTime.Now.ToString("yyyy-MM-dd");
                // fileName picks the subfolder under logStr, e.g. "Pull" gives logStr\Pull\
                // followed by the date and .log.
                string path = string.Format(@"{0}\{1}\{2}.log", logStr, fileName, string.Format("{0}", nowtime));
                string path_ = System.IO.Path.GetDirectoryName(path);
                if (!Directory.Exists(path_))
                    Directory.CreateDirectory(path_);

                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StringBuilder builder = new StringBuilder();
                    // Unlike SaveLog, the URL label is lowercase and no database row is written,
                    // so this works even when the connection string is missing.
                    builder.AppendFormat("{0}:\n{1}\n\r\n", "url", url);
                    if (!string.IsNullOrEmpty(request))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Request", request);
                    if (!string.IsNullOrEmpty(response))
                        builder.AppendFormat("{0}:\n{1}\n\r\n", "Response", response);
                    string newinfo = builder.ToString();
                    string inser = string.Format("\r\n-----------------------CS时间:{2}-----------------------\n\r\n{1}\r\nMessage:{0}\r\n", msg, newinfo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    byte[] byt = System.Text.Encoding.Default.GetBytes(inser);
                    fs.Write(byt, 0, byt.Length);
                    fs.Close();
                }
            }            
            catch(Exception e)
            {

            }
        }
        #endregion
    }
}
