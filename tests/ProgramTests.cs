/*
 * Drives three entry points. The patch form's private drop handler is invoked by reflection with a
 * crafted file drop, the main window is opened without arguments, and the program runs as a mono
 * process whose console output is matched. The options test only constructs BatchClass and reads
 * the properties its parsing set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DIGA録画予約アプリ;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The patch window, the DIGA window and the batch mode's start.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Writes a disc named after the file, holding one record per number in the given order.
        /// </summary>
        private static string MakeDisc(string file, params int[] numbers)
        {
            var disc = new DiscData() { Title = Path.GetFileNameWithoutExtension(file) };
            foreach (var no in numbers) disc.Records.Add(new RecordData() { No = no, Title = "番組" + no });
            DiscData.Serialize(file, disc);
            return file;
        }

        [Fact]
        public void Patch_DroppedFilesAndFolder_RenumberEachFileAndCount()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            // Expected numbers follow stored position, not value: 5, 9, 2 become 1, 2, 3, and 3, 3
            // become 1, 2.
            var a = MakeDisc(Path.Combine(dir, "a.xml"), 5, 9, 2);
            var b = MakeDisc(Path.Combine(dir, "b.xml"), 7);
            MakeDisc(Path.Combine(sub, "c.xml"), 3, 3);
            MakeDisc(Path.Combine(sub, "d.xml"));
            var text = Path.Combine(dir, "note.txt");
            File.WriteAllText(text, "not a disc");

            using (var form = new ディスク情報ファイルのデータ修正パッチ.Form1())
            {
                Assert.NotNull(form.Icon);
                form.Show();
                // The folder adds c and d, so the label counts four successes and one failure, the
                // text file, which must stay unchanged.
                var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { a, b, sub, text }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                typeof(ディスク情報ファイルのデータ修正パッチ.Form1).GetMethod("Form1_DragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, args });

                Assert.Equal(100, ((ProgressBar)form.Controls["progressBar"]).Value);
                Assert.Equal("・完了しました。(成功：4 / 失敗：1)", form.Controls["label"].Text);
            }
            Assert.Equal(new[] { 1, 2, 3 }, DiscData.Deserialize(a).Records.ConvertAll((r) => r.No));
            Assert.Equal(new[] { 1 }, DiscData.Deserialize(b).Records.ConvertAll((r) => r.No));
            Assert.Equal(new[] { 1, 2 }, DiscData.Deserialize(Path.Combine(sub, "c.xml")).Records.ConvertAll((r) => r.No));
            Assert.Equal("not a disc", File.ReadAllText(text));
        }

        [Fact]
        public void MainForm_WithoutArguments_OpensWindow()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible);
            }
        }

        private static string RunBatch(string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bench.Folder, "DIGA録画予約アプリ.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.GetEncoding("Shift-JIS"),
            };
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child process from blocking on a
                // full output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void Batch_HelpOrUnknownDiga_PrintsHelpAndNotFound()
        {
            var help = RunBatch("/?");
            // For /? the help and the not-found message appear, but no name is echoed.
            Assert.Contains(" ・/diga      [-d] \t: 対象のDIGAの登録名称を指定します。[必須]", help);
            Assert.Contains("指定されたDIGAの情報が見つかりませんでした。", help);
            Assert.DoesNotContain("Diga     \t :", help);

            var tooFew = RunBatch("/diga");
            Assert.Contains("例：DIGA録画予約アプリ.exe", tooFew);
            Assert.Contains("指定されたDIGAの情報が見つかりませんでした。", tooFew);

            // An option with a value echoes the name and omits the usage example, yet the unknown
            // name still gives not-found.
            var unknown = RunBatch("/diga NOPE /path /tmp/nope.csv");
            Assert.Contains("Diga     \t : NOPE", unknown);
            Assert.DoesNotContain("例：", unknown);
            Assert.Contains("指定されたDIGAの情報が見つかりませんでした。", unknown);
        }

        [Fact]
        public void Batch_Options_FollowInitialize()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(dir, "x", "list.tsv");

            // -p wins over /name and the later /folder: folder and file name come from the path,
            // and the type TSV comes from its extension; /h f and /o t set the two flags.
            var batch = new BatchClass(new[] { "/name", "other", "-p", path, "/folder", "/elsewhere", "/d", "NOPE", "/h", "f", "/o", "t" });
            Assert.Equal(Path.GetDirectoryName(path), batch.Folder);
            Assert.Equal("list.tsv", batch.FileName);
            Assert.Equal("TSV", batch.FileType);
            Assert.False(batch.Header);
            Assert.True(batch.Overwrite);

            // A file numbered 01 for today already exists, so the automatic name takes 02, and
            // .XML gives a lower-case extension.
            File.WriteAllText(Path.Combine(dir, string.Format("[NOPE] {0:yyyy-MM-dd} (01).xml", DateTime.Now)), string.Empty);
            batch = new BatchClass(new[] { "/diga", "NOPE", "/folder", dir, "/name", "Auto", "/type", ".XML" });
            Assert.Equal(string.Format("[NOPE] {0:yyyy-MM-dd} (02).xml", DateTime.Now), batch.FileName);

            // Without a type the extension is csv, Header defaults to true and Overwrite to false.
            batch = new BatchClass(new[] { "/diga", "NOPE", "/folder", dir, "/name", "list" });
            Assert.Equal("list.csv", batch.FileName);
            Assert.True(batch.Header);
            Assert.False(batch.Overwrite);

            batch = new BatchClass(new[] { "/diga", "A", "/diga", "B" });
            Assert.True(batch.Error);
        }
    }
}
