/*
 * Start-up menu that picks the mode of a WinMain window and then closes itself. Each button sets
 * WinMain's menu and reconfigures its tabs. Monitor and Reflash also try to connect and close the
 * menu only when SystemStarted is true; Review closes it once a log file is picked. The mExit flag
 * decides on unload whether closing the menu shuts down the whole application, so MainWindow must
 * be assigned before the window loads. A BackgroundWorker steps a progress bar inside a popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace ZalveLix
{
	/// <summary>
    /// Interaction logic for WinMainMenu.xaml
	/// </summary>
	public partial class WinMainMenu : Window
	{
        private WinMain mMainWindow;
        /// <summary>
        /// Starts true so that closing the window any other way, by the title bar or the Exit
        /// button, ends the application in Window_Unloaded.
        /// </summary>
        private bool mExit = true;
        private BackgroundWorker bgWorker;
        
        public WinMainMenu()
		{
            this.InitializeComponent();
            bgWorker = new BackgroundWorker();
            bgWorker.WorkerReportsProgress = true;
            bgWorker.DoWork += bgWorker_DoWork;
            bgWorker.ProgressChanged += bgWorker_ProgressChanged;
		}

        /// <summary>
        /// Runs on the UI thread that created the worker, so it can touch the progress bar
        /// directly; the bar wraps from Maximum back to Minimum and keeps counting.
        /// </summary>
        private void bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (pgConnectProgress.Value >= pgConnectProgress.Maximum)
            {
                pgConnectProgress.Value = pgConnectProgress.Minimum;
            }

            pgConnectProgress.Value++;
        }

        /// <summary>
        /// Runs on a worker thread, so the popup is opened through the Dispatcher; the loop then
        /// asks for one bar step every 100 ms for as long as the worker runs.
        /// </summary>
        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new Action(() => { this.puProgress.IsOpen = true; }));
            while (true)
            {
                bgWorker.ReportProgress(1);
                System.Threading.Thread.Sleep(100);
            }
        }

        public WinMain MainWindow
        {
            get { return mMainWindow; }
            set { mMainWindow = value; }
        }
        
        public bool Exit
        {
            get { return mExit; }
            set { mExit = value; }
        }

        private void ExitServiceTool(object sender, RoutedEventArgs e)
        {
            mExit = true;
            this.Close();
        }

        private void btnMonitor_Click(object sender, RoutedEventArgs e)
        {
            mMainWindow.CreateLogFileDirectory();
            mMainWindow.SelectedMenu = WinMain.ServiceMenu.Monitor;

            mMainWindow.ConfigTabsPerMenu();
            mMainWindow.ConnectToMonitor();

            // mExit is cleared before Close so that Window_Unloaded keeps the application alive
            // for the main window.
            if (mMainWindow.SystemStarted)
            {
                mExit = false;
                this.Close();

                mMainWindow.MainMenuOn = false;
            }
            else
            {
                MessageBox.Show("Could not connect to the VMIQ!" + Environment.NewLine + 
                                "Please check connection and try again.", "Warning");
            }
        }

        private void btnReview_Click(object sender, RoutedEventArgs e)
        {
            string filePath;
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();

            openFileDialog1.FileName = "Data Log File";
            openFileDialog1.DefaultExt = ".log";
            openFileDialog1.Filter = "log file (*.log)|*.log";
            // Starts the dialog in the SELNEBEX folder under local application data if it exists,
            // otherwise in the user's documents folder.
            string initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SELNEBEX";
            if (!System.IO.Directory.Exists(initialDirectory))
            {
                initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            openFileDialog1.InitialDirectory = initialDirectory;

            // A cancelled dialog returns before WinMain is touched, so the menu stays open.
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filePath = openFileDialog1.FileName;
            }
            else
            {
                return;
            }

            // Mode and tabs are set before the file is loaded; unlike the other modes, MainMenuOn
            // is left true here.
            mMainWindow.SelectedMenu = WinMain.ServiceMenu.Review;
            mMainWindow.ConfigTabsPerMenu();

            // Close main menu
            mExit = false;
            this.Close();

            mMainWindow.MainMenuOn = true;
            mMainWindow.LoadDataLogFile(filePath);
        }

        private void Reflash_Click(object sender, RoutedEventArgs e)
        {
            mMainWindow.SelectedMenu = WinMain.ServiceMenu.Reflash;

            mMainWindow.ConfigTabsPerMenu();
            mMainWindow.ConnectToReflash();

            if (mMainWindow.SystemStarted)
            {
                mMainWindow.StartReflash();

                // Close main menu
                mExit = false;
                this.Close();

                mMainWindow.MainMenuOn = false;
            }
            else
            {
                MessageBox.Show("Could not connect to the VMIQ to reflash. Please check your USB connections and make sure the VMIQ is on.",
                                "VMIQ Connection Error",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
	
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Dereferences MainWindow, so it must be set before the window is shown.
            mMainWindow.MainMenuOn = true;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (mExit)
            {
                App.Current.Shutdown();
            }
        }
	}
}
