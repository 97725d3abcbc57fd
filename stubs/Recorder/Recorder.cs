/*
 * Stand-in for the hard-disc recorder, a device that cannot be had here. It is not the recorder:
 * it is a small HTTP server on 127.0.0.1 that keeps in memory what a recorder keeps (power,
 * drive, channel, recording mode, recording on or off, off timer, remaining time, titles and
 * reservations) and serves the pages that DIGA録画予約アプリ reads and posts, changing its state
 * on the posts. It reads and answers in Encoding.Default, as the program's WebClient does.
 *
 * Start: mono Recorder.exe PORT TITLES
 * TITLES is a text file with one recorded title a line, its fields separated by tabs:
 * date (yyyy/MM/dd HH:mm), station (channel and number, as 地デジ 011), title, length (hh:mm)
 * and recording mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace RecorderStub
{
    public class Recorder : IDisposable
    {
        public const string DateFormat = "yyyy/MM/dd HH:mm";
        public const int PageSize = 20;

        /// <summary>
        /// How many times longer than in DR each recording mode can record.
        /// </summary>
        public static readonly Dictionary<string, double> Modes = new Dictionary<string, double>() { { "DR", 1 }, { "HX", 24 / 13.0 }, { "SP", 31 / 13.0 } };

        public bool Power;
        public string Drive = "HDD";
        public string Station = "地デジ 011";
        public string Mode = "DR";
        public bool Recording;
        public int OffTimer;
        /// <summary>
        /// Free space, as minutes of recording in DR.
        /// </summary>
        public int RemainMinutes = 20 * 60;
        public List<Title> Titles = new List<Title>();
        public List<Reserve> Reserves = new List<Reserve>();

        private HttpListener listener = new HttpListener();

        public class Title
        {
            public DateTime Date;
            public string Station, Name, Length, Mode;
        }

        public class Reserve
        {
            public DateTime Start, End;
            public string Station, Title, Mode;
            public bool Active = true;
        }

        public static void Main(string[] args)
        {
            var recorder = new Recorder();
            recorder.Titles = ReadTitles(args[1]);
            recorder.Start(int.Parse(args[0]));
            Console.WriteLine("Recorder stand-in on http://127.0.0.1:{0}/ with {1} titles", args[0], recorder.Titles.Count);
            Thread.Sleep(Timeout.Infinite);
        }

        public static List<Title> ReadTitles(string file)
        {
            var titles = new List<Title>();
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split('\t');
                if (f.Length < 5) continue;
                titles.Add(new Title() { Date = GetDate(f[0]), Station = f[1], Name = f[2], Length = f[3], Mode = f[4] });
            }
            return titles;
        }

        public void Start(int port)
        {
            this.listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            this.listener.Start();
            new Thread(() =>
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = this.listener.GetContext(); }
                    catch { return; }
                    this.Answer(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var form = new Dictionary<string, string>();
            if (request.HasEntityBody)
            {
                var body = new StreamReader(request.InputStream, Encoding.Default).ReadToEnd();
                foreach (var pair in body.Split('&'))
                {
                    var i = pair.IndexOf('=');
                    if (i > 0) form[pair.Substring(0, i)] = HttpUtility.UrlDecode(pair.Substring(i + 1), Encoding.Default);
                }
            }
            string html;
            int no;
            int.TryParse(request.QueryString["no"] ?? (form.ContainsKey("no") ? form["no"] : null), out no);
            lock (this)
            {
                switch (request.Url.AbsolutePath)
                {
                    case "/cgi-bin/status.cgi": html = form.Count == 0 ? this.GetStatus() : this.Control(form); break;
                    case "/cgi-bin/title_list.cgi": html = this.GetTitles(form.ContainsKey("page") ? int.Parse(form["page"]) : 1); break;
                    case "/cgi-bin/title_detail.cgi": html = this.GetTitle(no); break;
                    case "/cgi-bin/title_change.cgi": html = this.ChangeTitle(no, form, false); break;
                    case "/cgi-bin/title_delete.cgi": html = this.ChangeTitle(no, form, true); break;
                    case "/cgi-bin/reserve_list.cgi": html = this.GetReserves(); break;
                    case "/cgi-bin/reserve_detail.cgi": html = form.Count == 0 ? this.GetReserve(no) : this.SetReserve(no, form); break;
                    default: html = null; break;
                }
            }
            var response = context.Response;
            if (html == null) response.StatusCode = 404;
            var bytes = Encoding.Default.GetBytes(html ?? "<html><body>Not Found</body></html>");
            response.ContentType = "text/html";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        #region 機器状態

        private string GetStatus()
        {
            var remain = (int)(this.RemainMinutes * Modes[this.Mode]);
            return Page("<table>"
                + Cell("power", this.Power ? "ON" : "OFF")
                + Cell("drive", this.Drive)
                + Cell("station", this.Station)
                + Cell("mode", this.Mode)
                + Cell("remain", string.Format("{0}:{1:D2}", remain / 60, remain % 60))
                + Cell("rec", this.Recording ? "ON" : "OFF")
                + Cell("offtimer", this.OffTimer.ToString())
                + "</table>");
        }

        private static string Cell(string id, string value)
        {
            return string.Format("<tr><td id=\"{0}\">{1}</td></tr>\n", id, HttpUtility.HtmlEncode(value));
        }

        private string Control(Dictionary<string, string> form)
        {
            var command = form["cmd"];
            var value = form.ContainsKey("value") ? form["value"] : string.Empty;
            if (command == "power") this.Power = !this.Power;
            else if (command == "stop") this.Recording = false;
            else if (!this.Power) return Error("電源が切れています。");
            else if (command == "drive") this.Drive = value;
            else if (command == "station") this.Station = value;
            else if (command == "mode" && Modes.ContainsKey(value)) this.Mode = value;
            else if (command == "rec") this.Recording = value == "on";
            else if (command == "offtimer") this.OffTimer = int.Parse(value);
            else return Error("この操作はできません。");
            if (command == "stop") this.OffTimer = 0;
            return this.GetStatus();
        }

        #endregion

        #region 録画一覧

        /// <summary>
        /// The title list shows only with the power on and the HDD chosen; its form asks for the
        /// other pages.
        /// </summary>
        private string GetTitles(int page)
        {
            if (!this.Power || this.Drive != "HDD") return Page("<p>ドライブをHDDに切り替えてください。</p>");
            var pages = Math.Max(1, (this.Titles.Count + PageSize - 1) / PageSize);
            var html = new StringBuilder("<form method=\"post\" action=\"/cgi-bin/title_list.cgi\">\n");
            html.Append(Input("hidden", "page", page.ToString())).Append(Input("hidden", "pages", pages.ToString())).Append("</form>\n<table>\n");
            for (int i = (page - 1) * PageSize; i < this.Titles.Count && i < page * PageSize; i++)
            {
                var t = this.Titles[i];
                html.Append(Row("title", i + 1, t.Date.ToString(DateFormat), t.Station, t.Name, t.Length, t.Mode));
            }
            return Page(html.Append("</table>").ToString());
        }

        private string GetTitle(int no)
        {
            if (no < 1 || this.Titles.Count < no) return Page("<p>タイトルがありません。</p>");
            var t = this.Titles[no - 1];
            return Page("<form method=\"post\" action=\"/cgi-bin/title_change.cgi\">\n"
                + Input("hidden", "no", no.ToString()) + Input("hidden", "date", t.Date.ToString(DateFormat))
                + Input("hidden", "station", t.Station) + Input("hidden", "length", t.Length) + Input("hidden", "mode", t.Mode)
                + Input("text", "title", t.Name) + "</form>");
        }

        /// <summary>
        /// Changes or deletes the title at no, when it is the title of the date sent.
        /// </summary>
        private string ChangeTitle(int no, Dictionary<string, string> form, bool delete)
        {
            if (no < 1 || this.Titles.Count < no || !form.ContainsKey("date") || this.Titles[no - 1].Date.ToString(DateFormat) != form["date"]) return Page("<p>失敗しました。</p>");
            if (delete) this.Titles.RemoveAt(no - 1);
            else this.Titles[no - 1].Name = form["title"];
            return Page("<p>完了しました。</p>");
        }

        #endregion

        #region 予約一覧

        private string GetReserves()
        {
            var html = new StringBuilder("<table>\n");
            for (int i = 0; i < this.Reserves.Count; i++)
            {
                var r = this.Reserves[i];
                html.Append(Row("reserve", i + 1, r.Start.ToString(DateFormat), r.End.ToString(DateFormat), r.Station, r.Title, r.Mode));
            }
            return Page(html.Append("</table>").ToString());
        }

        private string GetReserve(int no)
        {
            if (no < 1 || this.Reserves.Count < no) return Page("<p>予約がありません。</p>");
            var r = this.Reserves[no - 1];
            return Page("<form method=\"post\" action=\"/cgi-bin/reserve_detail.cgi\">\n"
                + Input("hidden", "no", no.ToString()) + Input("text", "title", r.Title)
                + Input("text", "start", r.Start.ToString(DateFormat)) + Input("text", "end", r.End.ToString(DateFormat))
                + Input("text", "station", r.Station) + Input("text", "mode", r.Mode)
                + Input("hidden", "active", r.Active ? "1" : "0") + "</form>");
        }

        /// <summary>
        /// Adds, changes or deletes a reservation and answers with the list, or with an error page
        /// when the reservation is not there or its times or mode are wrong.
        /// </summary>
        private string SetReserve(int no, Dictionary<string, string> form)
        {
            var command = form["cmd"];
            if (command != "add" && (no < 1 || this.Reserves.Count < no)) return Error("予約がありません。");
            if (command == "delete")
            {
                this.Reserves.RemoveAt(no - 1);
                return this.GetReserves();
            }
            var reserve = new Reserve() { Start = GetDate(form["start"]), End = GetDate(form["end"]), Station = form["station"], Title = form["title"], Mode = form["mode"], Active = form["active"] == "1" };
            if (reserve.End <= reserve.Start || !Modes.ContainsKey(reserve.Mode)) return Error("予約の内容が正しくありません。");
            if (command == "add") this.Reserves.Add(reserve);
            else this.Reserves[no - 1] = reserve;
            this.Reserves = this.Reserves.OrderBy((r) => r.Start).ToList();
            return this.GetReserves();
        }

        #endregion

        #region HTML

        private static DateTime GetDate(string text)
        {
            return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
        }

        private static string Page(string body)
        {
            return "<html><body>\n" + body + "\n</body></html>";
        }

        private static string Error(string message)
        {
            return Page("<p class=\"error\">" + message + "</p>");
        }

        private static string Input(string type, string name, string value)
        {
            return string.Format("<input type=\"{0}\" name=\"{1}\" value=\"{2}\">\n", type, name, HttpUtility.HtmlEncode(value));
        }

        private static string Row(string type, int no, params string[] cells)
        {
            var html = new StringBuilder(string.Format("<tr class=\"{0}\"><td>{1}</td>", type, no));
            foreach (var cell in cells) html.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(cell));
            return html.Append("</tr>\n").ToString();
        }

        #endregion
    }
}
