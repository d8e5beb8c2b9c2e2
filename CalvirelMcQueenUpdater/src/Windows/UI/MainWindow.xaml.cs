/*
 * Main window that runs the UI as a loop of flows, each started on gridMain and reporting a result
 * string through Finished. Initialization leads to update, whose result picks the no-device, fail
 * or success flow, and each of those returns to initialization. It also enforces a single running
 * instance and turns unhandled dispatcher exceptions into the fail flow. While an update runs, it
 * asks for confirmation before closing, using gridMask to cover the main grid.
 */
using Calvirel.McQueenUpdater.Windows.UI.Flows;
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.ComponentModel;

namespace Calvirel.McQueenUpdater.Windows.UI
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        bool isConfirmedExit = false;

        public MainWindow()
        {
            InitializeComponent();

            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            this.Closing += MainWindow_Closing;

            FlowInitialization flow = new FlowInitialization();
            flow.Start(this.gridMain).Finished += FlowInitialization_Finished;
        }

        /// <summary>
        /// Another process with the same name counts as a running copy. App.ShowRunningAppWindow is
        /// then called, and this process tries closing, shutdown, Environment.Exit and Kill in
        /// turn, ignoring any failure, and never calls base.BeginInit.
        /// </summary>
        public override void BeginInit()
        {
            // Single instance.
            var currentProcess = Process.GetCurrentProcess();
            var runningProcess = (from process in Process.GetProcesses()
                                  where process.ProcessName == currentProcess.ProcessName && process.Id != currentProcess.Id
                                  select process).FirstOrDefault();
            if (runningProcess != null)
            {
                // Already running
                App.ShowRunningAppWindow();

                try
                {
                    this.Close();
                }
                catch { }
                try
                {
                    Application.Current.Shutdown();
                }
                catch { }
                try
                {
                    Environment.Exit(1);
                }
                catch { }
                try
                {
                    currentProcess.Kill();
                }
                catch { }
            }
            else
            {
                base.BeginInit();
            }
        }

        /// <summary>
        /// While App reports an update in progress and no exit has been confirmed, the close is
        /// cancelled and UCConfirmExit is shown in place of the main grid; creating it pauses the
        /// updater. Yes sets the flag and closes again, which then goes through; No restores the
        /// grids.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!isConfirmedExit && App.CurrentApp.IsUpdating)
            {
                e.Cancel = true;

                UCConfirmExit uc = new UCConfirmExit();
                uc.Confirmed += (isYes) =>
                {
                    if (isYes)
                    {
                        isConfirmedExit = true;
                        this.Close();
                    }
                    else
                    {
                        isConfirmedExit = false;
                        this.gridMask.Visibility = Visibility.Collapsed;
                        this.gridMain.Visibility = Visibility.Visible;
                    }
                };

                this.gridMask.Children.Clear();
                this.gridMask.Children.Add(uc);
                this.gridMask.Visibility = Visibility.Visible;
                this.gridMain.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Logs the exception and marks it handled so the application keeps running, then shows the
        /// fail flow, whose finish restarts initialization.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(e.Exception);
            e.Handled = true;
            FlowUpdateFail flow = new FlowUpdateFail();
            flow.Start(this.gridMain).Finished += FlowUpdateFail_Finished;
        }

        private void FlowInitialization_Finished(string result)
        {
            FlowUpdate flow = new FlowUpdate();
            flow.Start(this.gridMain).Finished += FlowUpdate_Finished;
        }

        /// <summary>
        /// A result matching none of the three constants starts no flow, leaving the window on its
        /// last screen.
        /// </summary>
        private void FlowUpdate_Finished(string result)
        {
            if (result == FlowUpdate.Result_NoDevice)
            {
                FlowNoDevice flow = new FlowNoDevice();
                flow.Start(this.gridMain).Finished += FlowNoDevice_Finished;
            }
            else if (result == FlowUpdate.Result_Fail)
            {
                FlowUpdateFail flow = new FlowUpdateFail();
                flow.Start(this.gridMain).Finished += FlowUpdateFail_Finished;
            }
            else if (result == FlowUpdate.Result_Success)
            {
                FlowUpdateSuccess flow = new FlowUpdateSuccess();
                flow.Start(this.gridMain).Finished += FlowUpdateSuccess_Finished;
            }
        }

        private void FlowNoDevice_Finished(string result)
        {
            FlowInitialization flow = new FlowInitialization();
            flow.Start(this.gridMain).Finished += FlowInitialization_Finished;
        }

        private void FlowUpdateFail_Finished(string result)
        {
            FlowInitialization flow = new FlowInitialization();
            flow.Start(this.gridMain).Finished += FlowInitialization_Finished;
        }

        private void FlowUpdateSuccess_Finished(string result)
        {
            FlowInitialization flow = new FlowInitialization();
            flow.Start(this.gridMain).Finished += FlowInitialization_Finished;
        }
    }
}
