/*
 * MainForm provides a static helper that picks an unused numbered file name, and a method that
 * reports an exception in a message box owned by the form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Xml.Serialization;

namespace DIGA録画予約アプリ
{
  public partial class MainForm : Form
  {
    #region [ Constructor ]
    public MainForm()
    {
      InitializeComponent();
    }
    #endregion

    #region [ BackgroundWorker ]

    public void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
    }

    public void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
    }
    #endregion

    public bool ShowRemain(DigaClass diga)
    {
      return false;
    }

    #region Static Method
    public static string GetFilePath(string dir, string name, int index, string ext)
    {
      // Removes any leading folder, any trailing " (n)" and any extension from name; the ext
      // argument supplies the extension instead. Example: dir "D", name "old\Show (3).xml", index
      // 1, ext ".xml" give "D\Show(01).xml". If that file exists, the method recurses with index 2
      // until it finds a free path.
      var m = Regex.Match(name, @"^(.*?\\)?(?<name>.+?)(\s*\(\d+\))?([\.].+?)?$");
      var s = m.Groups["name"].Value;
      var path = string.Format(@"{1}{0}{2}({3:0#}){4}", Path.DirectorySeparatorChar, dir, s, index, ext);
      if (!File.Exists(path)) { return path; }
      return GetFilePath(dir, name, ++index, ext);
    }
    #endregion

    #region Method : Common

    public void ShowError(Exception ex)
    {
      #region [_重要]
      // Only the exception message is shown, with the form's Text as the caption.
      Utilities.ExMessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
      #endregion
    }

    #endregion

  }
}
