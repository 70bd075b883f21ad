/*
 * Compares the object listing in tools/ceph.log, next to the executable, with the fileEntity_id
 * values in the dms_fileentityinfo table, and reports listed objects that have no matching id.
 * Main waits for Enter, then ReadFile streams ceph.log, parses each line with Build and passes
 * batches of 500 to ContrastEntityId. ContrastEntityId queries which names exist as ids and
 * appends the rest to tools/excepCeph.txt. The static byte counters build up across batches and
 * are printed by Main in gigabytes after reading ends. Other readers load tab-separated text files
 * into lists, which ContrastFileName matches in memory.
 */
using EntityContrast.Helper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EntityContrast
{
    class Program
    {
        /// <summary>
        /// Byte totals shared across batches. nonContrastSize holds unmatched objects,
        /// multipartres2Size the unmatched ones whose name contains "_multipart", otherSize the
        /// remainder, and SumSize every parsed line.
        /// </summary>
        public static long nonContrastSize = 0;
        public static long multipartres2Size = 0;
        public static long otherSize = 0;
        public static long SumSize = 0;
        static void Main(string[] args)
        {
            Console.WriteLine("输入回车开始执行");
            // Nothing is read from disk or the database until Enter is pressed.
            Console.ReadLine();
            ReadFile();
            // Dividing by 1024 three times in decimal gives gigabytes with a fraction kept; for
            // example, 1610612736 bytes gives 1.5.
            decimal multipartres2 = multipartres2Size == 0 ? 0 : ((decimal)multipartres2Size / 1024 / 1024 / 1024);
            decimal other = otherSize == 0 ? 0 : ((decimal)otherSize/ 1024 / 1024 / 1024);
            // Dividing by 1024.0 makes this a floating-point division, so a total under 1073741824
            // bytes still shows its fraction instead of 0.
            Console.WriteLine($"ceph.log中总大小 单位（G）：{SumSize / 1024.0 / 1024 / 1024} ");
            LogHelper.WritterLog($"ceph.log中总大小 单位（G）：{SumSize / 1024.0 / 1024 / 1024} ", "console");
            Console.WriteLine($"差异文件大小 单位（G）：{nonContrastSize / 1024.0 / 1024 / 1024}  ");
            LogHelper.WritterLog($"差异文件大小 单位（G）：{nonContrastSize / 1024.0 / 1024 / 1024} ", "console");
            Console.WriteLine($"分片文件大小 单位（G）：{multipartres2} ");
            LogHelper.WritterLog($"分片文件大小 单位（G）：{multipartres2} ", "console");
            Console.WriteLine($"其他文件大小 单位（G）：{other}");
            LogHelper.WritterLog($"其他文件大小 单位（G）：{other} ", "console");
            // Keeps the console window open until Enter is pressed after the totals are printed.
            Console.ReadLine();
        }
        public static List<DbFileEntity> ReadDbFileEntity()
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Input files are found relative to the assembly's location, whereas LogHelper writes
            // relative to the current working directory.
            var path = Path.Combine(exeDir, "tools", "dbfileentityInfo.txt");
            List<DbFileEntity> dbFileEntityInfos = new List<DbFileEntity>();
            using (StreamReader sr = new StreamReader(path))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    DbFileEntity dbFileEntity = BuildDbFile(line);
                    dbFileEntityInfos.Add(dbFileEntity);
                }
            }
            return dbFileEntityInfos;
        }
        public static DbFileEntity BuildDbFile(string line)
        {
            // Each line must hold id, creation time and size, separated by tabs. A short line or
            // an unparseable time or size throws, and the exception passes out of
            // ReadDbFileEntity.
            var infos = line.Split("\t");
            return new DbFileEntity()
            {
                CreateTime = Convert.ToDateTime(infos[1]),
                fileEntity_id = infos[0],
                Size = long.Parse(infos[2])
            };
        }
        public static List<string> ReadContainsCeph()
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(exeDir, "tools", "ContainsCeph.txt");
            List<string> dbFileEntityInfos = new List<string>();
            using (StreamReader sr = new StreamReader(path))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    dbFileEntityInfos.Add(line);
                }
            }
            return dbFileEntityInfos;
        }
        public static List<FileInfoData> AllCeph()
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(exeDir, "tools", "ceph.log");
            List<FileInfoData> cephFileInfos = new List<FileInfoData>();
            using (StreamReader sr = new StreamReader(path))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    FileInfoData cephFile = Build(line);
                    cephFileInfos.Add(cephFile);
                }
            }
            return cephFileInfos;
        }
        public static List<FileInfoData> IntervalCeph()
        {
            var cephAll = AllCeph();
            var count = cephAll.Count();
            // The long division truncates, so a total under 1073741824 bytes prints as 0.
            long size = cephAll.Sum(x => x.Size) / 1024 / 1024 / 1024;
            Console.WriteLine($"输出 存储中合计大小：{size} 单位（G）");
            return cephAll;
        }
        /// <summary>
        /// Splits the database entries by whether their id appears among the ceph.log names, and
        /// the ceph.log objects by whether their name appears among the database ids, then counts
        /// and sums each group. List.Contains scans the whole list for every item, so the cost
        /// grows with the product of the two list sizes.
        /// </summary>
        public static void ContrastFileName()
        {
            var readAll = ReadDbFileEntity();
            var count1 = readAll.Count();
            long size1 = readAll.Sum(x => x.Size) / 1024 / 1024 / 1024;

            var readFileIds = ReadContainsCeph();
            List<FileInfoData> cephAll = IntervalCeph();
            var allCephListFileIds = cephAll.Select(x => x.Name).ToList();


            List<DbFileEntity> nores3 = new List<DbFileEntity>();
            List<DbFileEntity> noCephList = new List<DbFileEntity>();
            readAll.ForEach(o =>
            {
                if (allCephListFileIds.Contains(o.fileEntity_id))
                {
                    nores3.Add(o);
                }
                else
                {
                    noCephList.Add(o);
                }
            });
            var noCephEntityId = noCephList.Select(x => x.fileEntity_id).ToList();
            // Produces a quoted, comma-separated list; for example, ids a and b give 'a','b'.
            var noCephEntityIdFormat = string.Join(",", noCephEntityId.Select(x => "'" + x + "'"));

            var noCephCount = noCephList.Count();
            double noCephListSize = noCephList.Sum(x => x.Size)  / 1024.0 / 1024/ 1024 ;

            var readEntityIds = readAll.Select(o => o.fileEntity_id).ToList();

            List<FileInfoData> res1 = new List<FileInfoData>();
            List<FileInfoData> res2 = new List<FileInfoData>();
            cephAll.ForEach(x =>
            {
                if (readEntityIds.Contains(x.Name))
                {
                    res1.Add(x);
                }
                else
                {
                    res2.Add(x);
                }
            });
            var count = res1.Count();
            long size = res1.Sum(x => x.Size) / 1024 / 1024 / 1024;

            var count2 = res2.Count();
            var multipartCount = res2.Where(x => x.Name.Contains("_multipart")).Count();
            double multipartSize = res2.Where(x => x.Name.Contains("_multipart")).Sum(x => x.Size)/ 1024.0 / 1024 / 1024;
            double size2 = res2.Sum(x => x.Size) / 1024.0 / 1024 / 1024;
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var logpath = Path.Combine(exeDir, "tools", "ceph.log");

            List<FileInfoData> multipartList = new List<FileInfoData>();
            List<string> multipartIds = new List<string>();
            res2.ForEach(x =>
            {
                // For a name containing "_multipart_", the id is the text between that marker and
                // the next dot; for example, "x_multipart_abc.2" gives "abc". Other names are used
                // whole.
                if (x.Name.Contains("_multipart_"))
                {
                    multipartList.Add(x);
                    multipartIds.Add(x.Name.Split("_multipart_")[1].Split(".")[0]);
                }
                else
                {
                    multipartList.Add(x);
                    multipartIds.Add(x.Name);

                }
            });
        }

        public static void ReadFile()
        {

            Console.WriteLine($"处理中...");
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var cephFilepath = Path.Combine(exeDir, "tools", "ceph.log");//输入文件
            var excepCephFilePath = Path.Combine(exeDir, "tools", "excepCeph.txt");//输出文件

            List<FileInfoData> cephFileInfos = new List<FileInfoData>();
            // The file is streamed, so at most 500 parsed entries are held in memory at once.
            using (StreamReader sr = new StreamReader(cephFilepath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    try
                    {
                        // A line without a tab does not throw here. It yields an entry with an
                        // empty name and size 0, which is still added to the batch.
                        FileInfoData cephFile = Build(line);
                        cephFileInfos.Add(cephFile);
                    }
                    catch (Exception)
                    {
                        // A line that fails to parse is reported and skipped, so its size never
                        // reaches SumSize.
                        Console.WriteLine("line 解析失败");
                        continue;
                    }
                    // The batch is processed and cleared at 500 entries, so the same list is
                    // reused for the next batch.
                    if (cephFileInfos.Count == 500)
                    {
                        ContrastEntityId(cephFileInfos, excepCephFilePath);
                        Console.WriteLine($"每次读取数据500完成");
                        cephFileInfos.Clear();
                    }
                }
            }
            // Handles the last 0 to 499 entries left after the end of the file. An empty batch
            // returns straight away inside ContrastEntityId.
            ContrastEntityId(cephFileInfos, excepCephFilePath);
            Console.WriteLine("对比结束,异常数据所在位置 " + excepCephFilePath);
            Console.WriteLine("回车键输出合计大小");
            Console.ReadLine();
        }
    

        public static void ContrastEntityId(List<FileInfoData> takeList, string excepCephFilePath)
        {
            // Added before the empty check; the sum of an empty batch is 0, so the order does not
            // change SumSize.
            SumSize += takeList.Sum(x => x.Size);
            if (takeList.Count == 0)
            {
                return;
            }
            // One named parameter per name keeps the values out of the SQL text; for example,
            // three entries give the placeholder list "@p0,@p1,@p2".
            var parameters = takeList.Select((x, i) => new MySqlParameter("@p" + i, x.Name)).ToList();
            var fileNamesFormat = string.Join(",", parameters.Select(x => x.ParameterName));

            string sql = "select fileEntity_id from dms_fileentityinfo df   where  fileEntity_id  in (" + fileNamesFormat + ")";

            // GetList maps the selected fileEntity_id column onto FileEntityId by that exact
            // property name.
            var execEntityNames = new MysqlHelper().GetList<FileEntityId>(sql, parameters);
            // Except keeps the batch names the query did not return, and also collapses duplicate
            // names into one.
            var nonContrastNames = takeList.Select(x => x.Name).Except(execEntityNames.Select(x => x.fileEntity_id)).ToList();
            if (nonContrastNames.Count > 0)
            {
                try
                {
                    // The filter runs over takeList, so duplicate unmatched entries are all kept.
                    // The deferred query is re-evaluated by each Select and Sum below.
                    var nonContrastList = takeList.Where(x => nonContrastNames.Contains(x.Name));
                    var result = nonContrastList.Select(x => $"name: {x.Name}\tsize: {x.Size}\tmtime: {x.Mtime?.ToString("yyyy-MM-dd HH:mm:ss.fffff")}");
                    var nonContrastListSize = nonContrastList.Sum(x => x.Size) ;
                    nonContrastSize += nonContrastListSize;
                    var multipart = nonContrastList.Where(x => x.Name.Contains("_multipart")).Sum(x => x.Size);
                    multipartres2Size += multipart;
                    double multipartres2= multipart==0? 0: (multipart/1024.0 / 1024/ 1024) ;
                    // Because others is the unmatched total minus the multipart part,
                    // nonContrastSize always equals multipartres2Size plus otherSize.
                    var others = nonContrastListSize - multipart;
                    otherSize += others;
                    double other = others == 0? 0: (others/1024.0 / 1024 / 1024);
                    LogHelper.WritterLog($"当前批次：(单位:G)差异文件大小：{nonContrastListSize / 1024.0 / 1024 / 1024}  分片文件大小：{multipartres2}   其他文件大小为：{other}", "console");
                    Console.WriteLine($"当前批次：(单位:G),差异文件大小：{nonContrastListSize / 1024.0 / 1024 / 1024}  分片文件大小：{multipartres2}   其他文件大小为：{other}");
                    // AppendAllLines creates the file if it is missing. Nothing here empties it,
                    // so lines from earlier runs remain.
                    File.AppendAllLines(excepCephFilePath, result);
                }
                catch (Exception ex)
                {
                    // The counters were already updated above, so totals still include a batch
                    // whose lines could not be written.
                    LogHelper.WritterLog("无法追加文本到文件。原因：" + ex.Message, "console");
                    Console.WriteLine("无法追加文本到文件。原因：" + ex.Message);
                }
            }

        }


        public static string BuildEntityId(string line)
        {
            // The lazy group stops at the whitespace before "size:"; for example, "name: a
            // b\tsize: 5" yields "a b". A line with no match returns an empty string.
            Regex regex = new Regex(@"name: (.+?)\s+size:");
            Match match = regex.Match(line);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return "";
        }
        /// <summary>
        /// Expects "name: x\tsize: n\tmtime: date time" split by tabs; the time is rebuilt by joining
        /// colon pieces 1 to 3 with ':' because the label and the clock both contain colons.
        /// </summary>
        public static FileInfoData Build(string input)
        {

            string[] parts = input.Split('\t');
            string name = "";
            DateTime? time = null;
            long size = 0;
            // A line with no tab yields an empty name, size 0 and null time. A line with only two
            // parts throws at parts[2].
            if (parts.Length > 1)
            {
                // The name is only the text between the first and second colon, so a name
                // containing ':' is cut short at that colon.
                name = parts[0].Split(':')[1].Trim();
                // long.Parse accepts the leading space left after the colon, so " 1024" gives
                // 1024.
                size = long.Parse(parts[1].Split(':')[1]);
                // "mtime: D HH:mm:ss.f" splits into the label, " D HH", "mm" and "ss.f". These are
                // rejoined as " D HH:mm:ss.f" before conversion.
                var timeInfos = parts[2].Split(':');
                time = Convert.ToDateTime(timeInfos[1] + ":" + timeInfos[2] + ":" + timeInfos[3]);
            }
            return new FileInfoData() { Name = name, Size = size, Mtime = time };
        }
    }
    /// <summary>
    /// One line of tools/dbfileentityInfo.txt as parsed by BuildDbFile.
    /// </summary>
    public class DbFileEntity
    {
        public string fileEntity_id { get; set; }
        public DateTime CreateTime { get; set; }
        public long Size { get; set; }
    }
    /// <summary>
    /// One ceph.log line as parsed by Build; Mtime is null when the line had no tab.
    /// </summary>
    public class FileInfoData
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime? Mtime { get; set; }
    }
    public class FileEntityId
    {
        /// <summary>
        /// The property name must equal the selected column name for GetList's JSON mapping to fill
        /// it.
        /// </summary>
        public string fileEntity_id { get; set; }
    }
}
