/*
 * Runs the recorded title jobs and the batch mode against a Recorder server holding titles one
 * hour apart. Each job is queued and awaited through Bench, and the results are read both from the
 * client's RecordList and from the server's Titles. Read is the shared first step that turns the
 * power on and loads the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DIGA録画予約アプリ;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The recorded title jobs and the batch mode against the recorder stand-in.
    /// </summary>
    public class RecordTests
    {
        [Fact]
        public void Batch_Run_SavesEveryTitleAndOverwritesOnlyWhenAsked()
        {
            using (var bench = new Bench(45))
            {
                // The batch reads its settings from a private static path, and pointing it at the
                // Bench file sends the batch to this test's port.
                typeof(BatchClass).GetField("filePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, bench.SettingFile);
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                var file = Path.Combine(dir, "out.csv");

                new BatchClass(new[] { "/diga", "DMR-BWT500", "/path", file }).Run();

                Assert.True(bench.Recorder.Power);
                var lines = File.ReadAllLines(file, Encoding.Default);
                // A header without a status column plus 45 rows, numbered 1 to 45 in order across
                // pages of 20, 20 and 5.
                Assert.Equal(46, lines.Length);
                Assert.Equal("No,日時,チャンネル,タイトル,時間,録画モード", lines[0]);
                for (int i = 1; i <= 45; i++) Assert.StartsWith(i + ",", lines[i]);
                Assert.Equal("45,2026/11/03 15:00,地デジ 011,番組45,01:00,DR", lines[45]);

                bench.Recorder.Titles.RemoveAt(0);
                new BatchClass(new[] { "/diga", "DMR-BWT500", "/path", file }).Run();
                // With one title gone, a run without /overwrite leaves the 46 lines, and only with
                // it does the file shrink to 45.
                Assert.Equal(46, File.ReadAllLines(file).Length);
                new BatchClass(new[] { "/diga", "DMR-BWT500", "/path", file, "/overwrite", "true" }).Run();
                Assert.Equal(45, File.ReadAllLines(file).Length);
            }
        }

        [Fact]
        public void GetRecord_FromOtherDrive_FillsListInPageOrder()
        {
            using (var bench = new Bench(45))
            {
                bench.Recorder.Power = true;
                bench.Recorder.Drive = "BD";

                bench.Diga.PushJob(new DigaClass.Job("GetRecord", DigaClass.DmsUpnpCommand.PlaybackControl_GetRecord, 1));
                bench.Wait();

                // The server shows no title list unless the drive is HDD, so the job must switch
                // the drive before reading; 45 titles at 20 a page give RecordPage 3.
                Assert.Equal("HDD", bench.Recorder.Drive);
                Assert.Equal(3, bench.Diga.RecordPage);
                var titles = bench.Diga.RecordList.ConvertAll((r) => r.Title);
                Assert.Equal(bench.Recorder.Titles.ConvertAll((t) => t.Name), titles);
            }
        }

        [Fact]
        public void GetRecord_NoListShown_RetriesAfterWait()
        {
            using (var bench = new Bench(3))
            {
                bench.Run("Status", null);
                // The power stays off until the job reports 待機中です。, so the first request finds no
                // list, and the three titles can be read only by a retry after that wait.
                bench.Diga.Worker.ProgressChanged += (s, e) => { if ("待機中です。".Equals(e.UserState)) bench.Recorder.Power = true; };

                bench.Diga.PushJob(new DigaClass.Job("GetRecord", DigaClass.DmsUpnpCommand.PlaybackControl_GetRecord, 1));
                bench.Wait();

                Assert.Equal(1, bench.Diga.RecordPage);
                Assert.Equal(3, bench.Diga.RecordList.Count);
            }
        }

        private static List<RecordData> Read(Bench bench)
        {
            bench.Recorder.Power = true;
            bench.Diga.PushJob(new DigaClass.Job("GetRecord", DigaClass.DmsUpnpCommand.PlaybackControl_GetRecord, 1));
            bench.Wait();
            return bench.Diga.RecordList;
        }

        [Fact]
        public void SetAndDelRecord_ChangeRecorderAndSetStatus()
        {
            using (var bench = new Bench(5))
            {
                var records = Read(bench);

                // The ampersand and quotes must come through the form's HTML encoding and the URL
                // decoding unchanged.
                records[1].Title = "改名 & \"後\"";
                bench.Run("SetRecord", records[1]);
                Assert.Equal("変更に成功しました。", records[1].Status);
                Assert.Equal("改名 & \"後\"", bench.Recorder.Titles[1].Name);

                bench.Run("DelRecord", records[3]);
                Assert.Equal("削除に成功しました。", records[3].Status);
                Assert.Equal(new[] { "番組1", "改名 & \"後\"", "番組3", "番組5" }, bench.Recorder.Titles.ConvertAll((t) => t.Name));

                // With 番組4 gone the server has four titles, so this record's number 5 is out of
                // range. Number 4 of records[3] now names 番組5, whose date differs from the one
                // sent, so both calls fail and nothing changes.
                bench.Run("DelRecord", records[4]);
                Assert.Equal("削除に失敗しました。", records[4].Status);
                records[3].Title = "もう無い";
                bench.Run("SetRecord", records[3]);
                Assert.Equal("変更に失敗しました。", records[3].Status);
                Assert.Equal(4, bench.Recorder.Titles.Count);

                // A detail form is posted back with its ticked checkboxes and without the others.
                var form = "<input type=\"checkbox\" name=\"a\" value=\"1\" checked><input type=\"checkbox\" name=\"b\" value=\"2\">";
                // The ticked checkbox is posted with its value, the unticked one is left out, and
                // the given field follows.
                Assert.Equal("a=1&title=x", DigaClass.GetPostData(form, "title", "x"));
            }
        }

        [Fact]
        public void Update_ChangesAndDeletesByFlag_ShiftingLaterNumbers()
        {
            using (var bench = new Bench(6))
            {
                var records = Read(bench);
                records[0].Flag = 3;
                records[2].Flag = 1;
                records[2].Title = "変更3";
                records[3].Flag = 3;
                records[5].Flag = 1;
                records[5].Title = "変更6";
                Assert.Equal(2, bench.Diga.GetRecordCount(null, 1));
                Assert.Equal(2, bench.Diga.GetRecordCount(null, 3));

                bench.Run("Update", new List<RecordData>(records));

                Assert.Equal(new[] { "番組2", "変更3", "番組5", "変更6" }, bench.Recorder.Titles.ConvertAll((t) => t.Name));
                // Deleted records keep the number they had. Deleting title 1 moves titles 2 to 6
                // down to 1 to 5, so the fourth record is deleted as 3, which moves the last two
                // to 3 and 4. Flag 3 deletes, flag 1 changes, and unflagged records get no status.
                Assert.Equal(new[] { 1, 1, 2, 3, 3, 4 }, records.ConvertAll((r) => r.No));
                Assert.Equal(new[] { "削除に成功しました。", "", "変更に成功しました。", "削除に成功しました。", "", "変更に成功しました。" }, records.ConvertAll((r) => r.Status));
            }
        }
    }
}
