using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DIGA録画予約アプリ
{
    /// <summary>
    /// One recorded title, as the recorder's title list shows it. Saved inside a disc information
    /// file; Flag and Status belong to the editing in this program and are not saved.
    /// </summary>
    public class RecordData : IComparable
    {
        #region フィールド

        /// <summary>
        /// The recorder's pages write dates in this form.
        /// </summary>
        public const string DateFormat = "yyyy/MM/dd HH:mm";

        /// <summary>
        /// The title's place in the recorder's list, from 1.
        /// </summary>
        public int No { get; set; }
        public DateTime Date { get; set; }
        public string Station { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Length { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;

        /// <summary>
        /// 0: unchanged, 1: to be changed, 3: to be deleted.
        /// </summary>
        [XmlIgnore]
        public int Flag { get; set; }

        [XmlIgnore]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// The title's detail page from the last Update: the form that Change and Delete send.
        /// </summary>
        private string html = string.Empty;

        private static readonly Regex regex = new Regex("<tr class=\"title\"><td>(?<no>\\d+)</td><td>(?<date>.*?)</td><td>(?<station>.*?)</td><td>(?<title>.*?)</td><td>(?<length>.*?)</td><td>(?<mode>.*?)</td></tr>");

        #endregion

        #region メソッド

        public RecordData Clone()
        {
            return (RecordData)this.MemberwiseClone();
        }

        /// <summary>
        /// The grid's row that shows this record, or a new row for it when the grid has none.
        /// </summary>
        public DataGridViewRow GetDataGridViewRow(DataGridView dataGridView)
        {
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                if (row.Tag == this) return row;
            }
            var result = new DataGridViewRow() { Tag = this };
            result.CreateCells(dataGridView, this.No, this.Date, this.Station, this.Title, this.Length, this.Mode, this.Status);
            return result;
        }

        #endregion

        #region 録画一覧

        /// <summary>
        /// Reads page 1 of the title list: its titles, the page count (0 when the recorder shows
        /// no list), and the page itself, whose form asks for the later pages.
        /// </summary>
        public static List<RecordData> GetRecords(DigaClass diga, out string html, out int page)
        {
            html = diga.DownloadString(new Uri(diga.Setting.Uri, "/cgi-bin/title_list.cgi"));
            string pages;
            DigaClass.GetDictionary(html).TryGetValue("pages", out pages);
            int.TryParse(pages, out page);
            return GetRecords(html);
        }

        /// <summary>
        /// Reads a later page of the title list with the form of page 1.
        /// </summary>
        public static List<RecordData> GetRecords(DigaClass diga, string html, int page)
        {
            var data = DigaClass.GetPostData(html, "page", page.ToString());
            return GetRecords(diga.UploadString(new Uri(diga.Setting.Uri, "/cgi-bin/title_list.cgi"), data));
        }

        private static List<RecordData> GetRecords(string html)
        {
            var records = new List<RecordData>();
            foreach (Match match in regex.Matches(html))
            {
                records.Add(new RecordData()
                {
                    No = int.Parse(match.Groups["no"].Value),
                    Date = GetDate(match.Groups["date"].Value),
                    Station = HttpUtility.HtmlDecode(match.Groups["station"].Value),
                    Title = HttpUtility.HtmlDecode(match.Groups["title"].Value),
                    Length = match.Groups["length"].Value,
                    Mode = HttpUtility.HtmlDecode(match.Groups["mode"].Value),
                });
            }
            return records;
        }

        /// <summary>
        /// Reads the detail page of the title at No. False when the recorder holds another title
        /// there, or none; otherwise the record joins the group of titles found.
        /// </summary>
        public bool Update(DigaClass diga, List<RecordData> group)
        {
            var html = diga.DownloadString(new Uri(diga.Setting.Uri, "/cgi-bin/title_detail.cgi?no=" + this.No));
            var dict = DigaClass.GetDictionary(html);
            string date;
            if (!dict.TryGetValue("date", out date) || date != this.Date.ToString(DateFormat, CultureInfo.InvariantCulture)) return false;

            this.html = html;
            this.Station = HttpUtility.HtmlDecode(dict["station"]);
            this.Length = dict["length"];
            this.Mode = HttpUtility.HtmlDecode(dict["mode"]);
            group.Add(this);
            return true;
        }

        /// <summary>
        /// Sends the changed title with the detail form read by Update.
        /// </summary>
        public bool Change(DigaClass diga)
        {
            var data = DigaClass.GetPostData(this.html, "title", HttpUtility.UrlEncode(this.Title, diga.Client.Encoding));
            return Send(diga, "/cgi-bin/title_change.cgi", data);
        }

        /// <summary>
        /// Deletes the title with the detail form read by Update.
        /// </summary>
        public bool Delete(DigaClass diga)
        {
            return Send(diga, "/cgi-bin/title_delete.cgi", DigaClass.GetPostData(this.html));
        }

        /// <summary>
        /// Deletes the title, then moves the later records of the list up one place, as the
        /// recorder's numbering does. No record leaves the list.
        /// </summary>
        public bool Delete(DigaClass diga, List<RecordData> records)
        {
            if (!this.Delete(diga)) return false;
            foreach (var data in records)
            {
                if (data.No > this.No) data.No--;
            }
            return true;
        }

        /// <summary>
        /// Reads a date as the recorder's pages write it.
        /// </summary>
        internal static DateTime GetDate(string text)
        {
            return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
        }

        private static bool Send(DigaClass diga, string path, string data)
        {
            return diga.UploadString(new Uri(diga.Setting.Uri, path), data).Contains("完了しました。");
        }

        #endregion

        #region ファイル

        public static void Serialize(string file, List<RecordData> list)
        {
            var xs = new XmlSerializer(typeof(List<RecordData>));
            using (StreamWriter sw = new StreamWriter(file, false, new UTF8Encoding(false)))
            {
                xs.Serialize(sw, list);
            }
        }

        /// <summary>
        /// Writes one line for each record, its fields joined by the separator; a field holding
        /// the separator or a quote is quoted. A header line and the status column when asked.
        /// </summary>
        public static void WriteFile(string file, List<RecordData> list, string separator, bool header, bool status)
        {
            using (StreamWriter sw = new StreamWriter(file, false, Encoding.Default))
            {
                if (header) sw.WriteLine(GetLine(separator, status, "No", "日時", "チャンネル", "タイトル", "時間", "録画モード", "状態"));
                foreach (var data in list)
                {
                    sw.WriteLine(GetLine(separator, status, data.No.ToString(), data.Date.ToString(DateFormat, CultureInfo.InvariantCulture), data.Station, data.Title, data.Length, data.Mode, data.Status));
                }
            }
        }

        private static string GetLine(string separator, bool status, params string[] values)
        {
            var count = status ? values.Length : values.Length - 1;
            var fields = new string[count];
            for (int i = 0; i < count; i++)
            {
                var value = values[i];
                fields[i] = (value.Contains(separator) || value.Contains("\"")) ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
            }
            return string.Join(separator, fields);
        }

        #endregion

        #region Comparison

        public int CompareTo(object obj)
        {
            var data = obj as RecordData;
            if (data == null) return -1;

            var value = this.No - data.No;
            if (value != 0) return value;

            return this.Date.CompareTo(data.Date);
        }

        #endregion
    }
}
