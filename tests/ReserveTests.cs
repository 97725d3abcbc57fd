/*
 * Tests the reservation jobs by seeding the server's Reserves directly with Add, or through the
 * client with Make and the Reserve job, then comparing the server's entries with the client's
 * ReserveList and ViewList. The server holds stations as channel and number, while the client uses
 * names from its channel settings, so each comparison also checks that mapping.
 */
using System;
using System.Collections.Generic;
using DIGA録画予約アプリ;
using RecorderStub;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The reservation jobs against the recorder stand-in.
    /// </summary>
    public class ReserveTests
    {
        /// <summary>
        /// Builds a client reservation at 21:00 on the given day, with station and mode looked up
        /// by name; an unknown mode leaves Mode null.
        /// </summary>
        private static ReserveData Make(Bench bench, string title, int day, int hours, string station, string mode)
        {
            var start = new DateTime(2026, 12, day, 21, 0, 0);
            return new ReserveData() { Title = title, Start = start, End = start.AddHours(hours), Station = bench.GetStation(station), Mode = bench.Diga.ModeList.Find((m) => m.Name == mode) };
        }

        /// <summary>
        /// Writes straight into the server's list, bypassing the client and without sorting, so
        /// callers add entries in start order.
        /// </summary>
        private static void Add(Bench bench, string title, int day, int hours, string station, string mode)
        {
            var start = new DateTime(2026, 12, day, 21, 0, 0);
            bench.Recorder.Reserves.Add(new Recorder.Reserve() { Title = title, Start = start, End = start.AddHours(hours), Station = station, Mode = mode });
        }

        private static void Fill(Bench bench)
        {
            Add(bench, "ドラマ", 16, 1, "地デジ 041", "SP");
            Add(bench, "特集", 17, 1, "BS 101", "DR");
            Add(bench, "映画", 18, 2, "BS 141", "DR");
            bench.Run("GetReserve", null);
        }

        [Fact]
        public void Reserve_AddsOnRecorderInStartOrderWithDetails()
        {
            using (var bench = new Bench())
            {
                bench.Run("Reserve", Make(bench, "映画", 20, 2, "BS日テレ", "HX"));
                bench.Run("Reserve", Make(bench, "ニュース & 天気", 18, 1, "NHK総合", "DR"));

                // The server sorts by start after each post, so the later-added but earlier ニュース
                // comes first, and the client's Index follows that order.
                Assert.Equal(new[] { "ニュース & 天気", "映画" }, bench.Recorder.Reserves.ConvertAll((r) => r.Title));
                Assert.Equal("BS 141", bench.Recorder.Reserves[1].Station);
                var list = bench.Diga.ReserveList;
                Assert.Equal(new[] { "ニュース & 天気", "映画" }, list.ConvertAll((r) => r.Title));
                Assert.Equal(new[] { 1, 2 }, list.ConvertAll((r) => r.Index));
                Assert.Equal("BS日テレ", list[1].Station.Name);
                Assert.Equal("HX", list[1].Mode.Name);
                Assert.Equal(new TimeSpan(2, 0, 0), list[1].Span);
                Assert.True(list.TrueForAll((r) => r.IsActive && !r.IsExpire));

                // This one shares the start and station of 映画, and the asserts require that it
                // replaces that entry rather than adding a third; three hours from 21:00 ends at
                // midnight.
                bench.Run("Reserve", Make(bench, "映画（字幕）", 20, 3, "BS日テレ", "DR"));
                Assert.Equal(new[] { "ニュース & 天気", "映画（字幕）" }, bench.Recorder.Reserves.ConvertAll((r) => r.Title));
                Assert.Equal(new DateTime(2026, 12, 21, 0, 0, 0), bench.Recorder.Reserves[1].End);
                Assert.Equal("DR", bench.Recorder.Reserves[1].Mode);
                Assert.Equal(string.Empty, bench.Diga.Status.Error);
                Assert.Equal(new[] { "ニュース & 天気", "映画（字幕）" }, bench.Diga.ReserveList.ConvertAll((r) => r.Title));
                Assert.Equal("DR", bench.Diga.ReserveList[1].Mode.Name);
            }
        }

        [Fact]
        public void GetReserve_ReadsListThenDetailsOrRefreshesOne()
        {
            using (var bench = new Bench())
            {
                Add(bench, "ドラマ", 16, 1, "地デジ 041", "SP");
                Add(bench, "特集", 17, 1, "BS 101", "DR");
                bench.Recorder.Reserves[1].Active = false;

                bench.Run("GetReserve", null);

                var list = bench.Diga.ReserveList;
                Assert.Equal(new[] { "ドラマ", "特集" }, list.ConvertAll((r) => r.Title));
                Assert.Equal(new[] { true, false }, list.ConvertAll((r) => r.IsActive));
                Assert.False(bench.Diga.Status.IsUndefined);

                var first = list[0];
                bench.Recorder.Reserves[0].Title = "ドラマ（最終回）";
                bench.Recorder.Reserves[0].Mode = "HX";
                // Passing a listed reservation rereads only that one and updates the same object
                // in place.
                bench.Run("GetReserve", first);
                Assert.Equal("ドラマ（最終回）", first.Title);
                Assert.Equal("HX", first.Mode.Name);

                bench.Run("GetReserve", null);
                // Rereading the whole list keeps the existing objects.
                Assert.Same(first, bench.Diga.ReserveList[0]);
            }
        }

        [Fact]
        public void SetAndDelReserve_ChangeOrDeleteOnRecorder_FailureSetsError()
        {
            using (var bench = new Bench())
            {
                Fill(bench);

                var data = bench.Diga.ReserveList[1];
                data.End = data.End.AddMinutes(30);
                data.Mode = bench.Diga.ModeList.Find((m) => m.Name == "HX");
                bench.Run("SetReserve", data);
                Assert.Equal(new DateTime(2026, 12, 17, 22, 30, 0), bench.Recorder.Reserves[1].End);
                Assert.Equal("HX", bench.Recorder.Reserves[1].Mode);

                bench.Run("DelReserve", bench.Diga.ReserveList[0]);
                Assert.Equal(new[] { "特集", "映画" }, bench.Recorder.Reserves.ConvertAll((r) => r.Title));
                Assert.Equal(new[] { "特集", "映画" }, bench.Diga.ReserveList.ConvertAll((r) => r.Title));
                Assert.Equal(1, bench.Diga.ReserveList[0].Index);

                data = bench.Diga.ReserveList[1];
                // An end equal to the start fails the server's End-after-Start check, and the
                // client must turn the error page into Status.Error; the entry keeps its end two
                // hours after 21:00.
                data.End = data.Start;
                bench.Run("SetReserve", data);
                Assert.Equal("予約の変更に失敗しました。", bench.Diga.Status.Error);
                Assert.Equal(new DateTime(2026, 12, 18, 23, 0, 0), bench.Recorder.Reserves[1].End);
            }
        }

        [Fact]
        public void ViewReserve_StaysInViewList_RecorderEntryDeletedOrMadeInactive()
        {
            using (var bench = new Bench())
            {
                Fill(bench);

                var view = Make(bench, "中継", 19, 1, "NHK総合", "DR");
                view.IsView = true;
                // A view reservation is kept only in ViewList and never posted, so the server
                // still has three.
                bench.Run("Reserve", view);
                Assert.Equal(3, bench.Recorder.Reserves.Count);
                Assert.Equal(new[] { view }, bench.Diga.ViewList);
                Assert.DoesNotContain(view, bench.Diga.ReserveList);

                // New objects equal to listed reservations reach the recorder's entries.
                var listed = Make(bench, "ドラマ", 16, 1, "日本テレビ", "SP");
                listed.IsView = true;
                // Making a listed reservation a view one deletes its server entry (地デジ 041 matches
                // 日本テレビ) and puts it before view in ViewList, though it was added later.
                bench.Run("Reserve", listed);
                Assert.Equal(new[] { "特集", "映画" }, bench.Recorder.Reserves.ConvertAll((r) => r.Title));
                Assert.Equal(new[] { listed, view }, bench.Diga.ViewList);
                Assert.DoesNotContain(listed, bench.Diga.ReserveList);

                listed = Make(bench, "特集", 17, 1, "NHK BS", "DR");
                listed.IsView = listed.IsUnchange = true;
                // With IsUnchange as well, the server entry stays but is made inactive, and the
                // client's copy shows that too.
                bench.Run("Reserve", listed);
                Assert.Equal(2, bench.Recorder.Reserves.Count);
                Assert.False(bench.Recorder.Reserves[0].Active);
                Assert.False(bench.Diga.ReserveList[0].IsActive);
            }
        }

        [Fact]
        public void RemainTime_SumsSpansInCurrentMode()
        {
            using (var bench = new Bench())
            {
                Add(bench, "ドラマ", 16, 2, "地デジ 041", "DR");
                Add(bench, "映画", 18, 3, "BS 141", "HX");
                // The server reports remaining time as minutes times the DR factor of 1, so 180
                // shows as 3:00 and later 300 as 5:00.
                bench.Recorder.RemainMinutes = 3 * 60;
                bench.Run("GetReserve", null);

                Assert.Equal("DR", bench.Diga.Status.Mode.Name);
                var hx = bench.Diga.ModeList.Find((m) => m.Name == "HX");
                // The two DR hours count as they are, and GetSpan converts the three HX hours into
                // the current mode; the total must stay under four hours.
                Assert.Equal(new TimeSpan(2, 0, 0) + bench.Diga.Status.Mode.GetSpan(new TimeSpan(3, 0, 0), hx), bench.Diga.RemainTime);
                Assert.True(bench.Diga.RemainTime < new TimeSpan(4, 0, 0));
                // IsRemain is true while 3:00 is left and turns false once 5:00 is, more than that
                // total.
                Assert.True(bench.Diga.IsRemain);

                bench.Recorder.RemainMinutes = 5 * 60;
                bench.Run("Status", null);
                Assert.False(bench.Diga.IsRemain);
            }
        }
    }
}
