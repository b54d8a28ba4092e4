using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using PrileVel.Devices;

namespace ValveTesterApp
{
    /// <summary>
    /// Checks the update server for a newer program or firmware, and sends service requests
    /// there.
    /// </summary>
    public class SoftwareUpdate
    {
        /// <summary>
        /// The update server's base address, from the App.config setting UpdateServer.
        /// </summary>
        public static string Server = ConfigurationManager.AppSettings["UpdateServer"];

        private static readonly HttpClient Http = new HttpClient();

        private readonly UpdateOptions Options;

        public SoftwareUpdate(UpdateOptions options)
        {
            Options = options;
        }

        private static Lang Lang => ((App)Application.Current).Lang;

        /// <summary>
        /// Checks quietly when the period says a check is due since the last one.
        /// </summary>
        public async Task Check(Window owner, ValveTester device)
        {
            DateTime last = Options.LastCheck ?? DateTime.MinValue;
            DateTime due;
            switch (Options.Period)
            {
                case UpdateOptions.PeriodEnum.Daily: due = last.AddDays(1); break;
                case UpdateOptions.PeriodEnum.Weekly: due = last.AddDays(7); break;
                case UpdateOptions.PeriodEnum.Monthly: due = last.AddMonths(1); break;
                default: return;
            }
            if (DateTime.Now >= due)
                await CheckNow(owner, device, true);
        }

        /// <summary>
        /// Offers a newer program when the server has one: on Yes it is downloaded, started, and
        /// this program shuts down. Unless silent, says when there is none or the check failed.
        /// </summary>
        public async Task CheckNow(Window owner, ValveTester device, bool silent)
        {
            try
            {
                string text = await Http.GetStringAsync(Server + "ValveTester.version");
                Options.LastCheck = DateTime.Now;
                if (Version.Parse(text.Trim()) > Assembly.GetExecutingAssembly().GetName().Version)
                {
                    if (YesNoWindow.Show(owner, String.Format(Lang.Words["NewVersion"], text.Trim())) == true)
                    {
                        string setup = Path.Combine(Path.GetTempPath(), "ValveTesterSetup.exe");
                        if (WaiterWindow.Show(owner, Lang.Words["Downloading"], async () => File.WriteAllBytes(setup, await Http.GetByteArrayAsync(Server + "ValveTesterSetup.exe"))) != true)
                            throw new IOException("Download failed");
                        Process.Start(setup);
                        Application.Current.Shutdown();
                    }
                }
                else if (!silent)
                {
                    InfoWindow.Show(owner, Lang.Words["NoNewVersion"]);
                }
            }
            catch
            {
                if (!silent)
                    ErrorWindow.Show(owner, Lang.Words["CheckForUpdateError"]);
            }
        }

        /// <summary>
        /// Tells, on the owner's dispatcher, when the server has firmware newer than the device's;
        /// failures stay silent.
        /// </summary>
        public static async Task Service(Window owner, ValveTester device)
        {
            try
            {
                string text = await Http.GetStringAsync(Server + "ValveTester.firmware");
                if (decimal.Parse(text.Trim(), CultureInfo.InvariantCulture) > device.Version)
                    owner.Dispatcher.Invoke(() => InfoWindow.Show(owner, String.Format(Lang.Words["NewFirmwareVersion"], text.Trim())));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a service request line; throws unless the server accepts it.
        /// </summary>
        public static async Task ServiceLog(string text)
        {
            using (HttpResponseMessage response = await Http.PostAsync(Server + "ServiceLog", new StringContent(text)))
                response.EnsureSuccessStatusCode();
        }
    }
}
