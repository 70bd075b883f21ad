/*
 * Runs the built program as a child process on a generated listing and a real MySQL table, then
 * checks which names it reports and the size totals it prints and logs; Insert seeds rows, Run
 * writes the listing and answers prompts, Reported and HasTotals read results back.
 */
using EntityContrast.Helper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EntityContrast.Tests
{
    /// <summary>
    /// Runs the built program as its own process beside the test, on a tools/ceph.log written here,
    /// against the database that appsettings.json names (start-db.sh gives it).
    /// </summary>
    public class ContrastJobTests
    {
        const long G = 1024L * 1024 * 1024;
        static readonly string Tools = Path.Combine(AppContext.BaseDirectory, "tools");
        /// <summary>
        /// A fresh prefix per test run keeps these rows and names apart from rows left by earlier
        /// runs.
        /// </summary>
        static readonly string Prefix = Guid.NewGuid().ToString("N");

        static string Line(string name, long size) => $"name: {name}\tsize: {size}\tmtime: 2024-01-02 03:04:05";

        static void Insert(params string[] names)
        {
            using (var conn = new MySqlConnection(AppConfigService.ConnectionString))
            {
                conn.Open();
                foreach (var name in names)
                {
                    // Each name becomes one row keyed by fileEntity_id.
                    using (var cmd = new MySqlCommand("insert into dms_fileentityinfo (fileEntity_id) values (@id)", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", name);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>Runs the program on the given listing with every Enter answered; returns what it
        /// printed and its working directory.</summary>
        static (string Output, string WorkDir) Run(IEnumerable<string> listing)
        {
            File.WriteAllLines(Path.Combine(Tools, "ceph.log"), listing);
            // Removing the previous report means Reported sees only this run's output; File.Delete
            // does nothing if the file is absent.
            File.Delete(Path.Combine(Tools, "excepCeph.txt"));
            var workDir = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EntityContrast.dll"))
            {
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var process = Process.Start(start))
            {
                // Three newlines answer the Enter prompts, and closing input stops the program
                // from waiting for more.
                process.StandardInput.Write("\n\n\n");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, and the run must finish within 60
                // seconds.
                Assert.True(process.WaitForExit(60000));
                return (output, workDir);
            }
        }

        static List<string> Reported() => File.ReadAllLines(Path.Combine(Tools, "excepCeph.txt")).Select(Program.BuildEntityId).ToList();

        static void HasTotals(string text, params string[] totals)
        {
            foreach (var total in totals)
            {
                // Each total must end a line, with only whitespace such as a carriage return after
                // it.
                Assert.Matches(new Regex(Regex.Escape(total) + @"\s*$", RegexOptions.Multiline), text);
            }
        }

        [Fact]
        public void ReportsListedObjectsWithoutRecordAndTotals()
        {
            string known1 = Prefix + "-known1", known2 = Prefix + "-known2", missing = Prefix + "-missing",
                multipart = Prefix + "_multipart_part.1", other = Prefix + "-other";
            Insert(known1, known2);

            var (output, workDir) = Run(new[]
            {
                Line(known1, G), Line(known2, 2 * G), Line(missing, G), Line(multipart, 2 * G),
                "name: bad\tsize: unknown\tmtime: 2024-01-02 03:04:05", Line(other, 4 * G),
            });

            // Only names without a row are reported, in listing order; the unparsable line is
            // skipped and announced instead.
            Assert.Equal(new[] { missing, multipart, other }, Reported());
            Assert.Contains("line 解析失败", output);
            // Valid sizes sum to 1+2+1+2+4 = 10 G; the unrecorded ones give 1+2+4 = 7 G, of which
            // the _multipart_ name is 2 G and the rest 5 G.
            var totals = new[] { "ceph.log中总大小 单位（G）：10", "差异文件大小 单位（G）：7", "分片文件大小 单位（G）：2", "其他文件大小 单位（G）：5" };
            HasTotals(output, totals);
            HasTotals(File.ReadAllText(Path.Combine(workDir, "ErrorLog-lic", DateTime.Now.ToString("yyyyMMdd") + "console.log")), totals);
        }

        [Fact]
        public void ReportsEveryNameAcrossBatchesOf500()
        {
            var names = Enumerable.Range(0, 501).Select(i => Prefix + "-batch" + i).ToList();

            var (output, _) = Run(names.Select(x => Line(x, G)));

            Assert.Equal(names, Reported());
            // 501 names fill one batch of 500 with one left over, so the batch message appears
            // once, yet all 501 names are reported and counted.
            Assert.Single(Regex.Matches(output, "每次读取数据500完成"));
            HasTotals(output, "差异文件大小 单位（G）：501");
        }

        [Fact]
        public void QueriesAgainAfterTheSharedConnectionIsClosed()
        {
            new MysqlHelper().GetConnection();
            MysqlHelper.Dispose();

            // A new helper must still answer a query after the static Dispose closed the shared
            // connection.
            Assert.Equal("1", new MysqlHelper().GetFolderPath("select 1", null));
        }
    }
}
