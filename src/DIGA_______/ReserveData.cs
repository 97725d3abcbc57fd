using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace DIGA録画予約アプリ
{
    /// <summary>
    /// One reservation: a recording reservation on the recorder, or a viewing reservation kept in
    /// this program only. Two are the same reservation when they start at the same time on the
    /// same station.
    /// </summary>
    public class ReserveData : IComparable
    {
        #region フィールド

        /// <summary>
        /// The reservation's place in the recorder's list, from 1.
        /// </summary>
        public int Index { get; set; }
        public string Title { get; set; } = string.Empty;
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public TimeSpan Span { get { return this.End - this.Start; } }
        public DigaClass.Station Station { get; set; } = DigaClass.Station.Empty;
        public DigaClass.Mode Mode { get; set; } = DigaClass.Mode.Empty;
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// A viewing reservation, kept in this program's ViewList only.
        /// </summary>
        public bool IsView { get; set; }

        /// <summary>
        /// A viewing reservation that is also on the recorder makes it inactive there instead of
        /// deleting it.
        /// </summary>
        public bool IsUnchange { get; set; }

        /// <summary>
        /// The details have to be read again, because this program has changed the reservation.
        /// </summary>
        public bool IsExpire { get; set; }

        private static readonly Regex regex = new Regex("<tr class=\"reserve\"><td>(?<no>\\d+)</td><td>(?<start>.*?)</td><td>(?<end>.*?)</td><td>(?<station>.*?)</td><td>(?<title>.*?)</td><td>(?<mode>.*?)</td></tr>");

        #endregion

        #region 予約一覧

        public static List<ReserveData> GetReserves(DigaClass diga)
        {
            return GetReserves(diga, diga.DownloadString(new Uri(diga.Setting.Uri, "/cgi-bin/reserve_list.cgi")));
        }

        /// <summary>
        /// Reads the reservations of the recorder's list page.
        /// </summary>
        public static List<ReserveData> GetReserves(DigaClass diga, string html)
        {
            var reserves = new List<ReserveData>();
            foreach (Match match in regex.Matches(html))
            {
                reserves.Add(new ReserveData()
                {
                    Index = int.Parse(match.Groups["no"].Value),
                    Start = RecordData.GetDate(match.Groups["start"].Value),
                    End = RecordData.GetDate(match.Groups["end"].Value),
                    Station = diga.GetStation(HttpUtility.HtmlDecode(match.Groups["station"].Value)),
                    Title = HttpUtility.HtmlDecode(match.Groups["title"].Value),
                    Mode = diga.GetMode(HttpUtility.HtmlDecode(match.Groups["mode"].Value)),
                });
            }
            return reserves;
        }

        #endregion

        #region 更新

        /// <summary>
        /// Reads the details of the reservation at Index.
        /// </summary>
        public void Update(DigaClass diga)
        {
            var dict = DigaClass.GetDictionary(diga.DownloadString(new Uri(diga.Setting.Uri, "/cgi-bin/reserve_detail.cgi?no=" + this.Index)));
            if (!dict.ContainsKey("active")) return;

            this.Title = HttpUtility.HtmlDecode(dict["title"]);
            this.Start = RecordData.GetDate(dict["start"]);
            this.End = RecordData.GetDate(dict["end"]);
            this.Station = diga.GetStation(HttpUtility.HtmlDecode(dict["station"]));
            this.Mode = diga.GetMode(HttpUtility.HtmlDecode(dict["mode"]));
            this.IsActive = dict["active"] == "1";
            this.IsExpire = false;
        }

        /// <summary>
        /// Takes over what only this program knows from the same reservation among those it sent,
        /// which leaves that list; its details are then read again.
        /// </summary>
        public void Update(List<ReserveData> list)
        {
            var index = list.IndexOf(this);
            if (index == -1) return;

            this.IsView = list[index].IsView;
            this.IsUnchange = list[index].IsUnchange;
            this.IsExpire = true;
            list.RemoveAt(index);
        }

        /// <summary>
        /// Refreshes from a newer read of the recorder's list.
        /// </summary>
        public void Update(ReserveData data)
        {
            this.Index = data.Index;
            this.Title = data.Title;
            this.Start = data.Start;
            this.End = data.End;
            this.Station = data.Station;
            this.Mode = data.Mode;
        }

        #endregion

        #region 予約の設定

        /// <summary>
        /// Adds the reservation to the recorder and returns the list page it answers with.
        /// </summary>
        public string Append(DigaClass diga)
        {
            return this.Send(diga, "add");
        }

        /// <summary>
        /// Adds the reservation to a list kept in this program, in start order.
        /// </summary>
        public void Append(List<ReserveData> list)
        {
            list.Add(this);
            list.Sort();
        }

        public string Change(DigaClass diga)
        {
            return this.Send(diga, "change");
        }

        public string Delete(DigaClass diga)
        {
            return this.Send(diga, "delete");
        }

        private string Send(DigaClass diga, string command)
        {
            var encoding = diga.Client.Encoding;
            var dict = new Dictionary<string, string>()
            {
                { "cmd", command },
                { "no", (diga.ReserveList.Find((r) => r.Equals(this)) ?? this).Index.ToString() },
                { "title", HttpUtility.UrlEncode(this.Title, encoding) },
                { "start", HttpUtility.UrlEncode(this.Start.ToString(RecordData.DateFormat, CultureInfo.InvariantCulture), encoding) },
                { "end", HttpUtility.UrlEncode(this.End.ToString(RecordData.DateFormat, CultureInfo.InvariantCulture), encoding) },
                { "station", HttpUtility.UrlEncode(this.Station.StationText, encoding) },
                { "mode", HttpUtility.UrlEncode(this.Mode.Name, encoding) },
                { "active", this.IsActive ? "1" : "0" },
            };
            return diga.UploadString(new Uri(diga.Setting.Uri, "/cgi-bin/reserve_detail.cgi"), DigaClass.GetPostData(dict));
        }

        #endregion

        #region Override

        public int CompareTo(object obj)
        {
            var data = obj as ReserveData;
            if (data == null) return -1;

            var value = this.Start.CompareTo(data.Start);
            if (value != 0) return value;

            return this.Station.CompareTo(data.Station);
        }

        public override bool Equals(object obj)
        {
            var data = obj as ReserveData;
            if (data == null) return base.Equals(obj);

            return this.Start == data.Start && this.Station.Equals(data.Station);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }
}
