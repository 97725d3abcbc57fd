/*
 * Gives each test a fresh Recorder server on a free loopback port and a DigaClass built from the
 * shipped settings redirected to that port. Tests queue jobs through Run or PushJob and then block
 * in Wait, which pumps Windows Forms messages until the worker is idle and the job queue is empty.
 * Dispose closes the client, then the server, and then deletes the temporary settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DIGA録画予約アプリ;
using RecorderStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The recorder stand-in on a free loopback port, and a DigaClass built from the shipped
    /// Setting.xml pointed at it, as the program builds one.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Bench).Assembly.Location);
        public Recorder Recorder = new Recorder();
        public string SettingFile = Path.GetTempFileName();
        public DigaClass Diga;

        public Bench(int titles = 0)
        {
            for (int i = 0; i < titles; i++)
            {
                this.Recorder.Titles.Add(new Recorder.Title() { Date = new DateTime(2026, 11, 1, 19, 0, 0).AddHours(i), Station = "地デジ 011", Name = "番組" + (i + 1), Length = "01:00", Mode = "DR" });
            }
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // the Recorder can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.Recorder.Start(port);

            var xml = File.ReadAllText(Path.Combine(Folder, "Setting.xml")).Replace("127.0.0.1:50080", "127.0.0.1:" + port);
            // The fixed port in the shipped settings is replaced by the chosen one, and every
            // First, Second and Wait value is set to 20.
            File.WriteAllText(this.SettingFile, Regex.Replace(xml, "<(First|Second|Wait)>\\d+<", "<$1>20<"));
            var root = SettingRoot.Deserialize(this.SettingFile);
            root.SetChannel();
            this.Diga = new DigaClass((MainForm)null, root.List[0]);
        }

        public void Run(string name, object arg)
        {
            this.Diga.PushJob(new DigaClass.Job(name, arg));
            this.Wait();
        }

        public void Wait()
        {
            // DoEvents runs messages posted to this thread while it waits; after 30 seconds the
            // loop ends and the assert fails the test.
            var limit = DateTime.Now.AddSeconds(30);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while ((this.Diga.Worker.IsBusy || this.Diga.JobList.Count > 0) && DateTime.Now < limit);
            Assert.True(DateTime.Now < limit, "jobs did not end");
        }

        public DigaClass.Station GetStation(string name)
        {
            // Throws NullReferenceException when no channel has a station of that name, because
            // Find then gives null.
            return this.Diga.ChannelList.Find((c) => c.StationList.Exists((s) => s.Name == name)).StationList.Find((s) => s.Name == name);
        }

        public void Dispose()
        {
            this.Diga.Dispose();
            this.Recorder.Dispose();
            File.Delete(this.SettingFile);
        }
    }
}
