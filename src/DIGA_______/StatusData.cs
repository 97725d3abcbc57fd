using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DIGA録画予約アプリ
{
    /// <summary>
    /// The recorder's state as its status page shows it, and the control commands that change it.
    /// Every command answers with the status page, which is read back at once.
    /// </summary>
    public class StatusData
    {
        #region フィールド

        /// <summary>
        /// Shown for a value that has not been read.
        /// </summary>
        public static string Empty = "----";

        private DigaClass diga;

        /// <summary>
        /// Raised after each status read, so that the remaining time can be checked.
        /// </summary>
        public event EventHandler RemainEvent;

        public string Error { get; set; } = string.Empty;
        public bool IsError { get { return !string.IsNullOrEmpty(this.Error); } }

        /// <summary>
        /// True until the status page has been read once.
        /// </summary>
        public bool IsUndefined { get; set; } = true;

        public bool Power { get; set; }
        public DigaClass.DriveType Drive { get; set; } = DigaClass.DriveType.Undefined;
        public DigaClass.Station Station { get; set; } = DigaClass.Station.Empty;
        public DigaClass.Mode Mode { get; set; } = DigaClass.Mode.Empty;
        public TimeSpan Remain { get; set; }
        public bool Recording { get; set; }
        public int OffTimer { get; set; }

        private Uri Uri { get { return new Uri(this.diga.Setting.Uri, "/cgi-bin/status.cgi"); } }

        #endregion

        #region コンストラクタ

        public StatusData(DigaClass diga)
        {
            this.diga = diga;
        }

        #endregion

        #region メソッド

        public void GetStatus()
        {
            this.SetStatus(this.diga.DownloadString(this.Uri));
        }

        /// <summary>
        /// Toggles the power.
        /// </summary>
        public void ChangePower()
        {
            this.Send("power", string.Empty);
        }

        /// <summary>
        /// Leaves the power in the given state; nothing is sent when it is there already.
        /// </summary>
        public void ChangePower(bool power)
        {
            this.GetStatus();
            if (this.Power != power) this.ChangePower();
        }

        /// <summary>
        /// Changes to the drive marked Default in the setting's drive list.
        /// </summary>
        public void ChangeDrive()
        {
            var drive = this.diga.DriveList.Find((d) => d.Default);
            if (drive != null) this.Send("drive", drive.Value);
        }

        public void ChangeStation(DigaClass.Station station)
        {
            this.Send("station", station.StationText);
        }

        public void ChangeMode(DigaClass.Mode mode)
        {
            this.Send("mode", mode.Name);
        }

        public void SetRecording(bool recording)
        {
            this.Send("rec", recording ? "on" : "off");
        }

        public void SetForcedStop()
        {
            this.Send("stop", string.Empty);
        }

        public void SetOffTimer(int minute)
        {
            this.Send("offtimer", minute.ToString());
        }

        private void Send(string command, string value)
        {
            var dict = new Dictionary<string, string>() { { "cmd", command }, { "value", value } };
            this.SetStatus(this.diga.UploadString(this.Uri, DigaClass.GetPostData(dict)));
        }

        /// <summary>
        /// Reads the status page: each value stands in a cell whose id names it. A page without
        /// them, such as an error page, sets Error and leaves the status as it was.
        /// </summary>
        private void SetStatus(string html)
        {
            var dict = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(html, "<td id=\"(?<key>\\w+)\">(?<value>.*?)</td>"))
            {
                dict[match.Groups["key"].Value] = System.Web.HttpUtility.HtmlDecode(match.Groups["value"].Value);
            }
            if (!dict.ContainsKey("power"))
            {
                var message = Regex.Match(html, "<p class=\"error\">(?<message>.*?)</p>");
                this.Error = message.Success ? message.Groups["message"].Value : "機器状態を取得できませんでした。";
                return;
            }

            this.Power = dict["power"] == "ON";
            var drive = this.diga.DriveList.Find((d) => string.Equals(d.Value, dict["drive"]));
            this.Drive = (drive == null) ? DigaClass.DriveType.Undefined : drive.Type;
            this.Station = this.diga.GetStation(dict["station"]);
            this.Mode = this.diga.GetMode(dict["mode"]);
            var remain = dict["remain"].Split(':');
            this.Remain = new TimeSpan(int.Parse(remain[0]), int.Parse(remain[1]), 0);
            this.Recording = dict["rec"] == "ON";
            this.OffTimer = int.Parse(dict["offtimer"], CultureInfo.InvariantCulture);
            this.IsUndefined = false;

            if (this.RemainEvent != null) this.RemainEvent(this, EventArgs.Empty);
        }

        #endregion
    }
}
