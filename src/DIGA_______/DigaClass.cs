/*
 * Drives one recorder over HTTP through a queue of named jobs that run one at a time on a
 * BackgroundWorker, and holds the recorder's settings, reservation lists and title lists together
 * with the nested Channel, Station, Drive, Mode and Job types they use. Callers add work with
 * PushJob, and the queue stays sorted so that the running job comes first, then active jobs by
 * priority index and age. Worker_DoWork dispatches each job by its name to Status, ReserveData and
 * RecordData calls. When a job ends, Worker_RunWorkerCompleted either clears the queue on error or
 * waits Setting.Wait and starts the new head job. Jobs can queue follow-up jobs themselves, as the
 * title and reservation list readers do. Page requests go through TryAndWait, and waits go through
 * Sleep, which pumps the message loop and returns early once IsCanceled is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Media;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DIGA録画予約アプリ
{
    public class DigaClass : IDisposable
    {
        #region Class

        /// <summary>
        /// Kind of a Drive entry. Empty and Undefined share the value 0, and Drive.Name parses and
        /// prints these member names.
        /// </summary>
        public enum DriveType
        {
            Empty = 0,
            Undefined = 0,
            HDD = 0x01,
            BD = 0x02,
            DVD = 0x03,
            SD = 0x04,
            Disc = 0x10,
        }

        /// <summary>
        /// Kind of a recording mode. Only HiVision and Standard change the rate used by
        /// Mode.GetSpan; every other kind uses Mode.Rate as it is.
        /// </summary>
        public enum ModeType
        {
            Empty = 0,
            Undefined = 0,
            Direct = 0x01,
            HiVision = 0x10,
            Standard = 0x100,
            Auto = 0x1000,
        }

        /// <summary>
        /// Priority class of a Job. Shifted left by 12 it forms the base of Job.Index, and a lower
        /// index runs earlier: Send (4096), then Normal (8192), Idle (12288) and Background
        /// (16384). Only Normal makes PushJob drop every queued job that has the same name.
        /// </summary>
        public enum JobType
        {
            Empty = 0,
            Undefined = 0,
            Send = 1,
            Normal = 2,
            Idle = 3,
            Background = 4,
        }

        /// <summary>
        /// Priorities of the recorder's control commands, passed as the priority of a Job.
        /// </summary>
        public static class EpgcCommand
        {
            /// <summary>
            /// Equals 8192, the Normal base with an offset of 0.
            /// </summary>
            public const int Power = (int)JobType.Normal << 12;
        }

        /// <summary>
        /// Priorities of the title list commands. GetRecord queues one job for each page, so it is
        /// not a Normal job, which would replace every queued job of its name.
        /// </summary>
        public static class DmsUpnpCommand
        {
            /// <summary>
            /// Equals 12288. GetRecords queues page i at the running job's index plus i.
            /// </summary>
            public const int PlaybackControl_GetRecord = (int)JobType.Idle << 12;
        }

        #endregion

        #region DigaClass

        /// <summary>
        /// Guards JobList in the queue methods and in the removal at the end of DoWork.
        /// </summary>
        private object sync = new object();
        private MainForm form = null;
        /// <summary>
        /// The job most recently handed to DoWork, set on the worker thread.
        /// </summary>
        private Job actionJob = null;
        /// <summary>
        /// Time of the last Login that found a non-empty page body. LoggedIn measures the 15
        /// minutes from this time, and while it is MinValue LoggedIn is false.
        /// </summary>
        private DateTime Date = DateTime.MinValue;

        /// <summary>
        /// Raised only while IsActive or IsDefault is true. The constructor attaches the form's
        /// handlers to these events.
        /// </summary>
        private event ProgressChangedEventHandler ProgressChanged;
        private event RunWorkerCompletedEventHandler RunWorkerCompleted;

        /// <summary>
        /// Every DownloadString and UploadString call of this instance goes through this one
        /// WebClient.
        /// </summary>
        public System.Net.WebClient Client = new System.Net.WebClient();
        /// <summary>
        /// Each tick queues a background Status job, but only while the instance is active and the
        /// queue is empty.
        /// </summary>
        public System.Windows.Forms.Timer Timer = new System.Windows.Forms.Timer();
        public System.ComponentModel.BackgroundWorker Worker = new BackgroundWorker();

        /// <summary>
        /// Pending jobs, kept sorted by Job.CompareTo. Index 0 holds the running job, or the next
        /// job to run.
        /// </summary>
        public List<Job> JobList = new List<Job>();
        public SettingData Setting = new SettingData();
        public StatusData Status;

        /// <summary>
        /// Titles in display order. GetRecords clears this list on page 1 and inserts every later
        /// page behind the first 20 entries.
        /// </summary>
        public List<RecordData> RecordList = new List<RecordData>();
        /// <summary>
        /// Recording reservations parsed from the device. GetReserves(html, priority) replaces the
        /// whole list.
        /// </summary>
        public List<ReserveData> ReserveList = new List<ReserveData>();
        public List<ReserveData> SentList = new List<ReserveData>();
        /// <summary>
        /// Viewing reservations kept only locally. SetReserve adds entries here, and GetReserves()
        /// merges them with ReserveList.
        /// </summary>
        public List<ReserveData> ViewList = new List<ReserveData>();

        public string Name { get { return Setting.Name; } }
        public int Index { get { return Setting.Index; } }
        public List<Channel> ChannelList { get { return Setting.ChannelList; } }
        public List<Mode> ModeList { get { return Setting.ModeList; } }
        public List<Drive> DriveList { get { return Setting.DriveList; } }

        public bool LoggedIn { get { return (DateTime.Now - Date) < new TimeSpan(0, 15, 0); } }

        public bool IsActive = false;
        public bool IsCanceled = false;
        public bool IsDefault = false;
        /// <summary>
        /// The HTML and page count of title page 1. They are written when page 1 is read and then
        /// reused to read every later page.
        /// </summary>
        public string RecordHtml = string.Empty;
        public int RecordPage = 0;
        /// <summary>
        /// When true, SetRecord, DelRecord and SetRecords skip the per-title Update. DelRecord sets
        /// it back to false after it runs.
        /// </summary>
        public bool RecordFlag = false;
        /// <summary>
        /// Holds the answer of the form's remaining-capacity prompt. The prompt is not shown again
        /// until IsRemain turns false and this flag is reset.
        /// </summary>
        public bool CheckRemain = false;

        /// <summary>
        /// True when Status is defined and its Remain is shorter than RemainTime, the recording
        /// time the reservations need.
        /// </summary>
        public bool IsRemain { get { return (!Status.IsUndefined) && (Status.Remain < RemainTime); } }
        /// <summary>
        /// Sums each reservation's Span, converted from its own mode into the current Status.Mode
        /// by GetSpan. With no reservations it returns 10 hours. For example, a 60-minute HiVision
        /// reservation, with a Standard current mode and both rates at 1, adds about 155 minutes.
        /// </summary>
        public TimeSpan RemainTime
        {
            get
            {
                TimeSpan span = new TimeSpan();
                if (ReserveList.Count == 0) return new TimeSpan(10, 0, 0);
                foreach (var data in ReserveList)
                {
                    span += Status.Mode.GetSpan(data.Span, data.Mode);
                }
                return span;
            }
        }

        /// <summary>
        /// Display text shared by the Empty instances of Channel, Station, Drive and Mode.
        /// </summary>
        internal static string Empty
        {
            get { return StatusData.Empty; }
        }

        /// <summary>
        /// Wires the worker's events to this instance and, when a form is given, forwards progress
        /// and completion to that form. The worker is set up to report progress and to accept
        /// cancellation.
        /// </summary>
        public DigaClass(MainForm form)
        {
            this.Status = new StatusData(this);
            this.Status.RemainEvent += Status_RemainEvent;

            this.form = form;
            this.Worker.WorkerReportsProgress = this.Worker.WorkerSupportsCancellation = true;
            this.Worker.DoWork += Worker_DoWork;
            this.Worker.ProgressChanged += Worker_ProgressChanged;
            this.Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            if (form != null)
            {
                this.ProgressChanged += form.Worker_ProgressChanged;
                this.RunWorkerCompleted += form.Worker_RunWorkerCompleted;
            }

            this.Timer.Tick += Timer_Tick;
        }

        public DigaClass(MainForm form, SettingData setting) : this(form)
        {
            // Setting is replaced after the other constructor has run, so Name, Index and the
            // channel, mode and drive lists all read this setting.
            this.Setting = setting;
        }

        ~DigaClass()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Detaches every handler the constructor attached, then stops and disposes the timer. The
        /// finalizer and Dispose() do the same work.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            this.Status.RemainEvent -= Status_RemainEvent;

            this.Worker.DoWork -= Worker_DoWork;
            this.Worker.ProgressChanged -= Worker_ProgressChanged;
            this.Worker.RunWorkerCompleted -= Worker_RunWorkerCompleted;

            if (form != null)
            {
                this.ProgressChanged -= form.Worker_ProgressChanged;
                this.RunWorkerCompleted -= form.Worker_RunWorkerCompleted;
            }

            this.Timer.Enabled = false;
            this.Timer.Dispose();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Status polling happens only between jobs, so it never queues behind or displaces
            // pending work.
            if (this.IsActive && this.JobList.Count == 0)
            {
                this.PushJob(new Job("Status", (int)JobType.Background << 12));
            }
        }

        private void Status_RemainEvent(object sender, EventArgs e)
        {
            // Once capacity is sufficient again, the flag is reset so that the next shortage
            // prompts again.
            if (this.IsRemain == false)
            {
                this.CheckRemain = false;
                return;
            }
            if (this.CheckRemain == false && form != null)
            {
                // Stores the prompt's answer, so a true answer stops further prompts during the
                // same shortage.
                this.CheckRemain = form.ShowRemain(this);
            }
        }

        #endregion

        #region Job

        /// <summary>
        /// Orders instances by Setting.Index, for example 3 against 5 gives -2. Anything that is
        /// not a DigaClass compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            var data = obj as DigaClass;
            if (data == null) return -1;

            return this.Index - data.Index;
        }

        /// <summary>
        /// Two instances are equal when their SettingData objects are equal. Any other object falls
        /// back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var data = obj as DigaClass;
            if (data == null) return base.Equals(obj);

            return this.Setting.Equals(data.Setting);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Returns bit flags for the jobs whose name contains name; an empty name matches every
        /// job. With no match the result is 3, a single active match gives 14 and a single inactive
        /// match gives 9. Each &amp; also masks off the 4 and 8 set by earlier matches, so with an
        /// active and an inactive match the result is 8 or 12, depending on which one comes last in
        /// the sorted list.
        /// </summary>
        public int GetInAction(string name)
        {
            int action = 3;

            lock (sync)
            {
                for (int i = 0; i < JobList.Count; i++)
                {
                    Job job = JobList[i];
                    if ((string.IsNullOrEmpty(name)) || (job.Name.Contains(name)))
                    {
                        action &= ((job.IsActive) ? 2 : 1);
                        action |= ((job.IsActive) ? 12 : 8);
                    }
                }
            }

            return action;
        }

        /// <summary>
        /// Adds a job and starts the worker when it is idle and the head job is active. A Normal
        /// job first removes every queued job of its name. Any other class removes only jobs that
        /// have the same name and the same Arg reference, so one GetRecord or GetReserve job can be
        /// queued for each page or reservation.
        /// </summary>
        public void PushJob(Job job)
        {
            lock (sync)
            {
                if (job.Priority == JobType.Normal) ClearJob(job.Name);
                else ClearJob(job.Name, job.Arg);
                this.JobList.Add(job);
                this.JobList.Sort();
                // Sorting before the check is what puts a new job ahead of lower-priority jobs. A
                // busy worker picks the job up in Worker_RunWorkerCompleted.
                if ((!Worker.IsBusy) && (JobList.Count > 0) && (JobList[0].IsActive)) Worker.RunWorkerAsync(JobList[0]);
            }
        }

        /// <summary>
        /// Empties the queue and requests cancellation. DoWork does not read CancellationPending,
        /// so the running job still finishes, but nothing is started after it.
        /// </summary>
        public void ClearJob()
        {
            lock (sync)
            {
                this.Worker.CancelAsync();
                this.JobList.Clear();
            }
        }

        public void ClearJob(string name)
        {
            lock (sync)
            {
                // List.Remove uses Job.Equals, which compares names only, so this dummy job
                // removes every job of that name, one match per loop pass.
                Job work = new Job(name);
                while (this.JobList.Remove(work)) { }
            }
        }

        public void ClearJob(string name, object arg)
        {
            lock (sync)
            {
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // checked yet. Arg is compared with == on object, which compares references.
                for (int i = this.JobList.Count - 1; i >= 0; i--)
                {
                    var work = this.JobList[i];
                    if (String.Equals(work.Name, name) && (work.Arg == arg)) JobList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Marks matching jobs active (an empty name matches all), re-sorts them ahead of inactive
        /// ones and restarts the worker if it is idle.
        /// </summary>
        public void Resume(string name)
        {
            lock (sync)
            {
                for (int i = 0; i < JobList.Count; i++)
                {
                    Job job = JobList[i];
                    if ((string.IsNullOrEmpty(name)) || (string.Equals(job.Name, name)))
                    {
                        job.IsActive = true;
                    }
                }
                JobList.Sort();
                if ((!Worker.IsBusy) && (JobList.Count > 0) && (JobList[0].IsActive)) Worker.RunWorkerAsync(JobList[0]);
            }
        }

        /// <summary>
        /// Marks matching jobs inactive so they sort behind active ones and are not started.
        /// Setting IsCanceled ends any Sleep in progress early; the running job itself is not
        /// stopped.
        /// </summary>
        public void Suspend(string name)
        {
            lock (sync)
            {
                for (int i = 0; i < JobList.Count; i++)
                {
                    Job job = JobList[i];
                    if ((string.IsNullOrEmpty(name)) || (string.Equals(job.Name, name)))
                    {
                        job.IsActive = false;
                    }
                }
                this.IsCanceled = true;
            }
        }

        private void Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on the worker thread. An inactive job returns at once and stays in the queue.
            Job job = actionJob = e.Argument as Job;
            if (job == null || (!job.IsActive)) return;

            Status.Error = string.Empty;
            IsCanceled = false;
            // InAction keeps this job at the head of JobList during every re-sort that PushJob
            // calls made while it runs.
            actionJob.InAction = true;

            switch (job.Name)
            {
                case "Login":
                    {
                        var form = job.Arg as Form;
                        Worker.ReportProgress(-1, "ログイン中です。");
                        this.Login(form);
                        break;
                    }
                case "Status":
                    {
                        this.Worker.ReportProgress(-1, "機器状態を取得中です。");
                        Status.GetStatus();
                        break;
                    }
                case "Power":
                    {
                        this.Worker.ReportProgress(-1, "電源状態を変更中です。");
                        // With no Arg the no-argument ChangePower is used; otherwise Arg must be a
                        // bool.
                        if (job.Arg == null) Status.ChangePower();
                        else Status.ChangePower((bool)job.Arg);
                        break;
                    }
                case "Drive":
                    {
                        this.Worker.ReportProgress(-1, "ドライブを変更中です。");
                        // Drive, Station, Mode, Rec and Off jobs switch the recorder on before
                        // they send their command.
                        this.Status.ChangePower(true);
                        this.Status.ChangeDrive();
                        break;
                    }
                case "Station":
                    {
                        var station = job.Arg as Station;
                        this.Worker.ReportProgress(-1, "チャンネルを変更中です。");
                        this.Status.ChangePower(true);
                        this.Status.ChangeStation(station);
                        break;
                    }
                case "Mode":
                    {
                        var mode = job.Arg as Mode;
                        this.Worker.ReportProgress(-1, "録画モードを変更中です。");
                        this.Status.ChangePower(true);
                        this.Status.ChangeMode(mode);
                        break;
                    }
                case "Rec":
                    {
                        // Arg must be a boxed bool. Any other value throws, and
                        // Worker_RunWorkerCompleted then clears the queue.
                        var recordOn = (bool)job.Arg;
                        this.Worker.ReportProgress(-1, "録画を" + (recordOn ? "開始" : "停止") + "中です。");
                        this.Status.ChangePower(true);
                        this.Status.SetRecording(recordOn);
                        break;
                    }
                case "Stop":
                    {
                        this.Worker.ReportProgress(-1, "強制停止中です。");
                        this.Status.SetForcedStop();
                        break;
                    }
                case "Off":
                    {
                        var minute = (int)job.Arg;
                        this.Worker.ReportProgress(-1, "オフタイマーを設定中です。");
                        this.Status.ChangePower(true);
                        this.Status.SetOffTimer(minute);
                        break;
                    }
                case "Reserve":
                    {
                        var data = job.Arg as ReserveData;
                        this.Worker.ReportProgress(-1, string.Format("{0}予約を設定中です。", data.IsView ? "試聴" : "録画"));
                        // Every reservation sent is kept in SentList, which GetReserves hands
                        // to each parsed entry's Update.
                        SentList.Add(data);
                        // A null list from SetReserve marks the job as failed, and the completed
                        // handler then drops the queue.
                        if ((e.Result = this.SetReserve(data, job.Index)) == null) Status.Error = "予約の設定に失敗しました。";
                        break;
                    }
                case "GetReserve":
                    {
                        var data = job.Arg as ReserveData;
                        // A null Arg means the whole reservation list is read; a ReserveData Arg
                        // means only that entry's details are refreshed. The first list read,
                        // while ReserveList is still empty, also reads the device status.
                        var isData = data == null;
                        var isList = (ReserveList.Count == 0);
                        var indicator = (data == null) ? string.Empty : (string.Format("...{0}/{1}", data.Index, ReserveList.Count));
                        this.Worker.ReportProgress(-1, string.Format("予約{0}を{1}中です。{2}", isData ? "一覧" : "詳細", isList ? "取得" : "更新", indicator));
                        if (isData && isList) Status.GetStatus();
                        if (isData) e.Result = GetReserves(string.Empty, job.Index);
                        else
                        {
                            data.Update(this);
                            // Passes the refreshed entry itself as the progress UserState, so the
                            // form can update one row.
                            this.Worker.ReportProgress(-1, data);
                        }
                        break;
                    }
                case "SetReserve":
                    {
                        var data = job.Arg as ReserveData;
                        this.Worker.ReportProgress(-1, "予約を変更中です。");
                        // Change and Delete return a result page, which GetReserves parses into
                        // the new reservation list.
                        if ((e.Result = this.GetReserves(data.Change(this), job.Index)) == null) Status.Error = "予約の変更に失敗しました。";
                        break;
                    }
                case "DelReserve":
                    {
                        var data = job.Arg as ReserveData;
                        this.Worker.ReportProgress(-1, "予約を削除中です。");
                        if ((e.Result = this.GetReserves(data.Delete(this), job.Index)) == null) Status.Error = "予約の削除に失敗しました。";
                        break;
                    }
                case "GetRecord":
                    {
                        var page = (int)job.Arg;
                        // Pages after the first are read from the last page down to page 2. With
                        // RecordPage 5, page job 2 (the lowest index, so it runs first) reads page
                        // 5, and page job 5 reads page 2 at 100 percent. Page 1 reports -1 and
                        // shows no indicator.
                        var current = (page <= 1) ? page : (RecordPage - page + 2);
                        var percent = (page <= 1) ? -1 : ((page * 100) / RecordPage);
                        var indicator = (page <= 1) ? string.Empty : (string.Format("...{0}/{1}", current, RecordPage));
                        this.Worker.ReportProgress(percent, "録画一覧を取得中です。" + indicator);
                        if ((page <= 1) && Status.Drive != DriveType.HDD)
                        {
                            this.Status.ChangeDrive(); // 録画一覧はドライブ変更後でないと取得できない。
                        }
                        // Passes this job's index, so follow-up page jobs are numbered from it.
                        e.Result = this.GetRecords(current, job.Index);
                        break;
                    }
                case "SetRecord":
                    {
                        var data = job.Arg as RecordData;
                        this.Worker.ReportProgress(-1, data.Status = "タイトルを変更中です。");
                        // Unless RecordFlag is set, the title is first refreshed through Update,
                        // and it is changed only if that refresh succeeds.
                        var isChange = this.RecordFlag || data.Update(this, new List<RecordData>());
                        if (isChange) isChange = data.Change(this); // 他のタイトル情報を取得した上で変更
                        data.Status = (isChange) ? "変更に成功しました。" : "変更に失敗しました。";
                        Worker.ReportProgress(-1, data);
                        break;
                    }
                case "DelRecord":
                    {
                        var data = job.Arg as RecordData;
                        this.Worker.ReportProgress(-1, data.Status = "タイトルを削除中です。");
                        var isDelete = this.RecordFlag || data.Update(this, new List<RecordData>());
                        if (isDelete) isDelete = data.Delete(this); // 他のタイトル情報を取得した上で削除
                        data.Status = (isDelete) ? "削除に成功しました。" : "削除に失敗しました。";
                        this.RecordFlag = false;
                        Worker.ReportProgress(-1, data);
                        break;
                    }
                case "Update":
                    {
                        var records = job.Arg as List<RecordData>;
                        this.Worker.ReportProgress(-1, "レコードをソート中です。");
                        records.Sort();
                        this.Worker.ReportProgress(-1, "レコードを変更中です。");
                        // Sorts first because SetRecords walks the list from its last entry to its
                        // first.
                        SetRecords(Worker, records);
                        break;
                    }
                case "Wait":
                    {
                        this.Worker.ReportProgress(-1, "待機中です。");
                        // Holds the worker for Setting.First milliseconds. GetRecords queues this
                        // job ahead of a page 1 retry.
                        this.Sleep(this.Setting.First);
                        break;
                    }
            }

            lock (this.sync)
            {
                // FindIndex matches by name and finds the running job first, since InAction sorts
                // it to the head. The InAction check keeps a queued job of the same name from
                // being removed when the running job was already cleared, as GetRecords does with
                // ClearJob("GetRecord"). A job that throws never gets here.
                int index = JobList.FindIndex((work) => job.Equals(work));
                if (index > -1 && JobList[index].InAction) JobList.RemoveAt(index);
            }
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress reaches the form only for the active or default instance.
            if (IsActive || IsDefault)
            {
                if (this.ProgressChanged != null) this.ProgressChanged(sender, e);
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A 404 answer means the recorder URL is wrong. The result is then replaced by a
            // cancelled one that carries a readable message, and the queue is dropped.
            var error = e.Error as WebException;
            var response = (error == null) ? null : (error.Response as HttpWebResponse);
            if ((response != null) && (response.StatusCode == HttpStatusCode.NotFound))
            {
                Status.Error = "「機器URL」が正しくありません。「初期設定」の「機器設定」タブを参照して下さい。";
                e = new RunWorkerCompletedEventArgs(null, new Exception(Status.Error), true);
                ClearJob();
            }
            else if (Status.IsError || e.Error != null)
            {
                // A job that threw is never removed from the queue by DoWork, so its error is kept
                // in Status and the queue dropped, or the same job would be started again.
                if (e.Error != null) Status.Error = e.Error.Message;
                ClearJob();
            }
            else
            {
                if (JobList.Count > 0)
                {
                    // Runs on the UI thread and pumps messages while it waits Setting.Wait, so new
                    // jobs may be pushed during the pause. The sort afterwards places them in
                    // order.
                    Sleep(Setting.Wait);
                    JobList.Sort();
                }
                // The busy check covers a worker that PushJob may have started during the pause.
                if ((!Worker.IsBusy) && (JobList.Count > 0) && (JobList[0].IsActive)) Worker.RunWorkerAsync(JobList[0]);
            }

            if (IsActive || IsDefault)
            {
                if (this.RunWorkerCompleted != null) this.RunWorkerCompleted(sender, e);
            }
        }

        #endregion

        #region Record

        /// <summary>
        /// Page 1 reads the first page and stores its HTML and page count; later pages are read
        /// from the stored HTML. A count of 0 queues a wait and a page 1 retry instead. Page 1 with
        /// a real count clears RecordList and any queued page jobs, then queues pages 2 to
        /// RecordPage at priority+2 and upward.
        /// </summary>
        public List<RecordData> GetRecords(int page, int priority)
        {
            var records = (page <= 1) ? RecordData.GetRecords(this, out this.RecordHtml, out this.RecordPage) : RecordData.GetRecords(this, this.RecordHtml, page);
            if (RecordPage == 0)
            {
                this.PushJob(new Job("Wait", priority));
                this.PushJob(new Job("GetRecord", priority + 1, 1)); // 再描画のために再設定
            }
            else
            {
                if (page == 1)
                {
                    // 複数ページの録画一覧を取得する際は、二ページ目以降の取得予約を行う。
                    this.ClearJob("GetRecord");
                    this.RecordList.Clear();
                    for (int i = 2; i <= RecordPage; i++)
                    {
                        this.PushJob(new Job("GetRecord", priority + i, i));
                    }
                }
            }
            // Page 1 entries go to the top. A later page's entries are inserted at position 20,
            // ahead of the pages read before it. Because pages arrive from the last one down, the
            // list ends up as page 1, 2, 3 and so on when page 1 held 20 titles.
            for (int i = 0; i < records.Count; i++)
            {
                var position = (page <= 1) ? i : (i + 20);
                this.RecordList.Insert(position, records[i]);
            }
            return records;
        }

        /// <summary>
        /// Processes the titles from the last entry to the first. Unless RecordFlag is set, each
        /// one is refreshed with the shared group list, then deleted when Flag is 3 or changed when
        /// Flag is 1. Every title is reported as progress together with its outcome in Status.
        /// </summary>
        public void SetRecords(BackgroundWorker worker, List<RecordData> records)
        {
            var group = new List<RecordData>();
            for (int i = 0; i < records.Count; i++)
            {
                var data = records[records.Count - (i + 1)];
                if (this.RecordFlag == false) data.Update(this, group);
                if (data.Flag == 3) // 削除
                {
                    data.Status = (data.Delete(this, records)) ? "削除に成功しました。" : "削除に失敗しました。";
                }
                if (data.Flag == 1) // 変更
                {
                    data.Status = (data.Change(this)) ? "変更に成功しました。" : "変更に失敗しました。";
                }
                // Percent of titles finished before this one. With 4 titles it reports 0, 25, 50
                // and 75.
                var index = i * 100 / records.Count;
                worker.ReportProgress(index, data);
            }
        }

        /// <summary>
        /// Counts titles whose Flag equals flag. With a null grid every title is checked through
        /// the shared dummy row; otherwise only titles whose grid row is selected are counted.
        /// </summary>
        public int GetRecordCount(DataGridView dataGridView, int flag)
        {
            var dummy = new DataGridViewRow();
            var count = 0;
            foreach (var data in RecordList)
            {
                var row = (dataGridView == null) ? dummy : data.GetDataGridViewRow(dataGridView);
                if (row == dummy || row.Selected)
                {
                    if (data.Flag == flag) count++;
                }
            }
            return count;
        }

        #endregion

        #region Reserve

        /// <summary>
        /// A new sorted list of recording and viewing reservations. Changing it does not change
        /// ReserveList or ViewList.
        /// </summary>
        public List<ReserveData> GetReserves()
        {
            var reserves = new List<ReserveData>();
            reserves.AddRange(ReserveList);
            reserves.AddRange(ViewList);
            reserves.Sort();
            return reserves;
        }

        /// <summary>
        /// Reads the list from the device when html is empty; otherwise parses the given result
        /// page. Four empty results in a row return null after three waits. Entries already known
        /// and not expired keep their existing objects, with the new data copied in. Every other
        /// entry gets a GetReserve detail job at priority+1, priority+2 and so on.
        /// </summary>
        public List<ReserveData> GetReserves(string html, int priority)
        {
            int trial = 0;
            List<ReserveData> reserves;
            while (true)
            {
                reserves = string.IsNullOrEmpty(html) ? ReserveData.GetReserves(this) : ReserveData.GetReserves(this, html);
                if (reserves.Count != 0) break;
                if (trial++ >= 3) return null;
                Sleep(Setting.Wait);
            }
            // The extra wait follows only a fresh read from the device, before detail jobs are
            // queued.
            if (string.IsNullOrEmpty(html)) Sleep(Setting.Wait);
            for (int i = 0; i < reserves.Count; i++)
            {
                var data = reserves[i];
                data.Update(SentList);
                var index = this.ReserveList.IndexOf(data);
                if (index != -1 && !data.IsExpire)
                {
                    ReserveList[index].Update(data);
                    reserves[i] = ReserveList[index];
                }
                else
                {
                    this.PushJob(new Job("GetReserve", priority = priority + 1, data));
                }
            }
            // The list is replaced as a whole, so reservations that are no longer on the device
            // drop out.
            ReserveList = reserves;
            return GetReserves();
        }

        /// <summary>
        /// A recording reservation leaves ViewList and is appended, or changed if it already
        /// exists. A viewing reservation is added to ViewList. If it is also a recording
        /// reservation, it is either turned into an inactive one (IsUnchange) or deleted on the
        /// device. With no page returned, the local lists are merged without reading the device.
        /// </summary>
        public List<ReserveData> SetReserve(ReserveData data, int priority)
        {
            string html = string.Empty;
            if (data.IsView == false)
            {
                if(ViewList.Contains(data)) ViewList.Remove(data);
                if (!ReserveList.Contains(data))
                {
                    html = data.Append(this);
                }
                else
                {
                    html = data.Change(this);
                }
            }
            else
            {
                if (!ViewList.Contains(data)) data.Append(ViewList);
                if(ReserveList.Contains(data))
                {
                    if (data.IsUnchange)
                    {
                        data.IsView = data.IsActive = false;
                        html = data.Change(this);
                        data.IsUnchange = false;
                    }
                    else html = data.Delete(this);
                }
            }
            return string.IsNullOrEmpty(html) ? GetReserves() : GetReserves(html, priority);
        }

        #endregion

        #region Station & Mode

        public Station GetStation(string text)
        {
            // Splits at the first space or no-break space: the part before it is the channel code,
            // the rest is the station text. Text with no separator has an empty code. For example,
            // "BS 101" gives code "BS" and value "101".
            var match = Regex.Match(text, "^((?<channel>.+?)[\u00A0 ])?(?<station>.+?)$");
            var code = match.Groups["channel"].Value.Trim();
            var value = match.Groups["station"].Value.Trim();

            foreach (var channel in this.ChannelList)
            {
                foreach (var station in channel.StationList)
                {
                    if (string.Equals(station.Name, text)) return station.Clone(); // ex. 地デジ (VHF) 1
                    // For auxiliary stations the code "L" stands for the channel name.
                    if ((string.Equals(channel.Name, code)) || (station.IsAux && string.Equals(code, "L")))
                    {
                        var compare = station.Clone();
                        // Parses value through the Text setter. "101" becomes Main 10 and Sub 1;
                        // text that is not a number becomes 0.
                        compare.Text = value;
                        if (station.Main == compare.Main)
                        {
                            if (station.IsAux) // ex. L4 兵庫 (4B-L)
                            {
                                if (station.Sub != compare.Sub) continue;
                                return compare;
                            }
                            else if (station.IsNhkBS) // ex. BS 1 NHK BS1 (BS11)
                            {
                                // On the NHK BS channel a sub number within 1 still counts as a
                                // match, so 101 matches a station with Sub 0, 1 or 2.
                                if (Math.Abs(station.Sub - compare.Sub) >= 2) continue;
                                return compare;
                            }
                            return compare; // ex. 地上波1 1 読売テレビ (放送なし)
                        }
                    }
                }
            }
            return Station.Empty;
        }

        /// <summary>
        /// Returns the first mode in ModeList whose Name occurs anywhere in text, so the order of
        /// ModeList decides between names where one contains another. A null text returns
        /// Mode.Empty.
        /// </summary>
        public Mode GetMode(string text)
        {
            foreach (var mode in this.ModeList)
            {
                if ((text != null) && text.Contains(mode.Name)) return mode;
            }
            return Mode.Empty;
        }

        #endregion

        #region HTMLPageOperation

        public string DownloadString(Uri uri)
        {
            return TryAndWait(uri, string.Empty);
        }

        public string UploadString(Uri uri, string data)
        {
            return TryAndWait(uri, data);
        }

        /// <summary>
        /// Posts data when it is not empty and downloads otherwise. While the device answers with
        /// its busy page it retries, waiting Setting.First the first time and Setting.Second after
        /// that. With Trial 3 that is at most three requests, and the last response is returned
        /// even if it is still the busy page.
        /// </summary>
        public string TryAndWait(Uri uri, string data)
        {
            var count = 0;
            string result;
            do
            {
                result = !string.IsNullOrEmpty(data) ? this.Client.UploadString(uri, data) : this.Client.DownloadString(uri);
                if (!Regex.Match(result, "DIGAと通信中です。しばらくお待ちください。").Success) break;
                this.Sleep((count++ == 0) ? this.Setting.First : this.Setting.Second);
            }
            while (count < this.Setting.Trial);
            return result;
        }

        /// <summary>
        /// Waits in 100 ms steps and runs Application.DoEvents at each step. It stops when the time
        /// is reached, when IsCanceled is set, or when more than one minute remains, so any request
        /// longer than a minute ends after the first step.
        /// </summary>
        public void Sleep(int millisecond)
        {
            var limit = DateTime.Now.AddMilliseconds(millisecond);
            var space = new TimeSpan(0, 1, 0);
            while (IsCanceled == false)
            {
                Application.DoEvents();
                Thread.Sleep(100);
                TimeSpan diff = limit - DateTime.Now;
                if (diff.Ticks <= 0 || diff > space) break;
            }
        }

        #endregion

        #region HTMLOperation

        private delegate bool LoginDelegate(string password);

        /// <summary>
        /// Runs the string overload on the form's thread through Invoke, because the WebBrowser is
        /// created and driven there rather than on the worker thread.
        /// </summary>
        public bool Login(Form form)
        {
            return (bool)form.Invoke((LoginDelegate)this.Login, Setting.CryptoPassword);
        }

        /// <summary>
        /// Loads the login page with the current Unix time as DMY_TIME and waits up to 10 seconds
        /// for DocumentCompleted. It then fills the passwd input and fires onsubmit on login_frm. A
        /// non-empty body counts as success and updates Date.
        /// </summary>
        public bool Login(string password)
        {
            using (var webBrowser = new WebBrowser())
            {
                webBrowser.DocumentCompleted += WebBrowser_DocumentCompleted;
                webBrowser.Tag = false;

                Uri uri = new Uri(this.Setting.Uri, "/cgi-bin/prevLogin.cgi?DMY_TIME=" + GetUnixTime());
                webBrowser.Navigate(uri);

                var date = DateTime.Now;
                // The DocumentCompleted handler sets Tag to true; DoEvents lets that event run
                // while this loop waits.
                while ((bool)webBrowser.Tag == false)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                    if (DateTime.Now - date > new TimeSpan(0, 0, 10)) return false; // 10sec
                }

                var document = webBrowser.Document;

                foreach (HtmlElement element in document.GetElementsByTagName("input"))
                {
                    if (string.Equals(element.Name, "passwd"))
                    {
                        element.SetAttribute("value", password);
                    }
                }

                foreach (HtmlElement element in document.GetElementsByTagName("form"))
                {
                    if (string.Equals(element.Name, "login_frm"))
                    {
                        element.InvokeMember("onsubmit");
                    }
                }

                if (!string.IsNullOrEmpty(webBrowser.Document.Body.OuterHtml))
                {
                    Date = DateTime.Now;
                    return true;
                }
            }
            return false;
        }

        private void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            (sender as WebBrowser).Tag = true;
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, truncated. For example, 1970-01-01 00:01:30 UTC
        /// gives 90.
        /// </summary>
        public static long GetUnixTime()
        {
            return GetUnixTime(DateTime.Now);
        }

        public static long GetUnixTime(DateTime time)
        {
            DateTime unix = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (long)((time.ToUniversalTime() - unix).TotalSeconds);
        }

        public static string GetPostData(string html)
        {
            return GetPostData(html, string.Empty, string.Empty);
        }

        /// <summary>
        /// Reads the form's input values and then sets or adds the field key, when key is not
        /// empty, before building the post body.
        /// </summary>
        public static string GetPostData(string html, string key, string value)
        {
            var dict = GetDictionary(html);
            if (!string.IsNullOrEmpty(key)) dict[key] = value;
            return GetPostData(dict);
        }

        /// <summary>
        /// Joins the pairs as name=value separated by &amp;, in dictionary order. Keys and values
        /// are written as they stand.
        /// </summary>
        public static string GetPostData(Dictionary<string, string> dict)
        {
            var list = new List<string>();
            foreach (KeyValuePair<string, string> pair in dict)
            {
                list.Add(string.Format("{0}={1}", pair.Key, pair.Value));
            }

            return string.Join("&", list.ToArray());
        }

        /// <summary>
        /// Matches each input tag from "&lt;input" up to the first "&gt;" after its value
        /// attribute.
        /// </summary>
        public static Dictionary<string, string> GetDictionary(string html)
        {
            var dict = new Dictionary<string, string>();
            // Attributes must appear in the order type, name, value within one tag; other orders
            // are not picked up. A checkbox counts only when the rest of its tag contains
            // "checked". Inputs without a name are dropped, and a repeated name keeps the last
            // value.
            foreach (Match match in Regex.Matches(html, "<input.*?type=\"(?<type>.*?)\".*?name=\"(?<name>.*?)\".*?value=\"(?<value>.*?)\"(?<checked>.*?)>"))
            {
                if (!string.IsNullOrEmpty(match.Groups["name"].Value) &&
                    (!string.Equals(match.Groups["type"].Value, "checkbox") || match.Groups["checked"].Value.Contains("checked")))
                {
                    dict[match.Groups["name"].Value] = match.Groups["value"].Value;
                }
            }
            return dict;
        }

        /// <summary>
        /// Replaces every no-break space with a normal space.
        /// </summary>
        public static string GetDisplayText(string name)
        {
            return name.Replace("\xA0", " ");
        }

        #endregion

        #region Channel

        /// <summary>
        /// A broadcast channel group with its stations. Equality compares Name only.
        /// </summary>
        public class Channel : IComparable
        {
            public int Index = 0;
            public string Name = "Empty";
            public string Text = string.Empty;
            [XmlArrayItem(typeof(Station))]
            public List<Station> StationList { get; set; }

            public Channel()
            {
                this.Index = 0;
                this.Name = "Empty";
                this.Text = string.Empty;
                this.StationList = new List<Station>();
            }

            public Channel(int index, string name, string text)
            {
                this.Index = index;
                this.Name = name;
                this.Text = text;
                this.StationList = new List<Station>();
            }

            /// <summary>
            /// Deep copy whose stations are renumbered from 1 in list order.
            /// </summary>
            public Channel Clone()
            {
                var channel = new Channel(Index, Name, Text);
                var i = 1;
                foreach (var station in StationList)
                {
                    channel.StationList.Add(station.Clone(i++));
                }
                return channel;
            }

            public int CompareTo(object obj)
            {
                var channel = obj as Channel;
                if (channel == null) return -1;

                var value = this.Index - channel.Index;
                if (value != 0) return value;

                value = String.Compare(this.Name, channel.Name);
                return value;
            }

            public override bool Equals(object obj)
            {
                var channel = obj as Channel;
                if (channel == null) return base.Equals(obj);

                return string.Equals(this.Name, channel.Name);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override string ToString()
            {
                if (this.Equals(DigaClass.Channel.Empty)) return DigaClass.Empty;
                return this.Name;
            }

            /// <summary>
            /// Station.Channel is not serialized, so this sets every station's Channel back to this
            /// group, for example after loading.
            /// </summary>
            public void SetChannel()
            {
                foreach (var station in this.StationList)
                {
                    station.Channel = this;
                }
            }

            /// <summary>
            /// A station gets "全国" when its Code is 0 and "不明" otherwise, unless a region with the
            /// same Code exists. When several regions share a code, the last one wins.
            /// </summary>
            public void SetRegion(List<RegionData> regions)
            {
                foreach (var station in this.StationList)
                {
                    station.Region = (station.Code == 0) ? "全国" : "不明";
                    foreach (var region in regions)
                    {
                        if (region.Code == station.Code)
                        {
                            station.Region = region.Name;
                        }
                    }
                }
            }

            public static Channel Empty = new Channel();
        }

        /// <summary>
        /// One station: Main, Sub and Branch form its number, and Channel links it to its group.
        /// Equality compares Name only.
        /// </summary>
        public class Station : IComparable
        {
            #region Index

            public int Index { get; set; }
            public string Name { get; set; }
            [XmlIgnore]
            public int Main = 0;
            [XmlIgnore]
            public int Sub = 0;
            [XmlIgnore]
            public int Branch = 0;
            public int Code { get; set; }

            /// <summary>
            /// Main and Sub packed as one number, for example Main 10 and Sub 1 make 101. Setting
            /// 101 gives Main 10 and Sub 1.
            /// </summary>
            [XmlIgnore]
            public int Value
            {
                get { return (Main * 10 + Sub); }
                set { Main = value / 10; Sub = value % 10; }
            }

            [XmlIgnore]
            public bool IsAux
            {
                // Auxiliary stations are those whose channel group has the Text "3".
                get { return string.Equals(this.Channel.Text, "3"); }
            }

            [XmlIgnore]
            public bool IsNhkBS
            {
                // True for Main 10 in the channel group whose Text is "4". IsPremium adds Sub of 3
                // or more.
                get { return string.Equals(this.Channel.Text, "4") && (Main == 10); }
            }

            [XmlIgnore]
            public bool IsPremium
            {
                get { return this.IsNhkBS && !(this.Sub < 3); }
            }

            public string Text
            {
                get
                {
                    // Three digits with an optional branch, for example Value 11 gives "011" and
                    // Branch 2 gives "011-2".
                    if (Branch == 0) return string.Format("{0:D3}", this.Value);
                    return string.Format("{0:D3}-{1}", this.Value, this.Branch);
                }
                set
                {
                    // Text that does not match gives Value 0. Branch is set only when a "-n" part
                    // exists; otherwise the old Branch stays.
                    var match = regex.Match(value);
                    var stationval = 0;
                    int.TryParse(match.Groups["value"].Value, out stationval);
                    this.Value = stationval;
                    if (!string.IsNullOrEmpty(match.Groups["branch"].Value))
                    {
                        int.TryParse(match.Groups["branch"].Value, out this.Branch);
                    }
                }
            }

            public string StationText
            {
                // Channel name and number, for example "BS 101".
                get { return string.Format("{0} {1}", this.Channel.Name, this.Text); }
            }

            [XmlIgnore]
            public string Region { get; set; } = string.Empty; // XML:Code

            [XmlIgnore]
            public Channel Channel { get; set; } = new Channel(); // XML:Text

            #endregion

            #region Command

            public Station()
            {
                this.Index = 0;
                this.Name = "Empty";
                this.Value = 0;
                this.Sub = 0;
                this.Branch = 0;
                this.Code = 0;
            }

            public Station(int index, string name, Channel channel, int value, int sub, int branch)
            {
                this.Index = index;
                this.Name = name;
                // Value sets Main and Sub first, then sub overrides Sub, so value 101 with sub 2
                // gives Main 10 and Sub 2.
                this.Value = value;
                this.Sub = sub;
                this.Branch = branch;
                this.Channel = channel;
            }

            public Station Clone()
            {
                return this.Clone(this.Index);
            }

            public Station Clone(int index)
            {
                // The copy shares the same Channel object and copies Code and Region.
                var station = new Station(index, this.Name, this.Channel, this.Value, this.Sub, this.Branch);
                station.Code = this.Code;
                station.Region = this.Region;
                return station;
            }

            public Station Clone(int sub, int branch)
            {
                // Copy with a different sub number and branch, the other fields unchanged.
                var station = Clone();
                station.Sub = sub;
                station.Branch = branch;
                return station;
            }

            public object[] GetObjects(List<RegionData> list)
            {
                // Row cells for a grid: index, region, name and number text.
                return new object[] { Index, Region, Name, Text };
            }

            #endregion

            #region Validating

            public static bool Validating(string value)
            {
                // True for digits with an optional "-digits" branch, such as "101" or "011-2".
                return regex.Match(value).Success;
            }

            private readonly static Regex regex = new Regex(@"^(?<value>\d+?)(-(?<branch>\d+?))?$");

            #endregion

            #region Override

            public static Station Empty = new Station();

            public int CompareTo(object obj)
            {
                var station = obj as Station;
                if (station == null) return -1;

                var value = this.Index - station.Index;
                if (value != 0) return value;

                value = String.Compare(this.Name, station.Name);
                return value;
            }

            public override bool Equals(object obj)
            {
                var station = obj as Station;
                if (station == null) return base.Equals(obj);

                return string.Equals(this.Name, station.Name);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override string ToString()
            {
                // Empty, or any station named "Empty", shows the shared empty text; other names
                // show no-break spaces as spaces.
                if (this.Equals(DigaClass.Station.Empty)) return DigaClass.Empty;
                return DigaClass.GetDisplayText(this.Name);
            }

            #endregion
        }

        #endregion

        #region Drive

        /// <summary>
        /// A recorder drive entry. Name is only a text view of Type, and equality compares that
        /// name.
        /// </summary>
        public class Drive : IComparable
        {
            public int Index { get; set; }
            public string Name
            {
                get { return Type.ToString(); }
                // Enum.Parse throws on a name that is not a DriveType member.
                set { Type = (DriveType)Enum.Parse(typeof(DriveType), value); }
            }
            public string Value { get; set; }
            public DriveType Type { get; set; }

            public bool Default { get; set; }

            public Drive()
            {
                this.Index = 0;
                this.Name = "Empty";
                this.Type = DriveType.Empty;
            }

            public Drive Clone()
            {
                return Clone(this.Index);
            }

            public Drive Clone(int index)
            {
                // Copies Type rather than Name, since Name is derived from Type.
                return new Drive() { Index = index, Value = Value, Type = Type, Default = Default };
            }

            public object[] GetObjects()
            {
                return new object[] { Index, Name, Value, this };
            }

            public static Drive Empty = new Drive();

            public int CompareTo(object obj)
            {
                var drive = obj as Drive;
                if (drive == null) return -1;

                var value = this.Index - drive.Index;
                if (value != 0) return value;

                value = String.Compare(this.Name, drive.Name);
                return value;
            }

            public override bool Equals(object obj)
            {
                var drive = obj as Drive;
                if (drive == null) return base.Equals(obj);

                return string.Equals(this.Name, drive.Name);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override string ToString()
            {
                if (this.Equals(DigaClass.Drive.Empty)) return DigaClass.Empty;
                return this.Name;
            }
        }

        #endregion

        #region Mode

        /// <summary>
        /// A recording mode with a rate used to convert recording times between modes. Equality
        /// compares Name only.
        /// </summary>
        public class Mode : IComparable
        {
            public int Index { get; set; }
            public string Name { get; set; }
            public int Value { get; set; } 
            public double Rate { get; set; }
            [XmlIgnore]
            public string Text
            {
                get { return string.Format("{0:D1}", Value); }
                // Text that is not a number stores 0.
                set { int v; int.TryParse(value, out v); Value = v; } // XML:Value
            }
            public ModeType Type { get; set; }
            [XmlIgnore]
            public string TypeText
            {
                get { return Type.ToString(); }
                // Enum.Parse throws on a name that is not a ModeType member.
                set { Type = (ModeType)Enum.Parse(typeof(ModeType), value); } // XML:Type
            }

            public bool Default { get; set; }

            public Mode()
            {
                this.Index = 0;
                this.Name = "Empty";
                this.Value = 0;
                this.Rate = 1;
                this.Type = ModeType.Empty;
            }

            public Mode Clone()
            {
                return Clone(this.Index);
            }

            public Mode Clone(int index)
            {
                return new Mode() { Index = index, Name = this.Name, Value = this.Value, Rate = this.Rate, Type = this.Type, Default = this.Default };
            }

            public object[] GetObjects()
            {
                return new object[] { Index, Name, Rate, TypeText, this };
            }

            public static double HiVisionRate = 0.9230769230769231;
            public static double StandardRate = 2.3846153846153846;

            /// <summary>
            /// Scales remain by this mode's effective rate divided by mode's effective rate;
            /// HiVision and Standard multiply Rate by their factor. For example, this Standard,
            /// mode HiVision, both Rate 1 and 60 minutes give about 155 minutes. An infinite rate
            /// on either side gives zero.
            /// </summary>
            public TimeSpan GetSpan(TimeSpan remain, Mode mode)
            {
                if (double.IsInfinity(this.Rate) || double.IsInfinity(mode.Rate)) return TimeSpan.Zero; // 0:00

                var sourceBitRate = this.Rate;
                if (this.Type == DigaClass.ModeType.HiVision) sourceBitRate *= HiVisionRate;
                if (this.Type == DigaClass.ModeType.Standard) sourceBitRate *= StandardRate;

                var targetBitRate = mode.Rate;
                if (mode.Type == DigaClass.ModeType.HiVision) targetBitRate *= HiVisionRate;
                if (mode.Type == DigaClass.ModeType.Standard) targetBitRate *= StandardRate;

                return new TimeSpan((long)((remain.Ticks * sourceBitRate) / targetBitRate));
            }

            public static string GetSpanText(TimeSpan span)
            {
                // Hours are not wrapped at 24, so 26 hours 5 minutes prints "26:05".
                return string.Format("{0:D2}:{1:D2}", (int)span.TotalHours, span.Minutes);
            }

            #region Override

            public static Mode Empty = new Mode();

            public int CompareTo(object obj)
            {
                var mode = obj as Mode;
                if (mode == null) return -1;

                int value = this.Index - mode.Index;
                if (value != 0) return value;

                value = String.Compare(this.Name, mode.Name);
                return value;
            }

            public override bool Equals(object obj)
            {
                var mode = obj as Mode;
                if (mode == null) return base.Equals(obj);

                return string.Equals(this.Name, mode.Name);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override string ToString()
            {
                if (this.Equals(DigaClass.Mode.Empty)) return DigaClass.Empty;
                return this.Name;
            }

            #endregion
        }

        #endregion

        #region Job

        /// <summary>
        /// A queued command: Name selects the branch in DoWork and Arg carries its input. Index is
        /// the priority base plus an offset, and Date breaks ties between equal indexes.
        /// </summary>
        public class Job : IComparable
        {
            public string Name;
            public object Arg;
            public DateTime Date;
            /// <summary>
            /// The class part of Index, for example 12290 &gt;&gt; 12 gives Idle (3).
            /// </summary>
            public JobType Priority { get { return (JobType)(Index >> 12); } }

            public int Index = (int)JobType.Normal << 12;
            public bool IsActive = true;
            public bool InAction = false;

            #region Override

            public Job(string name)
            {
                this.Name = name;
                this.Date = DateTime.Now;
            }

            public Job(string name, int priority) : this(name)
            {
                this.Index = priority;
            }

            public Job(string name, object arg) : this(name)
            {
                this.Arg = arg;
            }

            public Job(string name, int priority, object arg) : this(name, priority)
            {
                this.Arg = arg;
            }

            /// <summary>
            /// Running jobs sort first, then active before inactive, then lower Index, then the
            /// older Date.
            /// </summary>
            public int CompareTo(object obj)
            {
                var job = obj as Job;
                if (job == null) return -1;

                int value = this.InAction.CompareTo(job.InAction) * -1;
                if (value != 0) return value;

                value = this.IsActive.CompareTo(job.IsActive) * -1;
                if (value != 0) return value;

                value = this.Index - job.Index;
                if (value != 0) return value;

                value = DateTime.Compare(this.Date, job.Date);
                return value;
            }

            public override bool Equals(object obj)
            {
                // Compares names only, which is what lets ClearJob(name) and DoWork's removal find
                // jobs by name.
                var job = obj as Job;
                if (job == null) return base.Equals(obj);

                return string.Equals(this.Name, job.Name);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override string ToString()
            {
                return this.Name;
            }

            #endregion
        }

        #endregion
    }
}
