/*
 * Drives the recorder control class against a simulated recorder held by a test bench and checks
 * both sides after each job. Most tests set the simulated recorder's fields, run a named job with
 * an argument, then compare the recorder and the class's status. One test queues jobs directly to
 * check error handling, and the last test checks that periodic polling happens only when active.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using DIGA録画予約アプリ;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The status and control jobs against the recorder stand-in.
    /// </summary>
    public class StatusTests
    {
        [Fact]
        public void Status_ReadsRecorderAndRaisesRemainEvent()
        {
            // Each test makes its own bench and disposes it, so no recorder state carries over
            // between tests.
            using (var bench = new Bench())
            {
                var recorder = bench.Recorder;
                recorder.Power = true;
                recorder.Drive = "BD";
                recorder.Station = "BS 101";
                recorder.Mode = "SP";
                recorder.Recording = true;
                recorder.RemainMinutes = 5 * 60;
                // Left null until the handler runs, so a null would show the event never fired.
                var remain = new bool?();
                bench.Diga.Status.RemainEvent += (s, e) => remain = bench.Diga.IsRemain;
                // Before any status read, the status is expected to be undefined.
                Assert.True(bench.Diga.Status.IsUndefined);

                bench.Run("Status", null);

                var status = bench.Diga.Status;
                Assert.False(status.IsUndefined);
                Assert.True(status.Power);
                Assert.Equal(DigaClass.DriveType.BD, status.Drive);
                Assert.Equal("NHK BS", status.Station.Name);
                Assert.Equal("SP", status.Mode.Name);
                Assert.True(status.Recording);
                // The test expects the recorder's 300 remaining minutes in SP to be reported as 11
                // hours 55 minutes.
                Assert.Equal(new TimeSpan(11, 55, 0), status.Remain);
                // The event fired on the read, and with this much time left in SP the flag is
                // false.
                Assert.False(remain);

                // Only the mode changes here, with the same remaining minutes, and the flag is
                // then expected to turn true.
                recorder.Mode = "DR";
                bench.Run("Status", null);
                Assert.True(remain);
            }
        }

        [Fact]
        public void Power_TogglesOrSetsAndSendsNothingWhenThere()
        {
            using (var bench = new Bench())
            {
                // A null argument toggles power, so off becomes on, and a later null turns it back
                // off.
                bench.Run("Power", null);
                Assert.True(bench.Recorder.Power);
                // An explicit value equal to the current state leaves power as it is and records
                // no error.
                bench.Run("Power", true);
                Assert.True(bench.Recorder.Power);
                bench.Run("Power", null);
                Assert.False(bench.Recorder.Power);
                bench.Run("Power", false);
                Assert.False(bench.Recorder.Power);
                Assert.False(bench.Diga.Status.IsError);
            }
        }

        [Fact]
        public void DriveStationMode_ChangeRecorderAndNextStatus()
        {
            using (var bench = new Bench())
            {
                bench.Recorder.Drive = "BD";
                // Null toggles the drive, so BD becomes HDD.
                bench.Run("Drive", null);
                bench.Run("Station", bench.GetStation("BS日テレ"));
                bench.Run("Mode", bench.Diga.ModeList.Find((m) => m.Name == "HX"));

                // Power was never set, yet after these jobs the recorder is expected to be on.
                Assert.True(bench.Recorder.Power);
                Assert.Equal("HDD", bench.Recorder.Drive);
                Assert.Equal("BS 141", bench.Recorder.Station);
                Assert.Equal("HX", bench.Recorder.Mode);
                bench.Run("Status", null);
                Assert.Equal(DigaClass.DriveType.HDD, bench.Diga.Status.Drive);
                Assert.Equal("BS日テレ", bench.Diga.Status.Station.Name);
                Assert.Equal("HX", bench.Diga.Status.Mode.Name);
            }
        }

        [Fact]
        public void RecStopOff_FollowOnRecorder()
        {
            using (var bench = new Bench())
            {
                bench.Run("Rec", true);
                Assert.True(bench.Recorder.Recording);
                bench.Run("Rec", false);
                Assert.False(bench.Recorder.Recording);
                bench.Run("Off", 90);
                Assert.Equal(90, bench.Recorder.OffTimer);
                bench.Run("Rec", true);
                // Stop is expected to end recording and also clear the off timer, both on the
                // recorder and in the status.
                bench.Run("Stop", null);
                Assert.False(bench.Recorder.Recording);
                Assert.Equal(0, bench.Recorder.OffTimer);
                Assert.Equal(0, bench.Diga.Status.OffTimer);
            }
        }

        [Fact]
        public void Command_RecorderRefusesOrUnreachable_SetsErrorAndClearsQueue()
        {
            using (var bench = new Bench())
            {
                // Jobs are queued directly and drained with Wait, so each runs in order without a
                // status read in between.
                bench.Diga.PushJob(new DigaClass.Job("Mode", new DigaClass.Mode() { Name = "LP" }));
                bench.Diga.PushJob(new DigaClass.Job("Off", (object)30));
                bench.Wait();
                Assert.Equal("この操作はできません。", bench.Diga.Status.Error);
                // The off timer stays 0, showing the job queued after the refused one was dropped.
                Assert.Equal(0, bench.Recorder.OffTimer);

                // With the recorder disposed it cannot be reached, so the queued jobs fail and the
                // status records an error.
                bench.Recorder.Dispose();
                bench.Diga.PushJob(new DigaClass.Job("Power", (object)true));
                bench.Diga.PushJob(new DigaClass.Job("Off", (object)30));
                bench.Wait();
                Assert.True(bench.Diga.Status.IsError);
            }
        }

        [Fact]
        public void Timer_ActiveAndQueueEmpty_PushesStatus()
        {
            using (var bench = new Bench())
            {
                bench.Recorder.Power = true;
                bench.Diga.Timer.Interval = 50;
                bench.Diga.Timer.Enabled = true;
                var limit = DateTime.Now.AddSeconds(2);
                // Messages are pumped while sleeping so that a timer ticking through the message
                // loop can fire; while inactive, no status read is expected.
                while (DateTime.Now < limit) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.True(bench.Diga.Status.IsUndefined);

                bench.Diga.IsActive = true;
                limit = DateTime.Now.AddSeconds(10);
                // The loop stops as soon as a status has been read, or after ten seconds.
                while (bench.Diga.Status.IsUndefined && DateTime.Now < limit) { Application.DoEvents(); Thread.Sleep(20); }
                bench.Diga.Timer.Enabled = false;
                // The timer is stopped and pending jobs are drained before asserting, so the
                // checks see a finished status read.
                bench.Wait();
                Assert.False(bench.Diga.Status.IsUndefined);
                Assert.True(bench.Diga.Status.Power);
            }
        }
    }
}
