/*
 * Runs the application as a command-line batch job that fetches a DIGA's recorded-programme list
 * and saves it to a file. The constructor attaches to the parent console and parses the arguments
 * into the public properties. On help or error it prints usage; otherwise it prints the resolved
 * parameters and looks up the named DIGA in Setting.xml, hooking its worker's progress and
 * completion events. Run must be called afterwards. It logs in, queues the Power and GetRecord
 * jobs, and redraws a console status line while waiting. It then writes the list as XML or as
 * delimited text.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Net.Sockets;


namespace DIGA録画予約アプリ
{
    public class BatchClass
    {
        #region フィールド

        /// <summary>
        /// Read only by GetDigaClass. If the file is absent the empty default SettingRoot stays in
        /// place, so no DIGA name can match.
        /// </summary>
        private static string filePath = Path.Combine(Application.StartupPath, "Setting.xml");

        public DigaClass Diga;

        public string DigaName { get; set; } = string.Empty;

        public string Folder { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Rebuilt on every access, so it reflects the Folder and FileName values that Initialize
        /// adjusts after parsing.
        /// </summary>
        public string FilePath { get { return Path.Combine(Folder, this.FileName); } }

        /// <summary>
        /// Consumers lower-case this and strip a leading dot, so "CSV", ".csv" and "csv" behave the
        /// same. Initialize replaces it with an explicit file-name extension when one is given.
        /// </summary>
        public string FileType { get; set; } = "CSV";

        public bool Header { get; set; } = true;

        public bool Overwrite { get; set; }

        public bool Help { get; set; }

        /// <summary>
        /// Set when parsing throws, or when fewer than two arguments are given without /help.
        /// Either way only usage is printed and no DIGA is looked up.
        /// </summary>
        public bool Error { get; set; }

        public SettingRoot SettingRoot = new SettingRoot();

        public List<DigaClass> DigaList = new List<DigaClass>();

        /// <summary>
        /// Last valid percentage reported by the worker, drawn by WriteStatus.
        /// </summary>
        private int progress;

        private string status = string.Empty;

        private string separater = new string('-', 120);

        /// <summary>
        /// Advanced by Run's 50 ms wait loop and wrapped to 0 after 1000. WriteStatus divides it by
        /// 10, so the spinner changes frame every tenth tick.
        /// </summary>
        private int counter = 0;

        #endregion

        #region マクロ

        /// <summary>
        /// Passing uint.MaxValue is ATTACH_PARENT_PROCESS, which attaches to the console of the
        /// process that started this one.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(uint dwProcessId);
        [DllImport("Kernel32.dll")]
        private static extern bool FreeConsole();

        #endregion

        #region コンストラクタ

        /// <summary>
        /// All setup happens here and any exception is only printed. If setup stops early, Diga
        /// stays null and Run reports that the DIGA was not found.
        /// </summary>
        public BatchClass(string[] args)
        {
            try
            {
                this.Attach();

                try
                {
                    // Parse failures, such as a repeated option that makes Dictionary.Add throw,
                    // become Error so the user sees usage instead of an exception.
                    this.Initialize(args);
                }
                catch
                {
                    this.Error = true;
                }

                if (this.Help || this.Error)
                {
                    this.WriteHelp();
                    return;
                }

                this.WriteParameter();
                // Null when no registered setting has exactly this name.
                this.Diga = this.GetDigaClass();

                if (this.Diga != null)
                {
                    this.Diga.IsActive = true;
                    this.Diga.Timer.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object. It unhooks the worker events
        /// and detaches from the console.
        /// </summary>
        ~BatchClass()
        {
            if (this.Diga != null && this.Diga.Worker != null)
            {
                this.Diga.Worker.ProgressChanged -= this.Worker_ProgressChanged;
                this.Diga.Worker.RunWorkerCompleted -= this.Worker_RunWorkerCompleted;
            }

            FreeConsole();
        }
        #endregion

        #region メソッド

        public void Attach()
        {
            // Output is redirected only when attaching succeeds. It then uses Shift-JIS with
            // AutoFlush so each line appears at once.
            if (AttachConsole(uint.MaxValue))
            {
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift-JIS");
                System.Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), enc) { AutoFlush = true });

                System.Console.Out.WriteLine();
                System.Console.Out.WriteLine();
                System.Console.Out.WriteLine("DIGA録画予約アプリ   --- 本体に録画済み番組のリストを取得・保存します。 ---");
                System.Console.Out.WriteLine(this.separater);
            }
            
        }

        public void Run()
        {
            try
            {
                if (this.Diga != null)
                {
                    // Logs in with the stored password before queuing the jobs. The worker then
                    // runs them in order: power first, then fetching the record list.
                    this.Diga.Login(this.Diga.Setting.CryptoPassword);
                    this.Diga.PushJob(new DigaClass.Job("Power", DigaClass.EpgcCommand.Power, true));
                    this.Diga.PushJob(new DigaClass.Job("GetRecord", DigaClass.DmsUpnpCommand.PlaybackControl_GetRecord, 1));

                    // Keeps waiting while the worker is busy or GetInAction("GetRecord") returns 8
                    // or more. DoEvents keeps pending messages processed while this thread blocks,
                    // and each pass redraws the spinner.
                    while ((this.Diga.Worker != null && this.Diga.Worker.IsBusy) || this.Diga.GetInAction("GetRecord") >= 8)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                        this.counter++;
                        if (1000 < this.counter) this.counter = 0;
                        this.WriteStatus();
                    }

                    System.Console.Out.WriteLine("録画済み番組のリストを取得完了しました。");

                    // Saves only when the DIGA reports no error. If the file exists and Overwrite
                    // is false, Run returns after the notice, and the finally block still prints a
                    // blank line.
                    if (!this.Diga.Status.IsError)
                    {
                        if (File.Exists(this.FilePath))
                        {
                            System.Console.Out.WriteLine("同名のファイルが存在します。");
                            if (!this.Overwrite) return;
                        }

                        // The type is normalised before the call, so for example ".XML" becomes
                        // "xml".
                        this.WriteFile(this.FilePath, this.Diga.RecordList, this.FileType.ToLower().TrimStart('.'), this.Header, false);
                        System.Console.Out.WriteLine("ファイルの保存を完了しました。");
                    }
                }
                else
                {
                    // Caught just below and printed as a plain message.
                    throw new Exception("指定されたDIGAの情報が見つかりませんでした。");
                }
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
            finally
            {
                System.Console.Out.WriteLine();
            }
        }

        /// <summary>
        /// Any argument starting with / or - is an option whose lower-cased name is the text after
        /// the prefix. The following argument is always taken as its value, even when it is another
        /// option. For example, ["/diga", "X", "/o", "t"] gives {diga: X, diga value not re-read, x
        /// skipped, o: t}. A value beginning with / or - is itself also read as an option.
        /// </summary>
        private void Initialize(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                var match = Regex.Match(args[i], @"^[/-](?<option>.+?)$");

                if (match.Success)
                {
                    var option = match.Groups["option"].Value.ToLower();
                    var value = i + 1 < args.Length ? args[i + 1].Trim('"') : string.Empty;

                    options.Add(option, value);
                }
            }

            foreach (var o in options)
            {
                switch (o.Key)
                {
                    case "diga":
                    case "d":
                        this.DigaName = o.Value;
                        break;
                    case "folder":
                    case "f":
                        // /path takes precedence over /folder and /name whatever their order on
                        // the command line.
                        if (options.ContainsKey("path") || options.ContainsKey("p"))
                            break;
                        this.Folder = o.Value;
                        break;
                    case "name":
                    case "n":
                        if (options.ContainsKey("path") || options.ContainsKey("p"))
                            break;
                        this.FileName = o.Value;
                        break;
                    case "path":
                    case "p":
                        this.Folder = Path.GetDirectoryName(o.Value);
                        this.FileName = Path.GetFileName(o.Value);
                        break;
                    case "type":
                    case "t":
                        this.FileType = o.Value;
                        break;
                    case "header":
                    case "h":
                        // Only "false" or "f" (any case) turn the header off. Anything else,
                        // including an empty value, leaves it on.
                        this.Header = !"false".Equals(o.Value.ToLower()) && !"f".Equals(o.Value.ToLower());
                        break;
                    case "overwrite":
                    case "o":
                        // Only "true" or "t" enable overwrite, so "/o yes" gives false.
                        this.Overwrite = "true".Equals(o.Value.ToLower()) || "t".Equals(o.Value.ToLower());
                        break;
                    case "help":
                    case "?":
                        this.Help = true;
                        break;
                    default:
                        break;
                }
            }

            // A single argument cannot be both an option and its value. For example, "/diga" alone
            // is an error, while "/?" alone is accepted.
            if (!this.Help && args.Length <= 1)
                this.Error = true;

            // Without a folder option, the RecordList subfolder of the startup directory is used
            // when it exists; otherwise the startup directory itself is used.
            if (string.IsNullOrEmpty(this.Folder))
            {
                this.Folder = Path.Combine(Application.StartupPath, @"RecordList");
                if (!Directory.Exists(this.Folder))
                    this.Folder = Application.StartupPath;
            }

            // An empty name or "auto" builds a stem such as "[X] 2024-01-31 ". It is passed with
            // start index 1 and the extension to MainForm.GetFilePath, and only the file-name part
            // of the returned path is kept.
            if (string.IsNullOrEmpty(this.FileName) || "auto".Equals(this.FileName.ToLower()))
            {
                var name = $"[{this.DigaName}] {DateTime.Now:yyyy-MM-dd} ";
                var ext = $".{this.FileType.ToLower().TrimStart('.')}";
                var path = MainForm.GetFilePath(this.Folder, name, 1, ext);

                this.FileName = Path.GetFileName(path);
            }
            else if (string.IsNullOrEmpty(Path.GetExtension(this.FileName)))
            {
                var ext = $".{this.FileType.ToLower().TrimStart('.')}";
                this.FileName = Path.ChangeExtension(this.FileName, ext);
            }
            else
            {
                var ext = Path.GetExtension(this.FileName);
                this.FileType = ext.ToUpper().TrimStart('.');
            }
        }

        /// <summary>
        /// XML is chosen from the ext argument. For text output the separator comes from the file's
        /// own extension: a comma only when it ends with lower-case "csv" (EndsWith is
        /// case-sensitive), and a tab otherwise. The header and status flags are passed through
        /// unchanged.
        /// </summary>
        public void WriteFile(string file, List<RecordData> list, string ext, bool header, bool status)
        {
            if (ext.EndsWith("xml"))
            {
                RecordData.Serialize(file, list);
            }
            else
            {
                string s = Path.GetExtension(file).EndsWith("csv") ? "," : "\t";
                RecordData.WriteFile(file, list, s, header, status);
            }
        }

        private void WriteParameter()
        {
            System.Console.Out.WriteLine($"Diga     \t : {this.DigaName}");
            System.Console.Out.WriteLine($"Folder   \t : {this.Folder}");
            System.Console.Out.WriteLine($"FileName \t : {this.FileName}");
            System.Console.Out.WriteLine($"FileType \t : {this.FileType.ToUpper().TrimStart('.')}");
            // Header only applies to delimited output, so it is not shown for XML.
            if (!this.FileType.ToLower().EndsWith("xml"))
                System.Console.Out.WriteLine($"Header   \t : {this.Header}");
            System.Console.Out.WriteLine($"Overwrite\t : {this.Overwrite}");
            System.Console.Out.WriteLine(this.separater);
        }

        /// <summary>
        /// Draws one status line in place. A spinner frame chosen by (counter / 10) % 4 is followed
        /// by the percentage in 4 columns, then the status padded to 60 columns. The cursor then
        /// returns to column 0 so the next call overwrites the same line. For example, counter 25
        /// selects frame 2, '＼'.
        /// </summary>
        private void WriteStatus()
        {
            Console.CursorVisible = false;

            char[] c = new char[] { '／', '―', '＼', '｜' };
            Console.Out.Write(c[(this.counter / 10) % 4]);
            Console.Out.Write("{0, 4:d0}%", this.progress);
            Console.Out.Write(" ");
            Console.Out.Write(this.status.PadRight(60)); //空白を入れて、文字数を 60 に調整する。
            Console.SetCursorPosition(0, Console.CursorTop);
            Console.CursorVisible = true;
        }

        private void WriteHelp()
        {
            System.Console.Out.WriteLine(" ・/diga      [-d] \t: 対象のDIGAの登録名称を指定します。[必須]");
            System.Console.Out.WriteLine(" ・/path      [-p] \t: 保存するファイルのパスを指定します。[優先]");
            System.Console.Out.WriteLine(" ・/folder    [-f] \t: ファイルを保存するフォルダを指定します。[既定: .\\RecordList]");
            System.Console.Out.WriteLine(" ・/name      [-n] \t: 保存するファイルの名称を指定します。[既定: Auto]");
            System.Console.Out.WriteLine(" ・/type      [-t] \t: 保存するファイルの種類を指定します。[既定: CSV]");
            System.Console.Out.WriteLine(" ・/header    [-h] \t: ファイルにヘッダを付加するか指定します。[既定: True] ※ XML以外");
            System.Console.Out.WriteLine(" ・/overwrite [-o] \t: ファイルが存在する場合、上書きするか指定します。[既定: False]");
            System.Console.Out.WriteLine(this.separater);
            System.Console.Out.WriteLine(" 例：DIGA録画予約アプリ.exe /diga \"DMR-BWT500\" /name Auto /header False");
            System.Console.Out.WriteLine();
        }

        /// <summary>
        /// Loads and sorts the settings, then returns a new DigaClass for the first entry whose
        /// Name equals DigaName (case-sensitive). Its worker events are wired here, and the
        /// finalizer unhooks them.
        /// </summary>
        private DigaClass GetDigaClass()
        {
            if (File.Exists(filePath))
            {
                this.SettingRoot = SettingRoot.Deserialize(filePath);
                this.SettingRoot.SetChannel();
                this.SettingRoot.List.Sort();
            }

            foreach (var data in this.SettingRoot.List)
            {
                if (string.Equals(data.Name, this.DigaName))
                {
                    var diga = new DigaClass(null, data);
                    diga.Worker.ProgressChanged += this.Worker_ProgressChanged;
                    diga.Worker.RunWorkerCompleted += this.Worker_RunWorkerCompleted;

                    return diga;
                }
            }

            return null;
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Out-of-range percentages and non-string user states are ignored, keeping the
                // previous values on screen.
                if (0 <= e.ProgressPercentage && e.ProgressPercentage <= 100)
                    this.progress = e.ProgressPercentage;

                if (e.UserState != null && e.UserState.GetType().Equals(typeof(string)))
                    this.status = e.UserState.ToString();

                this.WriteStatus();
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A worker error is rethrown only so that the catch below prints its message. A
                // successful completion does nothing here.
                if (e.Error != null)
                {
                    throw e.Error;
                }
            }
            catch (Exception ex)
            {
                this.ShowError(ex);
            }
        }

        public void ShowError(Exception ex)
        {
            // Prints only the message, with no stack trace.
            System.Console.Out.WriteLine(ex.Message);
        }

        #endregion
    }
}
