using Calvirel.McQueenUpdater.Flash;
using Calvirel.McQueenUpdater.Windows.Common;
using GPUSBMassStorageStdAgentWrapper;
using System;
using System.Configuration;
using System.IO;
using System.Windows;

namespace Calvirel.McQueenUpdater.Windows.UI.Flows
{
    /// <summary>
    /// Checks that a device is attached, then runs the Updater with the program's settings and
    /// shows its progress. Finishes with one of the Result_ constants.
    /// </summary>
    public partial class FlowUpdate : FlowBase
    {
        public const string Result_NoDevice = "NoDevice";
        public const string Result_Fail = "Fail";
        public const string Result_Success = "Success";

        public FlowUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded comes after Start has returned, so the window has subscribed to Finished by then.
        /// </summary>
        private void FlowUpdate_Loaded(object sender, RoutedEventArgs e)
        {
            using (USBCommnd cmd = new USBCommnd())
            {
                cmd.OpenDevice();
                if (!cmd.IsDeviceValid())
                {
                    this.Finish(Result_NoDevice);
                    return;
                }
            }

            var settings = ConfigurationManager.AppSettings;
            Updater updater = new Updater(bool.Parse(settings["IsOnlyUnlock"]), settings["UpdateNowPicture"], settings["UpdateCompletePicture"])
            {
                BinFileLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["BinFileLocation"])
            };

            // The Updater raises its events on pool threads.
            updater.ProgressChanged += (args) => this.Dispatcher.BeginInvoke(new Action(() => this.progressBar.Value = args.ProgressPercentage));
            updater.Successfully += () => this.Dispatcher.BeginInvoke(new Action(() => this.finishUpdate(Result_Success)));
            updater.Fail += (exc) => this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log.Error(exc);
                this.finishUpdate(Result_Fail);
            }));

            App.CurrentApp.IsUpdating = true;
            updater.Start();
        }

        private void finishUpdate(string result)
        {
            App.CurrentApp.IsUpdating = false;
            this.Finish(result);
        }
    }
}
