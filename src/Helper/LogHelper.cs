/*
 * Appends text lines to log files in an ErrorLog-lic folder under the current working directory,
 * with one file per local date and name. WritterLog puts the local time in front of each line,
 * while WritterSql writes the message unchanged. Both share one lock, so calls within this process
 * write one after another.
 */
using System;
using System.IO;

namespace EntityContrast.Helper
{
    public  static class LogHelper
    {
        private static object obj = new object();
        public static void WritterLog(string msg, string name)
        {
            try
            {
                string directory = Directory.GetCurrentDirectory();
                string filePath = Path.Combine(directory, "ErrorLog-lic");

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                // The file name is the date as eight digits followed by the name, so "error" gives
                // yyyyMMdderror.log. A new file starts when the local date changes.
                filePath = Path.Combine(filePath, $"{DateTime.Now.ToString("yyyyMMdd")}{name}.log");
                lock (obj)
                {
                    //保证异步时，先到先写
                    using (StreamWriter sw = new StreamWriter(filePath, true))
                    {
                        sw.WriteLine($"{DateTime.Now.ToString()} {msg}");
                    }
                }


            }
            catch (Exception e)
            {
                // Failures such as a missing permission or a locked file are printed to the
                // console and not rethrown, so logging does not throw to the caller.
                Console.WriteLine($"写文件信息出错,{e.Message}，name:{name},msg:{msg}");
            }

        }

        public static void WritterSql(string msg, string name)
        {
            try
            {
                string directory = Directory.GetCurrentDirectory();
                string filePath = Path.Combine(directory, "ErrorLog-lic");

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                filePath = Path.Combine(filePath, $"{DateTime.Now.ToString("yyyyMMdd")}{name}.log");
                lock (obj)
                {
                    //保证异步时，先到先写
                    using (StreamWriter sw = new StreamWriter(filePath, true))
                    {
                        // Unlike WritterLog, no timestamp is added, so the file holds only the raw
                        // message lines.
                        sw.WriteLine(msg);
                    }
                }


            }
            catch (Exception e)
            {
                Console.WriteLine($"写文件信息出错,{e.Message}，name:{name},msg:{msg}");
            }

        }
    }
}
