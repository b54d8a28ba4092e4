using System;
using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace ValveTesterApp
{
    public partial class App : Application
    {
        /// <summary>
        /// The root of the options file and the name of the control pipe.
        /// </summary>
        public const string Name = "ValveTester";

        /// <summary>
        /// Session.xml and Options.xml live here.
        /// </summary>
        public string LocalStorage { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

        public PrileVel.CommandLine CommandLine { get; private set; }

        public Lang Lang { get; } = new Lang();

        /// <summary>
        /// The injector table from DB.csv beside the exe, or null when it can't be read.
        /// </summary>
        public DB DB { get; private set; }

        /// <summary>
        /// When another instance answers on the control pipe, the arguments go there as lines,
        /// then "Activate", and this one exits; otherwise the main window starts.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                using (var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out))
                {
                    pipe.Connect(200);
                    using (var writer = new StreamWriter(pipe))
                    {
                        foreach (string arg in e.Args)
                            writer.WriteLine(arg);
                        writer.WriteLine("Activate");
                    }
                }
                Shutdown();
                return;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
            }

            CommandLine = new PrileVel.CommandLine(e.Args);
            try
            {
                DB = new DB(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB.csv"));
            }
            catch
            {
                DB = null;
            }
            new MainWindow().Show();
        }
    }
}
