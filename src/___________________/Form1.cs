/*
 * Repairs disc-information XML files dropped onto the form. A drop collects the dropped files plus
 * every *.xml under dropped folders, recursively. Each file is then deserialized, its records
 * renumbered 1..n in their current order, and saved over the original. Progress and a
 * success/failure count are shown in the bar and label.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;

namespace ディスク情報ファイルのデータ修正パッチ
{
    public partial class Form1 : Form
    {
        #region フォームについて

        public Form1()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                this.CenterToScreen();
                this.TopMost = true;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        #endregion

        #region ファイルのドラッグドロップ

        private void Form1_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                // Dropされたものがファイルの場合は、戻り値をCopyに
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        private void Form1_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                // ユーザーがドロップしたファイル
                var files = e.Data.GetData(DataFormats.FileDrop, false) as string[];

                List<string> paths = new List<string>();

                // If the drop carries no file list, files is null and the loop throws; the error
                // is shown by ShowError.
                foreach (var file in files)
                {
                    this.label.Text = string.Format("・検索中です。「{0}」", Path.GetFileName(file));
                    Application.DoEvents();

                    // Dropped folders contribute only .xml files, but dropped files are added
                    // whatever their extension. Those that cannot be deserialized are counted as
                    // failures in Patch.
                    if (Directory.Exists(file))
                        paths.AddRange(Directory.GetFiles(file, "*.xml", SearchOption.AllDirectories));

                    if (File.Exists(file))
                        paths.Add(file);
                }

                this.Patch(paths.ToArray());
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        public void ShowError(Exception ex)
        {
            Utilities.ExMessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #endregion

        void Patch(string[] files)
        {
            int failed = 0;

            for (int i = 0; i < files.Length; i++)
            {
                // Integer percentage set before each file is processed. For 3 files it is 33, 66,
                // then 100, so the bar reaches 100 as the last file starts. An empty array skips
                // the loop and reports 0 / 0.
                int pg = (i + 1) * 100 / files.Length;
                this.progressBar.Value = pg;

                var file = files[i];
                this.label.Text = string.Format("・修正中です。「{0}」", Path.GetFileName(file));
                Application.DoEvents();

                // The patch runs on a pool thread, but .Result blocks the UI thread until it
                // finishes. The DoEvents call above is what lets the label repaint first.
                if (!Task.Run(() => this.Patch(file)).Result)
                    failed++;
            }

            this.label.Text = string.Format("・完了しました。(成功：{0:#,0} / 失敗：{1:#,0})", files.Length - failed, failed);
        }

        /// <summary>
        /// Returns false on any exception, leaving the file as it was if the failure occurs before
        /// saving. For example, three records receive No values 1, 2 and 3.
        /// </summary>
        bool Patch(string file)
        {
            try
            {
                //XMLファイルのデシリアライズ（読み込み）
                var result = DIGA録画予約アプリ.DiscData.Deserialize(file);
                result.FilePath = file;
                int c = 0;
                foreach (var r in result.Records)
                    r.No = ++c;

                //XMLファイルのシリアライズ（保存）
                DIGA録画予約アプリ.DiscData.Serialize(file, result);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
