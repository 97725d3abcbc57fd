/*
 * Checks disc information files and the title list export without any server. DiscData goes
 * through Serialize, GetDiscList, Clone and CompareTo, and BatchClass.WriteFile writes the records
 * from MakeRecords as CSV, TSV and XML. Each test works in its own new temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DIGA録画予約アプリ;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Disc information files and the title list files.
    /// </summary>
    public class DataTests
    {
        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// The comma in the first title and the quotes in the second exercise quoting, and only the
        /// first record carries a Status and a Flag.
        /// </summary>
        private static List<RecordData> MakeRecords()
        {
            return new List<RecordData>()
            {
                new RecordData() { No = 1, Date = new DateTime(2026, 11, 1, 19, 0, 0), Station = "地デジ 011", Title = "ニュース, 夜", Length = "01:00", Mode = "DR", Status = "変更に成功しました。", Flag = 1 },
                new RecordData() { No = 2, Date = new DateTime(2026, 11, 2, 20, 30, 0), Station = "BS 101", Title = "映画「\"七人\"」", Length = "02:30", Mode = "HX" },
            };
        }

        [Fact]
        public void DiscFile_SavedAndReadBack_KeepsRecordsAndSkipsBrokenFiles()
        {
            var dir = NewFolder();
            var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            var disc = new DiscData() { Title = "ディスク1", Class1 = "映画", Records = MakeRecords() };
            var file = disc.FilePath = Path.Combine(sub, "disc1.xml");
            DiscData.Serialize(file, disc);
            // This truncated file must be skipped, and the single result must be the disc found
            // inside the subfolder.
            File.WriteAllText(Path.Combine(dir, "broken.xml"), "<DiscData><Title>");

            var list = DiscData.GetDiscList(dir);

            var read = Assert.Single(list);
            Assert.Equal(file, read.FilePath);
            Assert.Equal(0, new DiscData().Clone(disc).CompareTo(read));
            Assert.Equal(new DateTime(2026, 11, 1, 19, 0, 0), read.GetStartDate());
            Assert.Equal("ニュース, 夜", read.Records[0].Title);
            // Status and Flag were set before saving, so neither may survive the round trip.
            Assert.Equal(string.Empty, read.Records[0].Status);
            Assert.Equal(0, read.Records[0].Flag);
        }

        [Fact]
        public void WriteFile_SeparatorHeaderAndStatus_FollowArguments()
        {
            var dir = NewFolder();
            var records = MakeRecords();
            var batch = new BatchClass(new string[0]);

            // With both flags true, the header and the status column appear, quotes inside a
            // quoted field are doubled, and an empty status leaves a trailing comma.
            batch.WriteFile(Path.Combine(dir, "a.csv"), records, "csv", true, true);
            var csv = File.ReadAllLines(Path.Combine(dir, "a.csv"), Encoding.Default);
            Assert.Equal("No,日時,チャンネル,タイトル,時間,録画モード,状態", csv[0]);
            Assert.Equal("1,2026/11/01 19:00,地デジ 011,\"ニュース, 夜\",01:00,DR,変更に成功しました。", csv[1]);
            Assert.Equal("2,2026/11/02 20:30,BS 101,\"映画「\"\"七人\"\"」\",02:30,HX,", csv[2]);

            // With both flags false, neither appears; the comma title stays unquoted in TSV, but
            // the title with quotes is still quoted and doubled.
            batch.WriteFile(Path.Combine(dir, "a.tsv"), records, "tsv", false, false);
            Assert.Equal(new[] { "1\t2026/11/01 19:00\t地デジ 011\tニュース, 夜\t01:00\tDR", "2\t2026/11/02 20:30\tBS 101\t\"映画「\"\"七人\"\"」\"\t02:30\tHX" },
                File.ReadAllLines(Path.Combine(dir, "a.tsv"), Encoding.Default));

            batch.WriteFile(Path.Combine(dir, "a.xml"), records, "xml", true, true);
            var xml = File.ReadAllText(Path.Combine(dir, "a.xml"));
            Assert.Contains("<Title>映画「\"七人\"」</Title>", xml);
            // Status is left out of the XML even though the last flag is true.
            Assert.DoesNotContain("Status", xml);
        }
    }
}
