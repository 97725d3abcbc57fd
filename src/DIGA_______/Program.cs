using System;
using System.Windows.Forms;

namespace DIGA録画予約アプリ
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// With arguments the program runs in batch mode on the console; without, it opens the window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                new BatchClass(args).Run();
                return;
            }

            // Visual styles must be enabled before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
