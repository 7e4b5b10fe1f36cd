/*
 * The main WPF window of a service tool for a controller that is reached through SELNEBEXModule.
 * It reads an XML configuration, connects over USB, polls the controller on background threads,
 * plots ramp and kneel motor current with DynamicDataDisplay, drives reflashing and automated
 * cycle tests, and writes application, data and cycle logs. Window_Loaded builds the module, loads
 * Config\SELNEBEXConfig.xml, wires module events and charts, then opens a modal WinMainMenu that
 * receives this window; the public connect methods, ConfigTabsPerMenu and LoadDataLogFile set up
 * each mode. Module and timer events arrive off the UI thread and reach controls through
 * Dispatcher.Invoke. Worker threads share plain fields such as mMonitor, mConnected and
 * mLogFilePlayerActive, and every log append is serialized on ThreadLock.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows; 
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;

using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources; 
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

using LED; 
using ZalveLix._Utility;
 

using System.Windows.Data;
using Microsoft.Win32;
using ThreadState = System.Threading.ThreadState;
namespace ZalveLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class WinMain : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by UpdateDisplayOnPropertyChanged for the autoTest*Text properties; Window_Loaded
        /// sets DataContext to this window, so XAML bindings to those properties listen here.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The last ramp or kneel step seen by CheckCyclteTestUpdating. A ramp-out or kneel-down is
        /// counted only on the status update where the step first changes to it, and
        /// CheckForNewCycleTest sets it back to Home when the door reports closed.
        /// </summary>
        private WinMain.SELNEBEXCycleStep mTestCycleStep;

        #region Variable Depositories
 
        /// <summary>
        /// Created anew each time the About tab is selected in tbParamData_SelectionChanged, and
        /// shown modeless.
        /// </summary>
        WPFAboutBox1 mAboutBox;
        /// <summary>
        /// Win32 SetParent import, which reparents the child window handle under the new parent
        /// handle and returns the previous parent.
        /// </summary>
        [DllImport("user32", EntryPoint = "SetParent", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr HWNDChild, IntPtr HWNDNewParent);
        /// <summary>
        /// Set by the constructor when any command-line argument equals "bootloader", ignoring
        /// case.
        /// </summary>
        bool mStartedFromBootloader = false;
        /// <summary>
        /// Parsed from the AccessLevel setting. Engineering shows the calibration tab and, in
        /// Monitor mode, the cycle test tab; when the setting is absent the field keeps its
        /// default, Service.
        /// </summary>
        enum AccessLevelType { Service, Engineering }
        AccessLevelType mAccessLevel;

        /// <summary>
        /// Shared by AppendDataLog, AppendAppLog, AppendCycleLog and AppendCycleLogSummary, so
        /// appends from the UI thread, worker threads and timer threads never interleave inside one
        /// file.
        /// </summary>
        private object ThreadLock = new object();
        
        // configuration flags
        public bool AppLog { get; set; }
        /// <summary>
        /// Read from the DataLog setting. StartDataCommunication copies it into the module, and it
        /// gates AppendDataLog and the save prompt in SaveDataLogFile.
        /// </summary>
        public bool DataLog { get; set; }
        /// <summary>
        /// Turned on by buttonAutoTest_Click when a cycle test starts and off by
        /// mCycleTest_NewCycleTestEvent when the test reaches a finished state; every cycle log
        /// writer returns at once while it is false.
        /// </summary>
        public bool CycleLog { get; set; }
        /// <summary>
        /// Owns the connection, the parameter, vehicle, VIN and LED data sets and the LED panel,
        /// and raises the data events handled below; it is created in Window_Loaded before anything
        /// else touches it.
        /// </summary>
        SELNEBEXModule mSELNEBEXModule;
        /// <summary>
        /// Filled in Window_Loaded from the CANBaudrate enum: each key is a member name in upper
        /// case with the "CAN_BAUD_" prefix removed, and each value is that member's integer.
        /// </summary>
        Hashtable mHtBaudrate;

        // Status Flags
        public bool SystemStarted { get; set; }
        /// <summary>
        /// Chooses the tabs ConfigTabsPerMenu shows, how ConnectionLost and ConnectionReconnect
        /// react, and whether PeriodicDataReadThread keeps looping (Monitor or Review only).
        /// </summary>
        public ServiceMenu SelectedMenu { get; set; }
        public bool MainMenuOn { get; set; }
        /// <summary>
        /// True after a successful connect. ConnectToReflash reuses an open connection when this is
        /// set, and btnCalData_Click refuses to open the editor without it.
        /// </summary>
        bool mConnected;
        /// <summary>
        /// Set when the periodic thread times out; ConnectToMonitor then shows a reconnection
        /// message on success, and the reconnect handler clears it afterwards.
        /// </summary>
        bool mConnectionLost;
        /// <summary>
        /// Loop condition of StartPeriodicDataReadThread; clearing it through DisconnectFromMonitor
        /// lets that thread fall out of its loop at the next check.
        /// </summary>
        bool mMonitor;
        /// <summary>
        /// True while in reflash mode. ConnectionLost shows no warning then, and a bootloader
        /// READ_BOOT_INFO message only offers a reflash when this is false.
        /// </summary>
        bool mReflash;
        public enum ServiceMenu { Monitor, Review, Reflash }
        /// <summary>
        /// Header entries are written without a timestamp prefix; every other type gets one.
        /// </summary>
        enum ApplicationLogType { Info = 0, Warning = 1, Error = 2, Packet = 3, FileOnly = 4, Header = 5 }
        enum ApplicationLogFormat { Normal, Bold }

        /// <summary>
        /// FileOnly and Header entries go only to the file; General entries may also appear in the
        /// on-screen panel, and Header entries skip the timestamp.
        /// </summary>
        enum DataLogType { General = 0, FileOnly = 1, Header = 2}
        enum DataLogFormat { Normal, Bold }
        /// <summary>
        /// Read from the ThreadSleepTime setting, in milliseconds. Most device requests are
        /// followed by a sleep of this length, or twice it, to pace traffic to the controller.
        /// </summary>
        int mThreadSleepTime;
        
        /// <summary>
        /// Each thread field is started on demand and replaced only when the previous thread is
        /// Aborted or Stopped, so pressing a button again while one is running starts no second
        /// copy.
        /// </summary>
        Thread PeriodicDataReadThread;
        Thread ParamDataReadThread;
        Thread ParamDataWriteThread;
        Thread RoutineControlThread;
        Thread BootloaderReflashThread;

        /// <summary>
        /// Latched true by StartParamDataReadThread once the controller software version parses as
        /// 1.3 or later; RequestMotorDiagnostics sends nothing until then.
        /// </summary>
        bool mNewparamsOKToRequest;
        /// <summary>
        /// These display and logging options are hard-coded to false or 200 by LoadSELNEBEXXml when
        /// a Settings element is present.
        /// </summary>
        bool mAppLogInfo;
        bool mAppLogWarning;
        bool mAppLogError;
        bool mAppLogPacket;
        bool mAppLogTesterPresent;
        bool mParamEditable;
        bool mDataLogVisible;
        bool mAppLogVisible;
        bool mWarningOfSameLogFile;
        /// <summary>
        /// Empty until CreateLogFileDirectory or CreateAppLogFile fills it; btnViewCycleLogs_Click
        /// opens its file picker here.
        /// </summary>
        string mLogPath = "";
        /// <summary>
        /// Starts as an empty string and becomes null once the user declines to save.
        /// Window_Closing, AppendDataLog and the rename and open buttons all treat null as "no data
        /// log".
        /// </summary>
        string mDataLogFile = "";
        string mAppLogFile = "";
        string mCycleLogFile = "";
        string mCycleLogSummaryFile = "";
        /// <summary>
        /// Sample counters for the live ramp and kneel traces, incremented once per motor sample
        /// and reset to 0 whenever the charts are cleared.
        /// </summary>
        int mRampMotorDataX;
        int mKneelMotorDataX;
        /// <summary>
        /// Capacity given to both motor sample buffers, read from MotorDataBufferSize. Samples are
        /// held back until a buffer is full, then pushed to the chart together.
        /// </summary>
        int mMotorDataBufferSize;
        /// <summary>
        /// Right end of the live chart X range. It is set from a per-model value on the first motor
        /// sample and widened as samples pass it.
        /// </summary>
        int mMaxMotorValueCountToPlot;
        int mChrysler_MaxMotorValueCountToPlot;
        int mHonda_MaxMotorValueCountToPlot;
        int mToyota_MaxMotorValueCountToPlot;
        /// <summary>
        /// Copy of the generic MaxMotorValueCountToPlot setting, used when the first vehicle model
        /// matches none of the model-specific prefixes.
        /// </summary>
        int mMaxMotorValueCountToPlotDefault;
        /// <summary>
        /// Maximum entries kept in the on-screen log panels; older entries at the bottom are
        /// removed after each append.
        /// </summary>
        int mMaxAppLogCountToDisplay;
        int mMaxDataLogCountToDisplay;
        /// <summary>
        /// Read from the DefaultBaudrate setting and stored here.
        /// </summary>
        String mDefaultBaudrate;


        // motor data
        ObservableDataSource<MotorData> mRampMotorData; // can be viewed on ChartPlotter when attached as y data set
        /// <summary>
        /// Holds ramp samples until it reaches capacity; mSELNEBEXModule_NewMotorData then flushes
        /// all of them to mRampMotorData in one go.
        /// </summary>
        List<MotorData> mRampMotorDataBuffer;
        ObservableDataSource<MotorData> mKneelMotorData; // can be viewed on ChartPlotter when attached as y data set
        /// <summary>
        /// Kneel counterpart of mRampMotorDataBuffer, with the same capacity and flush rule.
        /// </summary>
        List<MotorData> mKneelMotorDataBuffer;

        /// <summary>
        /// Image file under LocalApplicationData that Doc_PrintPage draws onto the printed page.
        /// </summary>
        string mScreenshotFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Screenshot.jpeg";
        // request
        SELNEBEXModule.RoutineControlType mRoutineControlType;
        string mRIDHexString;
        /// <summary>
        /// Parameter handed to StartParamDataWriteThread, or written VIN section by section in
        /// Value_TextChanged.
        /// </summary>
        ParamData mParamDataToOverwrite;

        // packet 
        StringBuilder mNewDataPacket = new StringBuilder();
        StringBuilder bootMsg = new StringBuilder();

        // log file
        bool mMotorDataReq;
        /// <summary>
        /// Passed with mMotorDataReq to SendTesterPresentReq; set true in Window_Loaded.
        /// </summary>
        bool mLEDDataReq;
        bool mMotorDataLog;
        
        // communication timeout
        string mLastMessage = "last message";
        /// <summary>
        /// Restarted by every received packet and checked by the periodic thread; if more than
        /// mTimeoutPeriod (10000 ms) passes without a packet, the link is treated as lost.
        /// </summary>
        Stopwatch mTimeoutStopWatch = new Stopwatch();
        long mTimeoutPeriod = 10000;

        // periodic parameter update
        long mPeriodicParametersUpdateTime = 1000;
        Stopwatch mParameterStopWatch = new Stopwatch();

        /// <summary>
        /// Header values gathered for log files. Being a struct held in a field, assignments such
        /// as mDataLogItem.VIN = ... change the field in place.
        /// </summary>
        struct DataLogItem
        {
            public string LogDateTime;
            public string VIN;
            public string Model;
            public string CustomerName;
            public string Mileage;
            public string VisitNotes;
            public string SoftwareVersion;
            public string BootloaderVersion;
            public string RampServiceCount;
            public string RampLifeCount;
            public string KneelServiceCount;
            public string KneelLifeCount;
        }
        DataLogItem mDataLogItem;

        #region grid depo:
        /// <summary>
        /// Set when the user confirms the reflash warning; while true, Connect shows no "cannot
        /// connect" box, because the controller is then expected to be in its bootloader.
        /// </summary>
        bool mReflashInProgress;
        /// <summary>
        /// Vehicle and Diag parameters for review and printing, with duplicates by Name dropped so
        /// that only the first entry of each name is kept.
        /// </summary>
        ObservableCollection<ParamData> mReviewParamDataSet;
        ObservableDataSource<MotorData> mReviewRampMotorVisibleDataSet; // ramp data for review window
        List<MotorData> mReviewRampMotorFullDataSet; // ramp data for review window
        ObservableDataSource<MotorData> mReviewKneelMotorVisibleDataSet; // kneel data for review window
        List<MotorData> mReviewKneelMotorFullDataSet; // kneel data for review window
        /// <summary>
        /// Review-chart sample counters, reset when ConfigTabsPerMenu switches to Review.
        /// </summary>
        int mReviewRampMotorDataX;
        int mReviewKneelMotorDataX;
        /// <summary>
        /// Live-chart viewport limits: X from 0 to mMaxMotorValueCountToPlot, Y from
        /// MOTOR_DATA_MIN_Y to MOTOR_DATA_MAX_Y. Its XRange.End is moved forward as samples arrive.
        /// </summary>
        ViewportAxesRangeRestriction ChartViewportRestriction;
        ViewportAxesRangeRestriction ChartViewportRestriction2;

        /// <summary>
        /// When true, StartParamDataReadThread builds the 500-entry snapshot set starting at
        /// mRampSnapshotDataID.
        /// </summary>
        bool mRampSnapshot;
        /// <summary>
        /// ID of the parameter named "Ramp_Snapshot[0-499]", compared ignoring case;
        /// LoadSELNEBEXXml stores only this ID and adds no ParamData for that entry.
        /// </summary>
        string mRampSnapshotDataID = "";

        #endregion

        #region Event Marker

        /// <summary>
        /// 2000 ms one-shot used by btnDeploy_Click: the deploy button stays disabled until it
        /// fires.
        /// </summary>
        static System.Timers.Timer mDelayCommand;
        /// <summary>
        /// Interval is five tester-present cycles, and every motor sample restarts it, so it fires
        /// only after motor data has stopped; for a 100 ms cycle that is 500 ms without samples.
        /// </summary>
        static System.Timers.Timer mDetectEvent;
        /// <summary>
        /// True between motor events. When it is true and the ramp reports in, the next motor
        /// sample clears both traces so a new event starts on an empty chart.
        /// </summary>
        bool mEventEnded;
        bool mEventMarkerAdded;

        /// <summary>
        /// Point markers drawn over the same data sources as the ramp and kneel line graphs.
        /// </summary>
        MarkerPointsGraph mRampMotorDataMarkers;
        MarkerPointsGraph mKneelMotorDataMarkers;

        TextBlock mtbKneelMaxLabel;
        TextBlock mtbRampMaxLabel;
        ToolTip mMaxRampCurrentLabel = new ToolTip();
        ToolTip mMaxKneelCurrentLabel = new ToolTip();
        /// <summary>
        /// Horizontal reference lines drawn at 15 (ramp) and 20 (kneel) on the live chart's Y axis.
        /// </summary>
        HorizontalLine mMaxRampCurrentLine;
        HorizontalLine mMaxKneelCurrentLine;

        /// <summary>
        /// Ensures the model-based X span is chosen only once, on the first motor sample after
        /// load.
        /// </summary>
        bool mGraphSpanUpdated;

        #endregion
        #endregion

        #region String Constant Depositories

        /// <summary>
        /// Chart bounds: Y runs from -0.5 to 20.5, a half-unit margin around 0 to 20, used for both
        /// live and printed charts; MOTOR_DATA_MIN_X is the left edge of the X range.
        /// </summary>
        const double MOTOR_DATA_MAX_X = 100.0; // 100 mSec
        const double MOTOR_DATA_MIN_X = 0.0;
        const double MOTOR_DATA_MAX_Y = 20.5; // 20 A max
        const double MOTOR_DATA_MIN_Y = -0.5;

        #endregion

        #region String Searach Functions

        /// <summary>
        /// Steps of one deploy-and-stow cycle as tracked by CheckCyclteTestUpdating: Home, RampOut,
        /// KneelDown, WaitStow, KneelUp and RampIn are the values it assigns.
        /// </summary>
        private enum SELNEBEXCycleStep
        {
            Home = 0,
            DoorOpen,
            RampOut,
            KneelDown,
            WaitStow,
            KneelUp,
            RampIn,
            DoorClose,
        }
        #endregion

        /// <summary>
        /// Scans the command line, builds the XAML tree, hooks the process-wide exception handler
        /// and puts the assembly version into the title; devices and data are set up later in
        /// Window_Loaded.
        /// </summary>
        public WinMain()
        {
            mStartedFromBootloader = false;
            string[] commandArgs = System.Environment.GetCommandLineArgs();
            // GetCommandLineArgs returns the program path as its first element, so that element is
            // compared too; the flag is set if any element matches.
            if (commandArgs.Length > 0)
            {
                foreach (var arg in commandArgs)
                {
                    if (arg.ToLower() == "bootloader") { mStartedFromBootloader = true; }
                }
            }
            InitializeComponent();
            // The handler only reports the error; for an unhandled exception the runtime still
            // ends the process after this event has run.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            SystemStarted = false;
            AppLog = false;

            this.Title = "VMIQ Service Tool - " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Collects the message of the exception and up to three nested inner exceptions, one per
        /// line. For the wrapper thrown by Window_Loaded that gives "SELNEBEXModule was not
        /// loaded." followed by the module's own message.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            StringBuilder exMsg = new StringBuilder();
            Exception ex = (Exception)e.ExceptionObject;
            if(ex != null)
            {
                exMsg.AppendLine(ex.Message);
                if(ex.InnerException != null)
                {
                    exMsg.AppendLine(ex.InnerException.Message);
                    if (ex.InnerException.InnerException != null)
                    {
                        exMsg.AppendLine(ex.InnerException.InnerException.Message);
                        if (ex.InnerException.InnerException.InnerException != null)
                        {
                            exMsg.AppendLine(ex.InnerException.InnerException.InnerException.Message);
                        }
                    }
                }
            }
            MessageBox.Show(string.Format("Unhandled Exception: {0}", exMsg.ToString()), "VMIQ PC Service Tool: Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #region service menu
        /// <summary>
        /// Exposes the live ramp and kneel sources for binding, and passes them to PrintScreen in
        /// PrintCurrentScreen.
        /// </summary>
        public ObservableDataSource<MotorData> RampMotorData { get { return mRampMotorData; } }
        public ObservableDataSource<MotorData> KneelMotorData { get { return mKneelMotorData; } }

        #region Event Handler

        /// <summary>
        /// This is the main function that runs upon loading the service tool. 
        /// The majority of the initial components of the GUI are instantiated 
        /// here. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //create the SELNEBEXModule object
            try
            {
                // Any failure while constructing the module is wrapped and rethrown, which ends
                // Window_Loaded before any other setup runs.
                mSELNEBEXModule = new SELNEBEXModule(6, Orientation.Horizontal, SELNEBEXModule.LanlaTroType.USB);
            }
            catch (Exception ex)
            {
                throw new Exception("SELNEBEXModule was not loaded.", ex);
            }
            //load the data from the xml file
            LoadSELNEBEXXml(System.Environment.CurrentDirectory + "\\Config\\SELNEBEXConfig.xml");

            //set defaults
            lblCommunication.Visibility = Visibility.Hidden;
            // The communication, port and baud rate selectors and the log border are hidden;
            // Connect accepts only USB and throws for the other types.
            cmbCommunication.Visibility = Visibility.Hidden;
            lblPort.Visibility = Visibility.Hidden;
            cmbPort.Visibility = Visibility.Hidden;
            lblBaudRate.Visibility = Visibility.Hidden;
            cmbBaudRate.Visibility = Visibility.Hidden;
            bdLog.Visibility = Visibility.Hidden;

            //hide/show calibration data tab depending on access level
            if (mAccessLevel == AccessLevelType.Engineering)
            {
                // mAccessLevel comes from the XML loaded just above, so this choice depends on
                // LoadSELNEBEXXml running first.
                tbCal.Visibility = Visibility.Visible;
            }
            else
            {
                tbCal.Visibility = Visibility.Hidden;
            }
            //this is hardcoded
            pgAppLog.Visibility = Visibility.Hidden;
            
            //disable buttons that you need to be connected for
            ControlStateOnLoad();

            //remove parameter edit capability
            if (!mParamEditable)
            {
                // Drops the fourth column (index 3) of the calibration grid. mParamEditable is
                // false both by default and after the Settings branch of LoadSELNEBEXXml, so the
                // column is removed unless something else sets the flag.
                gvCalData.Columns.RemoveAt(3);
            }
            //hide datalog if not visible - however, log file will be created
            if (!mDataLogVisible)
            {
                // Hides only the on-screen panel; whether a data log file is written still depends
                // on DataLog.
                spDataLog.Visibility = Visibility.Hidden;
            }
            //hide app log if not visible - no log file will be created
            if (!mAppLogVisible)
            {
                // Hides the application log panel; AppendAppLog and AppendCycleLog still trim it
                // when mAppLogVisible is true.
                spAppLog.Visibility = Visibility.Hidden;
            }

            // Populate Combobox Communication
            cmbCommunication.Items.Add("USB");
            // Index 0 is "USB"; cmbCommunication_SelectionChanged fills the port list only for
            // that index.
            cmbCommunication.Items.Add("CAN");
            cmbCommunication.SelectedIndex = 0;
            
            //populate the baudrate combobox and choose the default
            foreach(VehicleData data in mSELNEBEXModule.VehicleDataSet)
            {
                // The baud rate box lists vehicle names from the Vehicles section of the XML, in
                // file order.
                cmbBaudRate.Items.Add(data.Name);
            }
            cmbBaudRate.SelectedIndex = 0;
             

            // Baudrate Hashtable
            mHtBaudrate = new Hashtable();
            foreach (CANDefinition.CANBaudrate c in Enum.GetValues(typeof(CANDefinition.CANBaudrate)))
            {
                // Maps each CAN baud rate name without its "CAN_BAUD_" prefix to its enum value;
                // Hashtable.Add throws if two names reduce to the same key.
                mHtBaudrate.Add(c.ToString().ToUpper().Replace("CAN_BAUD_", ""), (int)c);
            }

            //setup Ramp and Kneel motor ChartPlotter
            mRampMotorData = new ObservableDataSource<MotorData>();
            // The buffers get their capacity from mMotorDataBufferSize, which must already be
            // loaded from the XML; a capacity of 0 makes every sample go straight to the chart.
            mRampMotorDataBuffer = new List<MotorData>(mMotorDataBufferSize);
            mKneelMotorData = new ObservableDataSource<MotorData>();
            mKneelMotorDataBuffer = new List<MotorData>(mMotorDataBufferSize);

            //add the markers to the service tool
            mRampMotorDataMarkers = new MarkerPointsGraph(mRampMotorData);
            // Markers and line graphs share the same ObservableDataSource, so one append updates
            // both.
            mKneelMotorDataMarkers = new MarkerPointsGraph(mKneelMotorData);
            ChartMotorData.Children.Add(mRampMotorDataMarkers);
            ChartMotorData.Children.Add(mKneelMotorDataMarkers);

            // The chart reads TimeValue as X and CurrentValue as Y from each MotorData item.
            mRampMotorData.SetXMapping(x => x.TimeValue);
            mRampMotorData.SetYMapping(y => y.CurrentValue);
            mKneelMotorData.SetXMapping(x => x.TimeValue);
            mKneelMotorData.SetYMapping(y => y.CurrentValue);




            //setup horizontal bars for max current level
            mMaxKneelCurrentLine = new HorizontalLine(20.0) { Stroke = Brushes.Orange};
            // The labels are placed at fixed canvas offsets (675,10 and 675,87) and take the
            // colour of their lines.
            mtbKneelMaxLabel = new TextBlock();
            mtbKneelMaxLabel.Text = "Max Kneel Current";
            mtbKneelMaxLabel.FontWeight = FontWeights.Bold;
            mtbKneelMaxLabel.Foreground = mMaxKneelCurrentLine.Stroke;
            Canvas.SetLeft(mtbKneelMaxLabel, 675);
            Canvas.SetTop(mtbKneelMaxLabel, 10);
            ChartMotorData.MainCanvas.Children.Add(mtbKneelMaxLabel);

            mMaxRampCurrentLine = new HorizontalLine(15.0) { Stroke = Brushes.Red };
            mtbRampMaxLabel = new TextBlock();
            mtbRampMaxLabel.Text = "Max Ramp Current";
            mtbRampMaxLabel.FontWeight = FontWeights.Bold;
            mtbRampMaxLabel.Foreground = mMaxRampCurrentLine.Stroke;
            Canvas.SetLeft(mtbRampMaxLabel, 675);
            Canvas.SetTop(mtbRampMaxLabel, 87);
            ChartMotorData.MainCanvas.Children.Add(mtbRampMaxLabel);

            ChartMotorData.Children.Add(mMaxKneelCurrentLine);
            ChartMotorData.Children.Add(mMaxRampCurrentLine);

            ChartMotorData.AddLineGraph(mRampMotorData, Colors.Red, 2.0, "Ramp Motor");
            ChartMotorData.AddLineGraph(mKneelMotorData, Colors.Orange, 2.0, "Kneel Motor");
            ChartMotorData.Legend.Foreground = Brushes.Black;
            ChartMotorData.Viewport.AutoFitToView = true;
            // The X range starts at 0 and ends at mMaxMotorValueCountToPlot from the XML; the Y
            // range is fixed by the constants.
            ChartViewportRestriction = new ViewportAxesRangeRestriction() { XRange = new DisplayRange(MOTOR_DATA_MIN_X, mMaxMotorValueCountToPlot), YRange = new DisplayRange(MOTOR_DATA_MIN_Y, MOTOR_DATA_MAX_Y) };
            ChartMotorData.Viewport.Restrictions.Add(ChartViewportRestriction);

            // The print chart is set to fit its view here; PrepareReviewTab later adds a Y
            // restriction and turns fitting off.
            ChartMotorDataPrint.Viewport.AutoFitToView = true;


            //setup event detection timer
            mDelayCommand = new System.Timers.Timer(2000);
            // Kept disabled until btnDeploy_Click enables it.
            mDelayCommand.Enabled = false;

            // TesterPresentSignalCycle comes from the XML, so the interval is fixed here at five
            // cycles; the timer stays off until the first motor sample enables it.
            mDetectEvent = new System.Timers.Timer(mSELNEBEXModule.TesterPresentSignalCycle * 5);

            // Starting as "ended" lets the first sample that arrives with the ramp in clear the
            // charts.
            mEventEnded = true;

            // Set Events to receive new data
            mSELNEBEXModule.NewLEDData += new SELNEBEXModule.LEDDataEventHandler(mSELNEBEXModule_NewLEDData);
            // The module raises these handlers on its own threads, so each handler that touches
            // controls goes through the Dispatcher.
            mSELNEBEXModule.NewLEDColorData += new SELNEBEXModule.LEDColorDataEventHandler(mSELNEBEXModule_NewLEDColorData);
            mSELNEBEXModule.NewParamData += new SELNEBEXModule.ParamDataEventHandler(mSELNEBEXModule_NewParamData);
            mSELNEBEXModule.NewMotorData += new SELNEBEXModule.MotorDataEventHandler(mSELNEBEXModule_NewMotorData);
            mSELNEBEXModule.NewDataReceived += new SELNEBEXModule.NewDataEventHandler(mSELNEBEXModule_NewDataReceived);
            mSELNEBEXModule.NewDataSent += new SELNEBEXModule.NewDataEventHandler(mSELNEBEXModule_NewDataSent);
            mSELNEBEXModule.NewFaultData += new SELNEBEXModule.FaultDataEventHandler(mSELNEBEXModule_NewFaultData);
            mSELNEBEXModule.NewDataLog += new SELNEBEXModule.DataLogEventHandler(mSELNEBEXModule_NewDataLog);
            mSELNEBEXModule.NewLogFileState += new SELNEBEXModule.LogFileStateEventHandler(mSELNEBEXModule_NewLogFileState);
            mSELNEBEXModule.ConnectionLost += new SELNEBEXModule.ConnectionLostHandler(mSELNEBEXModule_ConnectionLost);


            //set delay timer function
            mDelayCommand.Elapsed += new System.Timers.ElapsedEventHandler(mDelayCommand_Elapsed);
            //watches if an event has started but havent ended
            mDetectEvent.Elapsed += new System.Timers.ElapsedEventHandler(mDetectEvent_Elapsed);

            // Reconnect uses the connection-lost delegate type; its handler re-runs the connect
            // method for the current menu.
            mSELNEBEXModule.ConnectionReconnect += new SELNEBEXModule.ConnectionLostHandler(mSELNEBEXModule_ConnectionReconnect);

            // Puts the controls into live-monitoring mode: action buttons enabled, vehicle fields
            // editable, playback controls hidden.
            SetUIButtons(true);


            #region Binding the objects to the logic behind
            // Binding this window as its own DataContext makes the XAML bind to the public
            // properties declared here.
            this.DataContext = this; // bind this class to XAML
            #endregion

            // Default request flags: motor and LED data are asked for with every tester-present
            // poll, and motor logging is off.
            mMotorDataReq = true;
            mLEDDataReq = true;
            mMotorDataLog = false;

            mConnected = false;
            mConnectionLost = false;
            mMonitor = false;
            mReflash = false;

            #region Load LED Pannel Control
            // The LED panel belongs to the module and already holds one LED per XML entry; here it
            // is restyled and placed in spLEDData.
            mSELNEBEXModule.LEDPanel.PanelCaption = string.Empty;
            mSELNEBEXModule.LEDPanel.SetLEDLabelFont(9.0);
            mSELNEBEXModule.LEDPanel.SetLEDSize(40, 65);
            mSELNEBEXModule.LEDPanel.SetLEDMargin(new Thickness(0.0, 0.0, 10.0, 0.0));
            spLEDData.Children.Add(mSELNEBEXModule.LEDPanel);
            #endregion

            // set current date and time
            UpdateCurrentDateTime();
             
            #region Prepare Review
            // Uses the parameter set, so it must run after LoadSELNEBEXXml.
            PrepareReviewTab();
            #endregion

            //initialize the test cycle
            InitialTestCycles();

            //move to the main menu display
            LoadMainMenu();
           
            // LoadMainMenu blocks in ShowDialog, so this line runs only after the main menu window
            // has closed.
            mEventMarkerAdded = false;

        }

        

        /// <summary>
        /// Maps the log playback state onto the playback buttons: Playing enables all four, Stopped
        /// and Done reset Play and show "finished", Paused disables Play; None changes nothing.
        /// </summary>
        private void mSELNEBEXModule_NewLogFileState(object sender, LogFilePlayBack.LogFileStatusArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    switch(e.LogFileState)
                    {
                        case LogFilePlayBack.LogFileStates.Playing:
                            btnPlay.IsEnabled = true;
                            btnPause.IsEnabled = true;
                            btnStop.IsEnabled = true;
                            btnFinishLoad.IsEnabled = true;
                            break;
                        case LogFilePlayBack.LogFileStates.Stopped:
                        case LogFilePlayBack.LogFileStates.Done:
                            btnPlay.IsEnabled = true;
                            btnPlay.Content = "Play";
                            lblPlaybackSpeed.Content = "finished";
                            btnPause.IsEnabled = false;
                            btnStop.IsEnabled = false;
                            btnFinishLoad.IsEnabled = false;
                            break;
                        case LogFilePlayBack.LogFileStates.Paused:
                            btnPlay.IsEnabled = false;
                            btnStop.IsEnabled = true;
                            btnFinishLoad.IsEnabled = true;
                            btnPause.IsEnabled = true;
                            break;
                        case LogFilePlayBack.LogFileStates.None:
                            break;


                    }
                }));
        }

        /// <summary>
        /// Fires once motor samples have stopped for five tester-present cycles. It stops itself so
        /// it fires once per event, marks the event as ended, and then reads the cycle counters on
        /// the timer's thread.
        /// </summary>
        private void mDetectEvent_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            mEventEnded = true;
            mDetectEvent.Stop();

            RequestCycleCounts();
        }

        /// <summary>
        /// Asks only for Battery_Voltage.
        /// </summary>
        private void UpdatePeriodicParameters()
        {
            // Finds the Battery_Voltage entry and sends one read for it, then leaves the loop; if
            // no entry has that name, or playback is active, nothing is sent.
            string HexID = "";
            mSELNEBEXModule.DataTransferMultiPacketSession = false;
            foreach (ParamData param in mSELNEBEXModule.ParamDataSet)
            {
                if (param.Name == "Battery_Voltage")
                {
                    HexID = param.ID;
                }
                if (HexID != "" && !mLogFilePlayerActive)
                {
                    mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(HexID);
                    AppendAppLog(ApplicationLogType.Info, "Read Data(" + HexID + ") has been requested.");
                    // The pause is twice mThreadSleepTime and runs on the calling thread, the
                    // periodic poll thread.
                    Thread.Sleep(mThreadSleepTime * 2);
                    break;
                }
            }

        }

        /// <summary>
        /// Sends one read for each of the four cycle-counter parameters found in the set; HexID is
        /// reset for every other entry so no ID is sent twice in a row by mistake. With
        /// mThreadSleepTime 50, four requests take about 400 ms on the calling thread.
        /// </summary>
        private void RequestCycleCounts()
        {
            string HexID = "";
            mSELNEBEXModule.DataTransferMultiPacketSession = false;
            foreach (ParamData param in mSELNEBEXModule.ParamDataSet)
            {
                switch (param.Name)
                {
                    case "Lifetime_Ramp_Cycle_Count":
                        HexID = param.ID;
                        break;
                    case "Lifetime_Kneel_Cycle_Count":
                        HexID = param.ID;
                        break;
                    case "Service_Ramp_Cycle_Count":
                        HexID = param.ID;
                        break;
                    case "Service_Kneel_Cycle_Count": 
                        HexID = param.ID;
                        break;
                    default:
                        HexID = "";
                        break;
                }
                
                
                // Playback suppresses all requests, since the data then comes from a file.
                if (HexID != "" && !mLogFilePlayerActive)
                {
                    mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(HexID);
                    AppendAppLog(ApplicationLogType.Info, "Read Data(" + HexID + ") has been requested.");
                    Thread.Sleep(mThreadSleepTime * 2);
                }
            }
        }

        private void RequestMotorDiagnostics()
        {
            // Returns at once until the software version check in StartParamDataReadThread has
            // latched mNewparamsOKToRequest.
            if (!mNewparamsOKToRequest)
                return;
            string HexID = "";
            mSELNEBEXModule.DataTransferMultiPacketSession = false;
            foreach (ParamData param in mSELNEBEXModule.ParamDataSet)
            {
                if (param.Type.ToLower() == "motordiag")
                {
                    HexID = param.ID;
                }


                if (HexID != "" && !mLogFilePlayerActive)
                {
                    mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(HexID);
                    AppendAppLog(ApplicationLogType.Info, "Read Data(" + HexID + ") has been requested.");
                    Thread.Sleep(mThreadSleepTime * 2);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread 2 s after a deploy press: re-enables the button on the UI thread
        /// and disables the timer so it fires once per press.
        /// </summary>
        private void mDelayCommand_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDeploy.IsEnabled = true;

                    mDelayCommand.Enabled = false;
                }));
        }
        /// <summary>
        /// Builds the review parameter list and the two review charts; called once from
        /// Window_Loaded after the XML is loaded.
        /// </summary>
        private void PrepareReviewTab()
        {
            #region Prepare Diag
            IEnumerable<ParamData> filteredCollection = from Param in mSELNEBEXModule.ParamDataSet
                                                        where Param.Type == "Vehicle" || Param.Type == "Diag"
                                                        select Param;
            mReviewParamDataSet = new ObservableCollection<ParamData>();
            foreach (ParamData pd in filteredCollection)
            {
                // Keeps the first entry of each Name; a name listed under both Vehicle and Diag
                // appears only once.
                if (mReviewParamDataSet.FirstOrDefault(p => p.Name == pd.Name) == null)
                {
                    mReviewParamDataSet.Add(pd);
                }
            }
            lvDiagDataPrint.ItemsSource = mReviewParamDataSet;
            #endregion

            #region Prepare Motor Data Plotter
            // Each review trace has a visible source bound to the chart and a full list beside it.
            mReviewRampMotorVisibleDataSet = new ObservableDataSource<MotorData>();
            mReviewRampMotorFullDataSet = new List<MotorData>();
            mReviewKneelMotorVisibleDataSet = new ObservableDataSource<MotorData>();
            mReviewKneelMotorFullDataSet = new List<MotorData>();
            mReviewRampMotorVisibleDataSet.SetXMapping(x => x.TimeValue);
            mReviewRampMotorVisibleDataSet.SetYMapping(y => y.CurrentValue);
            mReviewKneelMotorVisibleDataSet.SetXMapping(x => x.TimeValue);
            mReviewKneelMotorVisibleDataSet.SetYMapping(y => y.CurrentValue);

            ChartMotorDataPrint.AddLineGraph(mReviewRampMotorVisibleDataSet, Colors.Red, 2.0, "Ramp Motor");
            ChartMotorDataPrint.AddLineGraph(mReviewKneelMotorVisibleDataSet, Colors.Orange, 2.0, "Kneel Motor");
            ChartMotorDataPrint.Legend.Foreground = Brushes.Black;
            // A mouse handler is attached to the print chart's plotter; the handler takes no
            // action.
            ChartMotorDataPrint.HorizontalAxis.Plotter.MouseLeftButtonDown += Plotter_MouseLeftButtonDown;
            ChartMotorDataPrint.Viewport.AutoFitToView = true;
            ViewportAxesRangeRestriction viewportRestriction = new ViewportAxesRangeRestriction() { YRange = new DisplayRange(MOTOR_DATA_MIN_Y, MOTOR_DATA_MAX_Y) };
            ChartMotorDataPrint.Viewport.Restrictions.Add(viewportRestriction);

            // The Y restriction is added while fitting is on, then fitting is switched off, so the
            // review chart keeps its view as data arrives.
            ChartMotorDataPrint.Viewport.AutoFitToView = false;
            #endregion
        }





        private void Plotter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// Returns the window to its menu state and blocks in the modal WinMainMenu, which gets
        /// this window as MainWindow and Owner.
        /// </summary>
        private void LoadMainMenu()
        {
            mLogFilePlayerActive = false;
            SetUIButtons(true);
            // Row 0 of the main grid is collapsed to zero height.
            gridMain.RowDefinitions[0].Height = new GridLength(0);
            spMainMenu.Visibility = Visibility.Hidden;
            WinMainMenu winMainMenu = new WinMainMenu();
            
            winMainMenu.MainWindow = this;
            winMainMenu.Owner = this;
            winMainMenu.ShowDialog();
        }

        /// <summary>
        /// Shows the tab set for SelectedMenu. Monitor shows vehicle and diagnostic tabs and clears
        /// visit notes, Review relabels the diagnostic tab and resets the review counters, and
        /// Reflash shows only the reflash tab.
        /// </summary>
        public void ConfigTabsPerMenu()
        {
            if (SelectedMenu == ServiceMenu.Monitor)
            {
                tbVehicle.Visibility = Visibility.Visible;
                tbDiag.Visibility = Visibility.Visible;
                // The cycle test tab is available only at Engineering access.
                if(mAccessLevel == AccessLevelType.Engineering)
                {
                    tbCycleTest.Visibility = Visibility.Visible;
                }
                else
                {
                    tbCycleTest.Visibility = Visibility.Hidden;
                }
                tbDiag.Header = "Diagnostic Data";
                tbReview.Visibility = Visibility.Hidden;
                tbReflash.Visibility = Visibility.Hidden;
                tbVehicle.IsSelected = true;
                spLogFilePlayback.Visibility = Visibility.Hidden;
                spRampSystemCommand.Visibility = Visibility.Visible;
                txtVisitNotes.Text = "";
            }
            else if (SelectedMenu == ServiceMenu.Review)
            {
                tbVehicle.Visibility = Visibility.Visible;
                tbDiag.Visibility = Visibility.Visible;
                tbDiag.Header = "Review Log File";
                tbReview.Visibility = Visibility.Hidden;
                tbReflash.Visibility = Visibility.Hidden;
                tbCycleTest.Visibility = Visibility.Hidden;
                tbDiag.IsSelected = true;
                spLogFilePlayback.Visibility = Visibility.Visible;
                spRampSystemCommand.Visibility = Visibility.Hidden;
                mReviewRampMotorDataX = 0;
                mReviewKneelMotorDataX = 0;
                txtVisitNotesPrint.Text = "";
            }
            else if (SelectedMenu == ServiceMenu.Reflash)
            {
                tbVehicle.Visibility = Visibility.Hidden;
                tbDiag.Visibility = Visibility.Hidden;
                tbReview.Visibility = Visibility.Hidden;
                tbCycleTest.Visibility = Visibility.Hidden;
                tbReflash.Visibility = Visibility.Visible;
                spLogFilePlayback.Visibility = Visibility.Hidden;
                tbReflash.IsSelected = true;
            }
        }

        #region Subroutines
        /// <summary>
        /// Clears the four module collections first, so a second load replaces rather than appends.
        /// XmlResolver is null, so no external resources are fetched while parsing. The root
        /// element must be named vmicontroller, ignoring case, otherwise nothing is loaded and no
        /// message is shown.
        /// </summary>
        private void LoadSELNEBEXXml(string xml)
        {
            mSELNEBEXModule.VehicleDataSet.Clear();
            mSELNEBEXModule.ParamDataSet.Clear();
            mSELNEBEXModule.LEDDataSet.Clear(); 
            mSELNEBEXModule.VINDataDic.Clear();

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(xml);
                XmlElement xmlRoot = xmlDoc.DocumentElement;
                if (xmlRoot.Name.ToLower() == "vmicontroller")
                {
                    if (xmlRoot.ChildNodes != null)
                    {
                        // Children are cast to XmlElement; a comment or text node among them makes
                        // the cast throw, which ends up in the catch at the bottom.
                        foreach (XmlElement xmlElem in xmlRoot.ChildNodes)
                        {
                            switch (xmlElem.Name)
                            {
                                case "Settings":
                                    if (xmlElem.ChildNodes != null)
                                    {
                                        foreach (XmlElement xmlChildElem in xmlElem.ChildNodes)
                                        {
                                            // Each setting needs Name and Value attributes; a
                                            // missing one makes .Value throw, while unknown names
                                            // are ignored.
                                            switch(xmlChildElem.Attributes["Name"].Value)
                                            {
                                                case "TesterPresentSignalCycle":
                                                    mSELNEBEXModule.TesterPresentSignalCycle = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "RequestTimeOut":
                                                    mSELNEBEXModule.RequestTimeout = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "ThreadSleepTime":
                                                    mThreadSleepTime = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "DataLog":
                                                    DataLog = Convert.ToBoolean(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "MaxMotorValueCountToPlot":
                                                    mMaxMotorValueCountToPlot = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    mMaxMotorValueCountToPlotDefault = mMaxMotorValueCountToPlot;
                                                    break;
                                                case "Chrysler_MaxMotorValueCountToPlot":
                                                    mChrysler_MaxMotorValueCountToPlot = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "Honda_MaxMotorValueCountToPlot":
                                                    mHonda_MaxMotorValueCountToPlot = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "Toyota_MaxMotorValueCountToPlot":
                                                    mToyota_MaxMotorValueCountToPlot = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "MotorDataBufferSize":
                                                    mMotorDataBufferSize = Convert.ToInt32(xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                                case "DefaultBaudrate":
                                                    mDefaultBaudrate = xmlChildElem.Attributes["Value"].Value;
                                                    break;
                                                case "AccessLevel":
                                                    // Enum.Parse is case sensitive here, so the value
                                                    // must read exactly Service or Engineering.
                                                    mAccessLevel = (AccessLevelType)Enum.Parse(typeof(AccessLevelType), xmlChildElem.Attributes["Value"].Value);
                                                    break;
                                            }
                                        }

                                        //hardcode some standard configurations
                                        mAppLogInfo = false;
                                        // Applied after the loop whatever the XML says, but only
                                        // when a Settings element exists.
                                        mAppLogWarning = false;
                                        mAppLogError = false;
                                        mAppLogPacket = false;
                                        mAppLogTesterPresent = false;
                                        mMaxAppLogCountToDisplay = 200;
                                        mMaxDataLogCountToDisplay = 200;
                                        mParamEditable = false;
                                        mDataLogVisible = false;
                                        mAppLogVisible = false;
                                        mWarningOfSameLogFile = false;
                                    }
                                    break;
                                case "VINs":
                                    if (xmlElem.ChildNodes != null)
                                    {
                                        foreach (XmlElement xmlChildElem in xmlElem.ChildNodes)
                                        {
                                            VINData newVINData = new VINData();
                                            newVINData.Name = xmlChildElem.Attributes["Name"].Value;
                                            newVINData.ID = xmlChildElem.Attributes["ID"].Value;
                                            newVINData.Size = Convert.ToInt32(xmlChildElem.Attributes["Size"].Value);
                                            newVINData.Value = "";
                                            // Dictionary.Add throws on a repeated VIN name, which
                                            // aborts the rest of the load through the catch below.
                                            mSELNEBEXModule.VINDataDic.Add(newVINData.Name, newVINData);
                                        }
                                    }
                                    break;
                                case "Vehicles":
                                    if (xmlElem.ChildNodes != null)
                                    {
                                        foreach (XmlElement xmlChildElem in xmlElem.ChildNodes)
                                        {

                                            VehicleData newVehicleData = new VehicleData();
                                            // The vehicle is added before its fields are filled;
                                            // it is a reference, so the stored entry receives
                                            // them.
                                            mSELNEBEXModule.VehicleDataSet.Add(newVehicleData);
                                            newVehicleData.Name = xmlChildElem.Attributes["Name"].Value;
                                            newVehicleData.BaudRateString = xmlChildElem.Attributes["BaudRate"].Value;
                                            newVehicleData.Model = xmlChildElem.Attributes["Model"].Value;
                                        }
                                    }
                                    break;
                                case "Parameters":
                                    if (xmlElem.ChildNodes != null)
                                    {
                                        foreach (XmlElement xmlChildElem in xmlElem.ChildNodes)
                                        {
                                            // Entries with Visible false are skipped entirely and
                                            // never requested.
                                            if (Convert.ToBoolean(xmlChildElem.Attributes["Visible"].Value))
                                            {
                                                if (xmlChildElem.Attributes["Name"].Value.ToLower() == "ramp_snapshot[0-499]")
                                                {
                                                    mRampSnapshotDataID = xmlChildElem.Attributes["ID"].Value;
                                                }
                                                else
                                                {
                                                    ParamData newParamData = new ParamData();
                                                    mSELNEBEXModule.ParamDataSet.Add(newParamData);
                                                    newParamData.ID = xmlChildElem.Attributes["ID"].Value;
                                                    // IntID is the numeric form of the hex ID, made by
                                                    // Utility.HexStringToInt.
                                                    newParamData.IntID = Utility.HexStringToInt(newParamData.ID);
                                                    newParamData.Name = xmlChildElem.Attributes["Name"].Value;
                                                    newParamData.DisplayName = xmlChildElem.Attributes["DisplayName"].Value;
                                                    newParamData.Size = Convert.ToInt32(xmlChildElem.Attributes["Size"].Value);
                                                    newParamData.Type = xmlChildElem.Attributes["Type"].Value;
                                                    newParamData.Min = xmlChildElem.Attributes["Min"].Value;
                                                    newParamData.Max = xmlChildElem.Attributes["Max"].Value;
                                                    newParamData.Unit = xmlChildElem.Attributes["Unit"].Value;
                                                    // Compatibility defaults to 1.3. "1.4" gives 1 and
                                                    // 4; "2" gives major 2 and then Ver[1] throws, so
                                                    // minor keeps 3; "x.5" fails the first parse and
                                                    // gives 1 and 5; a missing attribute throws before
                                                    // any parse and gives 1.3.
                                                    int majorVersion = 1;
                                                    int minorVersion = 3;
                                                    try
                                                    {
                                                        string[] Ver = xmlChildElem.Attributes["Compatability"].Value.Split(new char[] { '.' });
                                                        if (!int.TryParse(Ver[0], out majorVersion)) { majorVersion = 1; }
                                                        if (!int.TryParse(Ver[1], out minorVersion)) { minorVersion = 3; }
                                                    }
                                                    catch (Exception) { }
                                                    finally
                                                    {
                                                        newParamData.Compatability_Major = majorVersion;
                                                        newParamData.Compatability_Minor = minorVersion;
                                                    }
                                                }
                                                
                                            }

                                        }
                                    }
                                    break;
                                case "LEDs":
                                    if (xmlElem.ChildNodes != null)
                                    {
                                        foreach (XmlElement xmlChildElem in xmlElem.ChildNodes)
                                        {
                                            LEDData newLEDData = new LEDData();
                                            mSELNEBEXModule.LEDDataSet.Add(newLEDData);
                                            newLEDData.Name = xmlChildElem.Attributes["Name"].Value;
                                            newLEDData.DisplayName = xmlChildElem.Attributes["DisplayName"].Value;
                                            newLEDData.Color = xmlChildElem.Attributes["Color"].Value;
                                            // ActiveColor starts equal to the configured Color;
                                            // UpdateLEDs later parses it into the panel colour.
                                            newLEDData.ActiveColor = newLEDData.Color;
                                            newLEDData.State = LEDControl.LEDState.OFF;
                                            newLEDData.OtherColor = xmlChildElem.Attributes["OtherColor"].Value;
                                            LEDPanelControl.LEDPanel.LEDColor ledColor = LEDPanelControl.LEDPanel.LEDColor.None;
                                            // The Color attribute must match a LEDPanel.LEDColor
                                            // name exactly, otherwise Enum.Parse throws and the
                                            // rest of the file is skipped.
                                            ledColor = (LEDPanelControl.LEDPanel.LEDColor)Enum.Parse(typeof(LEDPanelControl.LEDPanel.LEDColor), newLEDData.Color);
                                            mSELNEBEXModule.LEDPanel.AddLED(ledColor, LEDPanelControl.LEDPanel.LEDState.OFF, newLEDData.Name, newLEDData.DisplayName);
                                            // Margin and font are reset for each added LED;
                                            // Window_Loaded later applies its own size, margin and
                                            // font.
                                            mSELNEBEXModule.LEDPanel.SetLEDMargin(new Thickness(3.0, 2.0, 3.0, 2.0));
                                            mSELNEBEXModule.LEDPanel.SetLEDLabelFont(9.5);

                                        }
                                    }
                                    break;
                                case "CycleTestFailureList":
                                    if (xmlElem.ChildNodes != null )
                                    {
                                        // Each child names one failure condition, and its children
                                        // map status names to the expected boolean from InnerText.
                                        // CheckCyclteTestUpdating reports a condition when every
                                        // listed status matches; repeated names throw on Add.
                                        mCycleTestFailureList = new Dictionary<string, Dictionary<string, bool>>();
                                        foreach (XmlElement xmlChildElem in xmlElem.ChildNodes)
                                        {
                                            if(xmlChildElem.ChildNodes != null)
                                            {
                                                Dictionary<string, bool> FailureDictionary = new Dictionary<string, bool>();
                                                string key = xmlChildElem.Attributes["Name"].Value;
                                                foreach (XmlElement xmlChildElem2 in xmlChildElem.ChildNodes)
                                                {
                                                    string key2 = xmlChildElem2.Attributes["Name"].Value;
                                                    bool value = Convert.ToBoolean(xmlChildElem2.InnerText);
                                                    FailureDictionary.Add(key2, value);
                                                }
                                                mCycleTestFailureList.Add(key, FailureDictionary);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Recreates the motor buffers with the configured capacity, connects, and on success
        /// resets header data, clears the charts and starts the polling threads. The timeout
        /// stopwatch is restarted first so the periodic thread does not time out at once.
        /// </summary>
        public void ConnectToMonitor()
        {

            #region initialization of the vectors, values, and therefore the graphs
            mRampMotorDataBuffer = new List<MotorData>(mMotorDataBufferSize);
            mKneelMotorDataBuffer = new List<MotorData>(mMotorDataBufferSize);

            SystemStarted = mSELNEBEXModule.Connect();

            if (SystemStarted)
            {
                mConnected = true;
                mMonitor = true;
                mTimeoutStopWatch.Restart();

                // Timestamp for the data log header, formatted yyyy/MM/dd HH:mm:ss:fff.
                mDataLogItem.LogDateTime = string.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", System.DateTime.Now);
                LoadParameterData();
                mDataLogItem.Mileage = "";
                mDataLogItem.CustomerName = "";
                mDataLogItem.VisitNotes = "";

                mRampMotorData.Collection.Clear();
                mRampMotorDataBuffer.Clear();
                mKneelMotorData.Collection.Clear();
                mKneelMotorDataBuffer.Clear();

                StartDataCommunication();

                // Set when an earlier timeout dropped the link; the reconnect handler clears the
                // flag after this method returns.
                if (mConnectionLost)
                {
                    MessageBox.Show("Reconnection to VMIQ successful.", "VMIQ Reconnect");
                }
            }
            #endregion
        }

        /// <summary>
        /// Turns the LEDs off and clears the mode flags; clearing mMonitor ends the periodic
        /// polling loop at its next check.
        /// </summary>
        public void DisconnectFromMonitor()
        {
            mSELNEBEXModule.LEDPanel.SetLEDStates(0);
            mConnected = false;
            mMonitor = false;
            mReflash = false;
        }

        /// <summary>
        /// Reuses an open connection if there is one. mReflash ends up true only when a connection
        /// exists.
        /// </summary>
        public void ConnectToReflash()
        {
            mMonitor = false;
            mReflash = true;
            if(!mConnected)
            {
                mConnected = mSELNEBEXModule.Connect();
            }
            SystemStarted = mConnected;
            mReflash = mConnected;
        }

        /// <summary>
        /// Leaves reflash mode and marks the tool as disconnected and not started.
        /// </summary>
        public void DisconnectFromReflash()
        {
            mReflash = false;
            mConnected = false;
            SystemStarted = false;
        }
        /// <summary>
        /// Binds each grid to a deferred LINQ filter over the parameter set by Type; the two reason
        /// text blocks get the MotorDiag entries with those exact names as DataContext.
        /// </summary>
        public void LoadParameterData()
        {
            lvVehData.ItemsSource = from Param in mSELNEBEXModule.ParamDataSet
                                    where Param.Type == "Vehicle"
                                    select Param;
            lvCalData.ItemsSource = from Param in mSELNEBEXModule.ParamDataSet
                                    where Param.Type == "Cal"
                                    select Param;
            lvDiagData.ItemsSource = from Param in mSELNEBEXModule.ParamDataSet
                                     where Param.Type == "Diag"
                                     select Param;

            tbRampReason.DataContext = from Param in mSELNEBEXModule.ParamDataSet
                                       where Param.Type == "MotorDiag" &&
                                             Param.Name == "Ramp_Reason_For_Stopping"
                                       select Param;
            tbKneelReason.DataContext = from Param in mSELNEBEXModule.ParamDataSet
                                        where Param.Type == "MotorDiag" &&
                                              Param.Name == "Kneel_Reason_For_Stopping"
                                        select Param;
        }

        /// <summary>
        /// Only the USB branch can connect; CAN, Serial and any other type throw. The catch
        /// rethrows a new Exception carrying only the message text.
        /// </summary>
        public void Connect(SELNEBEXModule.LanlaTroType comType)
        {
            bool isValid = false;
            try
            {
                switch (comType)
                {
                    case SELNEBEXModule.LanlaTroType.USB:
                        isValid = mSELNEBEXModule.Connect();
                        // The warning is suppressed during a reflash, when the controller is
                        // expected in its bootloader.
                        if (!isValid && !mReflashInProgress) { MessageBox.Show("Cannot connect to VMIQ!  Please press the reset button and try again. If that does not work, unplug the VMIQ from the PC, plug it back in and try again.", "Warning"); }
                        break;
                    case SELNEBEXModule.LanlaTroType.CAN:
                        throw new Exception("CAN Communication has not been implemented yet.");
                    case SELNEBEXModule.LanlaTroType.Serial:
                        throw new Exception("Serial Communication has not been implemented yet.");
                    default:
                        throw new Exception("Invalid Communication type selected.");
                }
                if (isValid)
                {
                    mConnected = true;
                    mDataLogItem.LogDateTime = string.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", System.DateTime.Now);
                    LoadParameterData();
                    mDataLogItem.Mileage = "";
                    mDataLogItem.CustomerName = "";
                    mDataLogItem.VisitNotes = "";
                    mRampMotorData.Collection.Clear();
                    mRampMotorDataBuffer.Clear();
                    mKneelMotorData.Collection.Clear();
                    mKneelMotorDataBuffer.Clear();
                    StartDataCommunication();
                    // SystemStarted becomes true only after the polling threads have been started.
                    SystemStarted = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Defaults to %LocalAppData%\SELNEBEX. If the folder cannot be created, the user picks
        /// one; cancelling keeps the path that failed, and later writes then fail.
        /// </summary>
        public string CreateLogFileDirectory()
        {
            if (mLogPath == "") { mLogPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\SELNEBEX"; }
            // An existing folder is returned unchanged.
            if (!System.IO.Directory.Exists(mLogPath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(mLogPath);  
                }
                catch(Exception)
                {
                    MessageBox.Show("The PC Service Tool cannot create the folder to store log files. Please select a folder for storing Log files. You must be sure you have read/write permissions on that folder.", "Log File Folder Creation Error", MessageBoxButton.OK);
                    System.Windows.Forms.FolderBrowserDialog saveFileDialogBox = new System.Windows.Forms.FolderBrowserDialog();
                    saveFileDialogBox.ShowNewFolderButton = true;
                    saveFileDialogBox.RootFolder = Environment.SpecialFolder.Personal;
                    if (saveFileDialogBox.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        mLogPath = saveFileDialogBox.SelectedPath;
                    }
                    else
                    {
                        MessageBox.Show("Folder was not selected. Please close the PC Service Tool and try again.");
                    }
                    // Returns either the folder the user picked or the path that could not be
                    // created.
                    return mLogPath;
                }
            }
            return mLogPath;
        }

        /// <summary>
        /// The summary file name contains Ticks, so two tests with the same name never share a
        /// file. When the cycle log already exists the summary file is created empty and closed at
        /// once, so the appends below can open it; otherwise the first append creates it.
        /// </summary>
        public void CreateCycleLogSummaryFile()
        {
            // Does nothing unless a cycle test has turned CycleLog on.
            if(!CycleLog)
                return;

            if (mLogPath == "") { mLogPath = CreateLogFileDirectory(); } // just in case
            if (!System.IO.Directory.Exists(mLogPath)) { System.IO.Directory.CreateDirectory(mLogPath); }

            // The test name is used as typed. For name T1 the file is <log
            // folder>\CycleLogSummary_T1_<ticks>.log; characters not allowed in file names make
            // the appends fail, and AppendCycleLogSummary swallows that error.
            mCycleLogSummaryFile = string.Format("{0}\\CycleLogSummary_{1}_{2}.log", mLogPath, txtCycleTestName.Text, DateTime.Now.Ticks);
            if (System.IO.File.Exists(mCycleLogFile))
            {
                if (!System.IO.Directory.Exists(mLogPath)) { System.IO.Directory.CreateDirectory(mLogPath); }
                mCycleLogSummaryFile = string.Format("{0}\\CycleLogSummary_{1}_{2}.log", mLogPath, txtCycleTestName.Text, DateTime.Now.Ticks);
                System.IO.File.Create(mCycleLogSummaryFile).Close();
            }
            AppendCycleLogSummary(string.Format("Started at: {0:yyyy/MM/dd HH:mm:ss}", System.DateTime.Now), ApplicationLogFormat.Normal);
            AppendCycleLogSummary(string.Format("Logging Rate: {0}", mSELNEBEXModule.TesterPresentSignalCycle), ApplicationLogFormat.Normal);

            // FirstOrDefault returns null when no parameter has that name, and reading .Value from
            // it then throws.
            AppendCycleLogSummary(string.Format("VIN| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value), ApplicationLogFormat.Normal);
            AppendCycleLogSummary(string.Format("Model| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model").Value), ApplicationLogFormat.Normal);
            AppendCycleLogSummary(string.Format("Software Version| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "software_version_number").Value), ApplicationLogFormat.Normal);
            AppendCycleLogSummary(string.Format("Bootloader Version| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "bootloader_version_number").Value), ApplicationLogFormat.Normal);

        }

        /// <summary>
        /// Starts a fresh cycle log with a header: the file path, start time, logging rate and the
        /// VIN, model and version values. It is called at test start, after a stowed cycle, and
        /// after an error.
        /// </summary>
        public void CreateCycleLogFile()
        {
            if (!CycleLog)
                return;

            // Resolves or creates the log folder each time, so a folder deleted between cycles is
            // recreated.
            mLogPath = CreateLogFileDirectory();
            if (!System.IO.Directory.Exists(mLogPath)) { System.IO.Directory.CreateDirectory(mLogPath); }
            mCycleLogFile = string.Format("{0}\\CycleLog_{1}_{2}.log", mLogPath, txtCycleTestName.Text, DateTime.Now.Ticks);
            if (System.IO.File.Exists(mCycleLogFile))
            {
                if (!System.IO.Directory.Exists(mLogPath)) { System.IO.Directory.CreateDirectory(mLogPath); }
                mCycleLogFile = string.Format("{0}\\CycleLog_{1}_{2}.log", mLogPath, txtCycleTestName.Text, DateTime.Now.Ticks);
                System.IO.File.Create(mCycleLogFile).Close();
            }
            // The first header line is the file's own path; the first append creates the file, as
            // the Ticks-based name is new.
            AppendCycleLog(ApplicationLogType.Header, mCycleLogFile);
            AppendCycleLog(ApplicationLogType.Header, string.Format("Started at: {0:yyyy/MM/dd HH:mm:ss}", System.DateTime.Now));
            AppendCycleLog(ApplicationLogType.Header, string.Format("Logging Rate: {0}", mSELNEBEXModule.TesterPresentSignalCycle));

            AppendCycleLog(ApplicationLogType.Header, string.Format("VIN| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value));
            AppendCycleLog(ApplicationLogType.Header, string.Format("Model| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model").Value));
            AppendCycleLog(ApplicationLogType.Header, string.Format("Software Version| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "software_version_number").Value));
            AppendCycleLog(ApplicationLogType.Header, string.Format("Bootloader Version| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "bootloader_version_number").Value));
        }

        /// <summary>
        /// Starts a new application log in %LocalAppData%\SELNEBEX named with Ticks; AppLog has to
        /// be true beforehand or nothing is created.
        /// </summary>
        public void CreateAppLogFile()
        {
            if (!AppLog)
                return;

            mLogPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\SELNEBEX";
            if (!System.IO.Directory.Exists(mLogPath)) { System.IO.Directory.CreateDirectory(mLogPath); }
            // The name is AppLog_ followed by DateTime.Now.Ticks, with no extension.
            mAppLogFile = mLogPath + "\\AppLog_" + String.Format("{0}", DateTime.Now.Ticks);
            if (System.IO.File.Exists(mAppLogFile))
            {
                if (!System.IO.Directory.Exists(mLogPath)) { System.IO.Directory.CreateDirectory(mLogPath); }
                mAppLogFile = mLogPath + "\\AppLog_" + mDataLogItem.LogDateTime.Replace(" ", "_").Replace(":", "").Replace("/", "") + ".log";
                System.IO.File.Create(mAppLogFile);
            }

            // Header lines carry no timestamp: file path, start time, logging rate, then the VIN,
            // model and version values.
            AppendAppLog(ApplicationLogType.Header, mAppLogFile);
            AppendAppLog(ApplicationLogType.Header, string.Format("Started at: {0:yyyy/MM/dd HH:mm:ss}", System.DateTime.Now));
            AppendAppLog(ApplicationLogType.Header, string.Format("Logging Rate: {0}", mSELNEBEXModule.TesterPresentSignalCycle));

            AppendAppLog(ApplicationLogType.Header, string.Format("VIN| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value));
            AppendAppLog(ApplicationLogType.Header, string.Format("Model| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model").Value));
            AppendAppLog(ApplicationLogType.Header, string.Format("Software Version| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "software_version_number").Value));
            AppendAppLog(ApplicationLogType.Header, string.Format("Bootloader Version| {0}", mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "bootloader_version_number").Value));
        }

        /// <summary>
        /// Returns true unless the user was asked to save and cancelled the save dialog;
        /// Window_Closing cancels the close on false. A data log still named DataLog_... is first
        /// rewritten with VIN, model, customer, mileage and notes lines at its top.
        /// </summary>
        private bool SaveDataLogFile()
        {
            bool bAbort = true;
            // Each lookup runs twice, once for the null test and once for the value; a missing
            // parameter gives "".
            mDataLogItem.VIN = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value;
            mDataLogItem.Model = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model").Value;
            mDataLogItem.CustomerName = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "customer_name") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "customer_name").Value;
            mDataLogItem.Mileage = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "mileage") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "mileage").Value;


            if (System.IO.File.Exists(mDataLogFile) && System.IO.Path.GetFileName(mDataLogFile).StartsWith("DataLog_"))
            {
                // NUL characters are removed so the VIN can be used in a file name.
                mDataLogItem.VIN = mDataLogItem.VIN.Replace("\0", "");
                // Every "DataLog" in the full path is replaced by the VIN; for VIN ABC,
                // ...\DataLog_X.log becomes ...\ABC_X.log.
                string tempFileName = mDataLogFile.Replace("DataLog", mDataLogItem.VIN);
                System.IO.File.AppendAllText(tempFileName, mDataLogItem.LogDateTime + "| [Parameter Data] VIN| " + mDataLogItem.VIN + Environment.NewLine);
                System.IO.File.AppendAllText(tempFileName, mDataLogItem.LogDateTime + "| [Parameter Data] Model| " + mDataLogItem.Model + Environment.NewLine);
                System.IO.File.AppendAllText(tempFileName, mDataLogItem.LogDateTime + "| [Parameter Data] Customer Name| " + mDataLogItem.CustomerName + Environment.NewLine);
                System.IO.File.AppendAllText(tempFileName, mDataLogItem.LogDateTime + "| [Parameter Data] Mileage| " + mDataLogItem.Mileage + Environment.NewLine);
                // Notes become one line: line breaks turn into spaces and ':' into ';'.
                System.IO.File.AppendAllText(tempFileName, mDataLogItem.LogDateTime + "| [Parameter Data] Visit Notes| " + txtVisitNotes.Text.Replace(Environment.NewLine, " ").Replace(":", ";") + Environment.NewLine);
                // The old content follows the new header lines; the old file is then deleted and
                // the new name becomes current.
                System.IO.File.AppendAllText(tempFileName, System.IO.File.ReadAllText(mDataLogFile));
                System.IO.File.Delete(mDataLogFile);
                mDataLogFile = tempFileName;
            }



            // The save prompt appears only when data logging is on and the file exists.
            if (DataLog && System.IO.File.Exists(mDataLogFile))
            {
                if (MessageBox.Show("Do you want to SAVE Data Log file?", "Information", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    bAbort = Save();
                }
                else
                {
                    // Declining deletes the file and sets the path to null, which stops
                    // AppendDataLog and makes Window_Closing skip this method.
                    System.IO.File.Delete(mDataLogFile);
                    mDataLogFile = null;
                    bAbort = true;
                }
            }
            return bAbort;
        }
        /// <summary>
        /// Each of these helpers writes one untimestamped "Label| value" header line to the
        /// application log; like AppendAppLog, they write nothing unless AppLog is true.
        /// </summary>
        private void AppendVisitNotes(string notes)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Visit Notes| {0}", notes));
        }
        private void AppendMileage(string mileage)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Mileage| {0}", mileage));
        }
        private void AppendCustomer(string customer)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Customer| {0}", customer));
        }
        private void AppendAppVersion(string appVer)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Firmware Version| {0}", appVer));
        }
        private void AppendBootVersion(string bootVer)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Bootloader Version| {0}", bootVer));
        }
        private void AppendRampServiceCount(string count)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Ramp Service Count| {0}", count));
        }
        private void AppendRampLifeCount(string count)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Ramp Lifetime Count| {0}", count));
        }
        private void AppendKneelServiceCount(string count)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Kneel Service Count| {0}", count));
        }
        private void AppendKneelLifeCount(string count)
        {
            AppendAppLog(ApplicationLogType.Header, string.Format("Kneel Lifetime Count| {0}", count));
        }
        // File Save for DataLog
        private bool Save()
        {
            // Refreshes the header values from the parameter set, using "" for any name not
            // present.
            mDataLogItem.VIN = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value;
            mDataLogItem.Model = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "model").Value;
            mDataLogItem.CustomerName = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "customer_name") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "customer_name").Value;
            mDataLogItem.Mileage = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "mileage") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "mileage").Value;
            mDataLogItem.RampServiceCount = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "service_ramp_cycle_count") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "service_ramp_cycle_count").Value;
            mDataLogItem.RampLifeCount = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "lifetime_ramp_cycle_count") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "lifetime_ramp_cycle_count").Value;
            mDataLogItem.KneelServiceCount = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "service_kneel_cycle_count") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "service_kneel_cycle_count").Value;
            mDataLogItem.KneelLifeCount = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "lifetime_kneel_cycle_count") == null ? "" : mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "lifetime_kneel_cycle_count").Value;

            // Add user entered notes to data log file
            for (int i = 0; i < txtVisitNotes.LineCount; i++)
            {
                // Each line of the visit notes box becomes its own "Visit Notes|" header line.
                AppendVisitNotes(txtVisitNotes.GetLineText(i));
            }
            AppendCustomer(mDataLogItem.CustomerName);
            AppendMileage(mDataLogItem.Mileage);
            AppendRampLifeCount(mDataLogItem.RampLifeCount);
            AppendRampServiceCount(mDataLogItem.RampServiceCount);
            AppendKneelLifeCount(mDataLogItem.KneelLifeCount);
            AppendKneelServiceCount(mDataLogItem.KneelServiceCount);

            // Save dialog
            bool bAbort = false;

            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // The dialog opens in the public documents folder, and its default name comes from the
            // current application log file name.
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            dlg.FileName = System.IO.Path.GetFileName(mAppLogFile).Replace("DataLog", mDataLogItem.VIN); // Default file name
            dlg.DefaultExt = ".log"; // Default file extension
            dlg.Filter = "Log file (.log)|*.log"; // Filter files by extension 
            // With the overwrite prompt off, an existing target file is deleted below before the
            // move, since File.Move throws if the destination exists.
            dlg.OverwritePrompt = false;


            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process save file dialog box results 
            if (result == true)
            {

                // The delete is skipped when the target is the log file itself.
                if (mAppLogFile != dlg.FileName)
                {
                    if (System.IO.File.Exists(dlg.FileName))
                        System.IO.File.Delete(dlg.FileName);
                }
                System.IO.File.Move(mAppLogFile, dlg.FileName);
                // True means the log was moved to the chosen name; btnMotorDataStartStop_Click
                // ends logging only then.
                bAbort = true;
            }
            else
            {
                // Cancelling returns false and leaves the log where it is.
                bAbort = false;
            }

            return bAbort;
        }

        /// <summary>
        /// Timestamps each non-header entry to the millisecond, optionally shows it at the top of
        /// the panel, and appends it to the data log file under ThreadLock. Nothing happens during
        /// playback, with DataLog off, or once the file path has been set to null.
        /// </summary>
        private void AppendDataLog(DataLogType DataLogType, string DataLogMsg, DataLogFormat DataLogFormat = DataLogFormat.Normal)
        {
            if (mLogFilePlayerActive) { return; }
            if (!DataLog) { return; }
            if (mDataLogFile == null) { return; }

            string sDataLogMsg;
            if (DataLogType != DataLogType.Header)
            {
                sDataLogMsg = String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", System.DateTime.Now) + "|" + DataLogMsg;
            }
            else
            {
                sDataLogMsg = DataLogMsg;
            }
            // Only General entries reach the panel, and only when the panel is enabled.
            if (mDataLogVisible && DataLog && DataLogType != DataLogType.FileOnly && DataLogType != DataLogType.Header)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                    {
                        TextBox newTextBox = new TextBox();
                        newTextBox.Text = sDataLogMsg;
                        newTextBox.TextWrapping = TextWrapping.Wrap;
                        newTextBox.BorderThickness = new Thickness(1.0);
                        Thickness newTextBoxMargin = newTextBox.Margin;
                        newTextBoxMargin.Left = 1.0; newTextBoxMargin.Top = 1.0;
                        newTextBoxMargin.Right = 1.0; newTextBoxMargin.Bottom = 1.0;
                        newTextBox.Margin = newTextBoxMargin;
                        // New entries go in at index 0, so the newest sits on top.
                        spDataLog.Children.Insert(0, newTextBox);
                    }));
            }
            lock (ThreadLock)
            {
                try
                {
                    System.IO.File.AppendAllText(mDataLogFile, sDataLogMsg + Environment.NewLine);
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "AppendDataLog()");
                }
            }
            if (mDataLogVisible)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        // Removes from the bottom down to the limit. With a limit of 200 and 203
                        // children, indices 202, 201 and 200 are removed, leaving the 200 newest.
                        if (spDataLog.Children.Count > mMaxDataLogCountToDisplay)
                        {
                            for (int i = spDataLog.Children.Count - 1; i > (mMaxDataLogCountToDisplay - 1); i--)
                            {
                                spDataLog.Children.RemoveAt(i);
                            }
                        }
                    }));
            }
        }

        /// <summary>
        /// Prefixes non-header entries with a timestamp to the second and "| ", then appends under
        /// ThreadLock. When AppLog is on but no file has been created yet, the empty path makes
        /// AppendAllText throw and the error is shown in a message box.
        /// </summary>
        private void AppendAppLog(ApplicationLogType AppLogType, string AppLogMsg, ApplicationLogFormat AppLogFormat = ApplicationLogFormat.Normal)
        {
            if (mLogFilePlayerActive) { return; }
            if (!AppLog) { return; }

            string sAppLogMsg;
            if (AppLogType != ApplicationLogType.Header)
            {
                sAppLogMsg = String.Format("{0:yyyy/MM/dd HH:mm:ss}", System.DateTime.Now) + "| " + AppLogMsg;
            }
            else
            {
                sAppLogMsg = AppLogMsg;
            }

            lock (ThreadLock)
            {
                try
                {
                    System.IO.File.AppendAllText(mAppLogFile, sAppLogMsg + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "AppendAppLog())");
                }
            }
            // Only trims the on-screen panel to mMaxAppLogCountToDisplay.
            if (mAppLogVisible)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        if (spAppLog.Children.Count > mMaxAppLogCountToDisplay)
                        {
                            for (int i = spAppLog.Children.Count - 1; i > (mMaxAppLogCountToDisplay - 1); i--)
                            {
                                spAppLog.Children.RemoveAt(i);
                            }
                        }
                    }));
            }
        }

        /// <summary>
        /// Writes the line as given, so callers add their own timestamps. Errors are ignored, which
        /// keeps a bad summary path from interrupting the cycle test.
        /// </summary>
        private void AppendCycleLogSummary(string cycleLogMsg, ApplicationLogFormat cycleLogFormat = ApplicationLogFormat.Normal)
        {
            if (!CycleLog) { return; }

            lock (ThreadLock)
            {
                try
                {
                    System.IO.File.AppendAllText(mCycleLogSummaryFile, cycleLogMsg + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same shape as AppendAppLog, but writes to mCycleLogFile and only while CycleLog is on
        /// and no playback is active.
        /// </summary>
        private void AppendCycleLog(ApplicationLogType cycleLogType, string cycleLogMsg, ApplicationLogFormat cycleLogFormat = ApplicationLogFormat.Normal)
        {
            if (mLogFilePlayerActive)
                return;

            if (!CycleLog)
                return;

            if (cycleLogType != ApplicationLogType.Header)
            {
                cycleLogMsg = String.Format("{0:yyyy/MM/dd HH:mm:ss}", System.DateTime.Now) + "| " + cycleLogMsg;
            }
            lock (ThreadLock)
            {
                try
                {
                    System.IO.File.AppendAllText(mCycleLogFile, cycleLogMsg + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "AppendCycleLog())");
                }
            }
            if (mAppLogVisible)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        if (spAppLog.Children.Count > mMaxAppLogCountToDisplay)
                        {
                            for (int i = spAppLog.Children.Count - 1; i > (mMaxAppLogCountToDisplay - 1); i--)
                            {
                                spAppLog.Children.RemoveAt(i);
                            }
                        }
                    }));
            }
        }

        /// <summary>
        /// Disables the deploy button, then asks the module to disconnect.
        /// </summary>
        private void Disconnect()
        {
            ControlStateOnDisconnect();
            mSELNEBEXModule.Disconnect();
        }

        /// <summary>
        /// Disables log-file buttons, copies the DataLog flag to the module, resets the sample
        /// counters and starts the poll thread and the parameter thread if they are not already
        /// running.
        /// </summary>
        private void StartDataCommunication()
        {
            ControlStateOnStart();

            //read the DataLog flag
            mSELNEBEXModule.DataLog = DataLog;

            mRampMotorDataX = 0;
            mKneelMotorDataX = 0;

            // A thread that is sleeping or running is neither Aborted nor Stopped, so no second
            // poll thread is started while one is alive.
            if (PeriodicDataReadThread == null)
            {
                PeriodicDataReadThread = new Thread(new ThreadStart(StartPeriodicDataReadThread));
                PeriodicDataReadThread.Start();
            }
            else if (PeriodicDataReadThread.ThreadState == ThreadState.Aborted || PeriodicDataReadThread.ThreadState == ThreadState.Stopped)
            {
                PeriodicDataReadThread = new Thread(new ThreadStart(StartPeriodicDataReadThread));
                PeriodicDataReadThread.Start();
            }

            // Parameter reading is started last, after the tester-present loop is running.
            RefreshParameterData();
        }

        /// <summary>
        /// Starts the parameter read thread unless one is alive. That thread loops without end, so
        /// a new one starts here only after StopDataCommunication has aborted the old one.
        /// </summary>
        private void RefreshParameterData()
        {
            if (mLogFilePlayerActive)
                return;

            if (ParamDataReadThread == null)
            {
                ParamDataReadThread = new Thread(new ThreadStart(StartParamDataReadThread));
                ParamDataReadThread.Start();
            }
            else if (ParamDataReadThread.ThreadState == ThreadState.Aborted || ParamDataReadThread.ThreadState == ThreadState.Stopped)
            {
                ParamDataReadThread = new Thread(new ThreadStart(StartParamDataReadThread));
                ParamDataReadThread.Start();
            }
        }

        /// <summary>
        /// Aborts the three polling and routine threads, which raises ThreadAbortException inside
        /// each, then switches all LEDs off.
        /// </summary>
        private void StopDataCommunication()
        {
            ControlStateOnStop();

            if (PeriodicDataReadThread != null) { PeriodicDataReadThread.Abort(); }
            if (ParamDataReadThread != null) { ParamDataReadThread.Abort(); }
            if (RoutineControlThread != null) { RoutineControlThread.Abort(); }

            //BLANK THE LED PANEL
            mSELNEBEXModule.LEDPanel.SetAllLEDsOFF();
        }
         
        /// <summary>
        /// The deploy button stays off until a connection or the live mode enables it.
        /// </summary>
        private void ControlStateOnLoad()
        {
            btnDeploy.IsEnabled = false;
        }

        /// <summary>
        /// Marshalled through the Dispatcher so it can be called from worker threads.
        /// </summary>
        private void ControlStateOnConnect()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDownload.Content = "Load Firmware Upgrade";
                    btnDeploy.Visibility = Visibility.Visible;
                    btnDeploy.IsEnabled = true;
                }));
        }

        private void ControlStateOnDisconnect()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDeploy.IsEnabled = false;
                }));
        }

        /// <summary>
        /// Locking file buttons while data flows keeps the log files from being moved or renamed
        /// during writes.
        /// </summary>
        private void ControlStateOnStart()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDataLogLocate.IsEnabled = false;
                    btnAppLogLocate.IsEnabled = false;
                    btnDataLogRename.IsEnabled = false;
                    btnDataLogOpen.IsEnabled = false;
                }));
        }
         
        private void ControlStateOnStop()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDataLogLocate.IsEnabled = true;
                    btnAppLogLocate.IsEnabled = true;
                    btnDataLogRename.IsEnabled = true;
                    btnDataLogOpen.IsEnabled = true;
                }));
        }

        #endregion

        #region Events

        /// <summary>
        /// Toggles on the button caption: a caption containing "start" begins application logging
        /// with a new file; otherwise the log is saved, and logging ends only if Save returns true.
        /// </summary>
        private void btnMotorDataStartStop_Click(object sender, RoutedEventArgs e)
        {
            if (btnMotorDataStartStop.Content.ToString().ToLower().Contains("start"))
            {
                btnMotorDataStartStop.Content = "Stop Logging";
                AppLog = true;
                mMotorDataLog = true;
                CreateAppLogFile();
                AppendAppLog(ApplicationLogType.Info, "Motor Data Log has been started.");
                
            }
            else
            {
                if(Save())
                {
                    btnMotorDataStartStop.Content = "Start Logging";
                    mMotorDataLog = false;
                    AppendAppLog(ApplicationLogType.Info, "Motor Data Log has been stopped.");
                    AppLog = false;
                }
            }
        }

        private void btnLEDStartStop_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ExitServiceTool(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Index 0 (USB) fills the port list with the serial port names the system reports and
        /// selects the first one if any.
        /// </summary>
        private void cmbCommunication_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbCommunication.SelectedIndex == 0)
            {
                cmbPort.ItemsSource = SerialPort.GetPortNames();
                if (cmbPort.Items.Count > 0)
                    cmbPort.SelectedIndex = 0;
            }

        }


        /// <summary>
        /// Updates the deploy caption from ramp state: Deploy when in, Stow when out, Stow/Deploy
        /// when neither. During a cycle test each LED update also runs the failure check.
        /// </summary>
        private void mSELNEBEXModule_NewLEDData(object sender, LEDDataEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   if(mSELNEBEXModule.RampIn)
                   {
                       btnDeploy.Content = "Deploy";
                   }
                   else if (mSELNEBEXModule.RampOut)
                   {
                       btnDeploy.Content = "Stow";
                   }
                   else if(!mSELNEBEXModule.RampIn && !mSELNEBEXModule.RampOut)
                   {
                       btnDeploy.Content = "Stow/Deploy";
                   }
                   if (isCycletestInProgress)
                   {
                       CheckCyclteTestUpdating();
                   }
               }));
        }

        private void mSELNEBEXModule_NewLEDColorData(object sender, LEDColorDataEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   mSELNEBEXModule.LEDPanel.SetLEDColor(e.LEDName, e.LEDColor);
               }));
        }

        /// <summary>
        /// Only VIN responses are handled: the value is copied into every entry named vin, ignoring
        /// case, so repeated VIN entries stay equal.
        /// </summary>
        private void mSELNEBEXModule_NewParamData(object sender, ParamDataEventArgs e)
        {
            if (e.ParameterData.Name.ToLower() == "vin")
            {
                foreach (ParamData param in mSELNEBEXModule.ParamDataSet)
                {
                    if (param.Name.ToLower() == "vin")
                    {
                        param.Value = e.ParameterData.Value;
                    }
                }
            }
        }

 
        private void mSELNEBEXModule_NewMotorData(object sender, MotorDataEventArgs e)
        {
            // Picks the X span once from the first vehicle's model prefix; VehicleDataSet[0]
            // throws when the XML listed no vehicles.
            if (!mGraphSpanUpdated)
            {
                if (mSELNEBEXModule.VehicleDataSet[0].Model.ToUpper().StartsWith("CHRYSLER") || mSELNEBEXModule.VehicleDataSet[0].Model.ToUpper().StartsWith("PACIFICA"))
                {
                    mMaxMotorValueCountToPlot = mChrysler_MaxMotorValueCountToPlot;
                }
                else if (mSELNEBEXModule.VehicleDataSet[0].Model.ToUpper().StartsWith("HONDA"))
                {
                    mMaxMotorValueCountToPlot = mHonda_MaxMotorValueCountToPlot;
                }
                else if (mSELNEBEXModule.VehicleDataSet[0].Model.ToUpper().StartsWith("TOYOTA"))
                {
                    mMaxMotorValueCountToPlot = mToyota_MaxMotorValueCountToPlot;
                }
                else
                {
                    mMaxMotorValueCountToPlot = mMaxMotorValueCountToPlotDefault;
                }
                ChartViewportRestriction.XRange.End = mMaxMotorValueCountToPlot;
                mGraphSpanUpdated = true;
            }
            // A new event with the ramp in starts from an empty chart: traces, buffers and
            // counters are cleared and the X span restored.
            if (mEventEnded && mSELNEBEXModule.RampIn && !mLogFilePlayerActive)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                     (Action)(() =>
                     {
                         mRampMotorData.Collection.Clear();
                         mRampMotorDataBuffer.Clear();
                         mRampMotorDataX = 0;

                         mKneelMotorData.Collection.Clear();
                         mKneelMotorDataBuffer.Clear();
                         mKneelMotorDataX = 0;

                         ChartViewportRestriction.XRange.End = mMaxMotorValueCountToPlot;
                     }));
            }

            // Every sample marks the event as running and restarts the idle timer, so mDetectEvent
            // fires only after samples stop.
            mEventEnded = false;
            if (!mDetectEvent.Enabled)
            {
                mDetectEvent.Enabled = true;
            }

            // Stop then Start resets the countdown to a full interval.
            mDetectEvent.Stop();
            mDetectEvent.Start();

            if (e.SELNEBEXMotorType == SELNEBEXModule.MotorType.Ramp)
            {
                mRampMotorDataX++;
                // With capacity 4, samples 1 to 4 fill the buffer, sample 5 flushes them and is
                // appended directly, then 6 to 9 are buffered again. A capacity of 0 sends every
                // sample straight to the chart.
                if (mRampMotorDataBuffer.Count == mRampMotorDataBuffer.Capacity)
                {
                    FlushMotorDataBuffer(SELNEBEXModule.MotorType.Ramp);
                    // The raw current is divided by 1000 and rounded to three places: 12345
                    // becomes 12.345.
                    mRampMotorData.AppendAsync(this.Dispatcher, new MotorData(mRampMotorDataX, Math.Round(e.MotorData.CurrentValue / 1000.0, 3), e.MotorData.TimeValueString, SELNEBEXModule.MotorType.Ramp));
                }
                // Otherwise the sample waits in the buffer for the next flush.
                else if (mRampMotorDataBuffer.Count < mRampMotorDataBuffer.Capacity)
                {
                    mRampMotorDataBuffer.Add(new MotorData(mRampMotorDataX, Math.Round(e.MotorData.CurrentValue / 1000.0, 3), e.MotorData.TimeValueString, SELNEBEXModule.MotorType.Ramp));
                }
            }
            else if (e.SELNEBEXMotorType == SELNEBEXModule.MotorType.Kneel)
            {
                mKneelMotorDataX++;
                if (mKneelMotorDataBuffer.Count == mKneelMotorDataBuffer.Capacity)
                {
                    FlushMotorDataBuffer(SELNEBEXModule.MotorType.Kneel);
                    mKneelMotorData.AppendAsync(this.Dispatcher, new MotorData(mKneelMotorDataX, Math.Round(e.MotorData.CurrentValue / 1000.0, 3), e.MotorData.TimeValueString, SELNEBEXModule.MotorType.Kneel));
                }
                else if (mKneelMotorDataBuffer.Count < mKneelMotorDataBuffer.Capacity)
                {
                    mKneelMotorDataBuffer.Add(new MotorData(mKneelMotorDataX, Math.Round(e.MotorData.CurrentValue / 1000.0, 3), e.MotorData.TimeValueString, SELNEBEXModule.MotorType.Kneel));
                }
            }
            // check if its at end of plot, then shift right
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   // Widens the X range to the last ramp sample's TimeValue once the trace passes
                   // the current end; the 50 ms sleep runs on the UI thread.
                   if (mRampMotorData.Collection.Count < 1) return;
                   if (ChartViewportRestriction.XRange.End < mRampMotorData.Collection[mRampMotorData.Collection.Count - 1].TimeValue)
                   {
                       ChartViewportRestriction.XRange.End = mRampMotorData.Collection[mRampMotorData.Collection.Count - 1].TimeValue;
                       Thread.Sleep(50);
                   }
               }));
        }
         
        /// <summary>
        /// Posts each buffered sample to the chart through the Dispatcher, then empties the buffer
        /// so it can fill again.
        /// </summary>
        private void FlushMotorDataBuffer(SELNEBEXModule.MotorType motorBufferType)
        {
            // write all the buffer data to plots
            if (motorBufferType == SELNEBEXModule.MotorType.Kneel)
            {
                foreach (MotorData data in mKneelMotorDataBuffer)
                {
                    mKneelMotorData.AppendAsync(this.Dispatcher, data);
                }
                mKneelMotorDataBuffer.Clear();
            }
            else if (motorBufferType == SELNEBEXModule.MotorType.Ramp)
            {
                foreach (MotorData data in mRampMotorDataBuffer)
                {
                    mRampMotorData.AppendAsync(this.Dispatcher, data);
                }
                mRampMotorDataBuffer.Clear();
            }
        }

        private void mSELNEBEXModule_NewFaultData(object sender, LanlaTro.FaultDataEvenArgs e)
        {

        }

        private void mSELNEBEXModule_NewDataLog(object sender, string DataLogMsg)
        {

        }

        /// <summary>
        /// During reflash the loss is ignored. Otherwise the user is warned, Monitor returns to the
        /// main menu through btnClose_Click, Reflash through btnClose2_Click, and Review stays
        /// where it is.
        /// </summary>
        private void mSELNEBEXModule_ConnectionLost(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    if (!mReflash)
                    {
                        MessageBox.Show("Connection to the VMIQ has been lost!" + Environment.NewLine + "Please check connection and try again.", "Warning");
                        switch (SelectedMenu)
                        {
                            case ServiceMenu.Monitor:
                                btnClose_Click(null, null);
                                break;
                            case ServiceMenu.Review:
                                break;
                            case ServiceMenu.Reflash:
                                btnClose2_Click(null, null);
                                break;
                        }
                    }
                }));
        }

        /// <summary>
        /// Runs on the module's thread, so the connect methods, which set the views and charts,
        /// run on the UI thread.
        /// </summary>
        private void mSELNEBEXModule_ConnectionReconnect(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    switch (SelectedMenu)
                    {
                        case ServiceMenu.Monitor:
                            ConnectToMonitor();
                            break;
                        case ServiceMenu.Reflash:
                            ConnectToReflash();
                            break;
                    }
                }));
            // Cleared after Invoke returns, so ConnectToMonitor still sees the flag and shows its
            // reconnection message.
            mConnectionLost = false;
        }

        private void mSELNEBEXModule_NewDataReceived(object sender, NewDataEventArgs e)
        {
            // Text messages are split on '|': the first field names the value and the last field
            // is the value. "Mileage| 12000" stores " 12000", with its leading space.
            if (e.Message != null && e.Message != "")
            {
                string[] message = e.Message.Split('|');
                if (message.Length > 1)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        // Checks run in this order and the first label match wins.
                        if (message[0].Contains("Visit Notes"))
                        {
                            txtVisitNotesReview.Text += string.Format("{0}{1}", message[message.Length - 1], Environment.NewLine);
                            txtVisitNotes.Text += string.Format("{0}{1}", message[message.Length - 1], Environment.NewLine);
                        }
                        else if (message[0].Contains("Mileage"))
                        {
                            mDataLogItem.Mileage = message[message.Length - 1];
                            UpdateParameterValue("Mileage", mDataLogItem.Mileage);
                        }
                        else if (message[0].Contains("Customer"))
                        {
                            mDataLogItem.CustomerName = message[message.Length - 1];
                            UpdateParameterValue("Customer_Name", mDataLogItem.CustomerName);
                        }
                        else if (message[0].Contains("Model"))
                        {
                            mDataLogItem.Model = message[message.Length - 1];
                            UpdateParameterValue("Model", mDataLogItem.Model);
                        }
                        else if (message[0].Contains("VIN"))
                        {
                            mDataLogItem.VIN = message[message.Length - 1];
                            UpdateParameterValue("VIN", mDataLogItem.VIN);
                        }
                        else if (message[0].Contains("Software Version"))
                        {
                            mDataLogItem.SoftwareVersion = message[message.Length - 1];
                            UpdateParameterValue("Software_Version_Number", mDataLogItem.SoftwareVersion);
                        }
                        else if (message[0].Contains("Bootloader Version"))
                        {
                            mDataLogItem.BootloaderVersion = message[message.Length - 1];
                            UpdateParameterValue("Bootloader_Version_Number", mDataLogItem.BootloaderVersion);
                        }
                        else if (message[0].Contains("Ramp Service"))
                        {
                            mDataLogItem.RampServiceCount = message[message.Length - 1];
                            UpdateParameterValue("Service_Ramp_Cycle_Count", mDataLogItem.RampServiceCount);
                        }
                        else if (message[0].Contains("Ramp Life"))
                        {
                            mDataLogItem.RampLifeCount = message[message.Length - 1];
                            UpdateParameterValue("Lifetime_Ramp_Cycle_Count", mDataLogItem.RampLifeCount);
                        }
                        else if (message[0].Contains("Kneel Service"))
                        {
                            mDataLogItem.KneelServiceCount = message[message.Length - 1];
                            UpdateParameterValue("Service_Kneel_Cycle_Count", mDataLogItem.KneelServiceCount);
                        }
                        else if (message[0].Contains("Kneel Life"))
                        {
                            mDataLogItem.KneelLifeCount = message[message.Length - 1];
                            UpdateParameterValue("Lifetime_Kneel_Cycle_Count", mDataLogItem.KneelLifeCount);
                        }
                    }));
                }
            }
            // Packets without a byte array end here; a packet restarts the timeout stopwatch
            // before filtering.
            if (e.DataPacket == null)
                return;

            mTimeoutStopWatch.Restart();
            // Tester-present replies are not logged unless mAppLogTesterPresent is set.
            if (e.DataPacket[1] == mSELNEBEXModule.TesterPresentRes_SID && !mAppLogTesterPresent)
                return;

            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   UpdateLEDs();

                   mNewDataPacket.Clear();
                   // The first byte gives the count of following bytes: with DataPacket[0] equal
                   // to 3, bytes 0 to 3 are written as two-digit hex, each followed by a space.
                   for (var i = 0; i < (e.DataPacket[0] + 1); i++)
                   {
                       mNewDataPacket.AppendFormat("{0} ", e.DataPacket[i].ToString("X2"));
                   }
                   if (AppLog)
                   {
                       AppendAppLog(ApplicationLogType.Packet, "Rx: " + mNewDataPacket);
                   }
                   if (CycleLog)
                   {
                       AppendCycleLog(ApplicationLogType.Packet, "Rx: " + mNewDataPacket);
                   }
                   
               }));

        }

        private void mSELNEBEXModule_NewDataSent(object sender, NewDataEventArgs e)
        {
            uint lower = 0;
            uint upper = 0;
            bool exit = false;

            // Messages from a sender whose name contains "boot" are bootloader progress;
            // everything else is a sent packet to log.
            if (sender.ToString().ToLower().Contains("boot"))
            {
                if (e.Message == "")
                    return;
                // Either Bootloader mode or Exiting Bootloader mode:

                #region Bootloader Mode
                if (e.Message.Contains("bootloader READ_BOOT_INFO ok"))
                {
                    // A READ_BOOT_INFO reply resets the progress bar. Outside reflash mode the
                    // user may switch straight to Reflash and start it, or return to the main
                    // menu.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            pgReflash.Value = pgReflash.Minimum;
                            if (!mReflash)
                            {
                                if (MessageBox.Show("VMIQ is connected but does not contain a program. Would you like to REFLASH the VMIQ with a new program now?",
                                                "VMIQ In Bootloader Mode",
                                                MessageBoxButton.YesNo,
                                                MessageBoxImage.Information) == MessageBoxResult.Yes)
                                {
                                    SelectedMenu = ServiceMenu.Reflash;
                                    ConfigTabsPerMenu();
                                    ConnectToReflash();
                                    StartReflash();
                                }
                                else
                                {
                                    btnClose_Click(null, null);
                                }
                            }
                        }));
                    return;
                }
                #endregion

                #region Exit Bootloader Mode
                else if (e.Message.Contains("Jump To APP sent to VMIQ"))
                {
                    // The success box is shown on the calling thread; the close is queued to the
                    // UI thread afterwards.
                    MessageBox.Show("Reflash complete!" + Environment.NewLine + "Please hold the reset button the the VMIQ for 2 seconds before continuing.", "Success!", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => btnClose3_Click(this, null)));
                }
                #endregion
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    // Concatenate Messages
                    if (mLastMessage != e.Message)
                    {
                        // Once the text is longer than 100 characters each further message ends
                        // with a line break.
                        if(tbMessageInfo.Text.Length > 100)
                        {
                            tbMessageInfo.Text += e.Message + " | " + Environment.NewLine;
                        }
                        else
                        {
                            tbMessageInfo.Text += e.Message + " | ";
                        }
                        
                    }
                    // Remembered so that an identical following message is not appended again.
                    mLastMessage = e.Message;
                    // Update Progress
                    if (e.Message.ToLower().Contains("jmp_to_app") && e.Message.ToLower().Contains("ok")) { exit = false; }
                    else { mSELNEBEXModule.Bootloader.GetProgress(out lower, out upper); pgReflash.Maximum = upper; pgReflash.Value = lower; }
                }));
                // exit is assigned only inside the dispatched block above.
                if (exit) { btnClose3_Click(this, null); }
            }
            else
            {
                // Tester-present requests are skipped unless that logging flag is set; other
                // packets are hex-dumped as "Tx:" lines.
                if (e.DataPacket[1] == mSELNEBEXModule.TesterPresentReq_SID && !mAppLogTesterPresent)
                    return;
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        mNewDataPacket.Clear();
                        for (var i = 0; i < (e.DataPacket[0] + 1); i++)
                        {
                            mNewDataPacket.AppendFormat("{0} ", e.DataPacket[i].ToString("X2"));
                        }
                        AppendAppLog(ApplicationLogType.Packet, "Tx: " + mNewDataPacket);
                    }));
            }
        }

        /// <summary>
        /// Offers to save the data log; cancelling the save dialog keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(mDataLogFile != null)
            {
                if (!SaveDataLogFile())
                {
                    e.Cancel = true;
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Ends the process, including worker threads started with new Thread, which are
            // foreground threads and would otherwise keep it alive.
            Environment.Exit(0);
        }

        private void btnAppLogLocate_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only fills the text box with <folder>\AppLog_yyyyMMdd_hhmmss.log; the logging
                // path fields are not changed.
                txtAppLogFile.Text = dialog.SelectedPath + "\\AppLog_" + String.Format("{0:yyyyMMdd_hhmmss}", System.DateTime.Now) + ".log";
            }
        }

        private void btnDataLogLocate_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtDataLogFile.Text = dialog.SelectedPath + "\\DataLog_" + String.Format("{0:yyyyMMdd_hhmmss}", System.DateTime.Now) + ".log";
            }
        }

        /// <summary>
        /// Renames the data log inside its own folder to the name the user enters; a failed move is
        /// reported and the old path stays current.
        /// </summary>
        private void btnDataLogRename_Click(object sender, RoutedEventArgs e)
        {
            if(mDataLogFile == null)
            {
                MessageBox.Show("Data Log file does not exist.", "Information");
                return;
            }
            WinUserInput winUserInput = new WinUserInput();
            winUserInput.Title = "Rename Data Log File";
            winUserInput.Name = "New File Name:";
            winUserInput.Value = System.IO.Path.GetFileName(mDataLogFile);
            Nullable<bool> result = winUserInput.ShowDialog();
            if (result == true)
            {
                try
                {
                    string tempFileName = System.IO.Path.GetDirectoryName(mDataLogFile) + "\\" + winUserInput.Value;
                    System.IO.File.Move(mDataLogFile, tempFileName);
                    txtDataLogFile.Text = tempFileName;
                    mDataLogFile = txtDataLogFile.Text;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error");
                }
            }
        }

        private void btnDataLogOpen_Click(object sender, RoutedEventArgs e)
        {
            if (mDataLogFile == null)
            {
                MessageBox.Show("Data Log file does not exist.", "Information");
                return;
            }
            // Opens the current data log in Notepad.
            System.Diagnostics.Process.Start("notepad.exe", mDataLogFile);
        }

        private void btnDataLogClear_Click(object sender, RoutedEventArgs e)
        {
            if (spDataLog.Children.Count > 0)
            {
                spDataLog.Children.Clear();
            }
        }

        private void btnAppLogClear_Click(object sender, RoutedEventArgs e)
        {
            if (spAppLog.Children.Count > 0)
            {
                spAppLog.Children.Clear();
            }
        }

        private void btnAppLogOption_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ChartMotorData_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marks the wheel event handled so it goes no further along the event route.
            e.Handled = true;
        }

        private void btnMotorClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the chart collections; buffers and sample counters keep their values.
            if (mRampMotorData.Collection.Count > 0 || mKneelMotorData.Collection.Count > 0)
            {
                mRampMotorData.Collection.Clear();
                mKneelMotorData.Collection.Clear();
            }
        }

        /// <summary>
        /// Asks for the system cycle routine's results on the routine thread. A press while the
        /// previous routine thread is still waiting changes the shared fields but starts no new
        /// thread.
        /// </summary>
        private void StartSystemCycleRoutine()
        {
           
            mRoutineControlType = SELNEBEXModule.RoutineControlType.RequestRoutineResults;
            mRIDHexString = mSELNEBEXModule.RIDSystemCycle;

            if (RoutineControlThread == null)
            {
                RoutineControlThread = new Thread(new ThreadStart(StartRoutineControlThread));
                RoutineControlThread.Start(); 
            }
            else if (RoutineControlThread.ThreadState == ThreadState.Aborted || RoutineControlThread.ThreadState == ThreadState.Stopped)
            {
                RoutineControlThread = new Thread(new ThreadStart(StartRoutineControlThread));
                RoutineControlThread.Start(); 
            }
        }

        /// <summary>
        /// Runs on PeriodicDataReadThread while mMonitor is true and the menu is Monitor or Review.
        /// Each pass sends a tester-present request, reads battery voltage at most once a second,
        /// sleeps one signal cycle, syncs the VIN copies and checks the link timeout.
        /// </summary>
        public void StartPeriodicDataReadThread()
        {
            while (mMonitor && (SelectedMenu == ServiceMenu.Monitor || SelectedMenu == ServiceMenu.Review))
            {
                if (!mIsPrinting)
                {
                    // Start, not Restart, so the time since the last received packet keeps
                    // counting.
                    mTimeoutStopWatch.Start();
                    mSELNEBEXModule.LanlaTroInterface.SendTesterPresentReq(mMotorDataReq, mLEDDataReq);
                    if (!mParameterStopWatch.IsRunning || mParameterStopWatch.ElapsedMilliseconds > mPeriodicParametersUpdateTime)
                    {
                        UpdatePeriodicParameters();
                        mParameterStopWatch.Restart();
                    }
                    Thread.Sleep(mSELNEBEXModule.TesterPresentSignalCycle);
                    // First and Last throw when no vin entry exists; the value of the first VIN
                    // entry is copied onto the last.
                    var firstParamVin = mSELNEBEXModule.ParamDataSet.First(p => p.Name.ToLower() == "vin");
                    var lastParamVin = mSELNEBEXModule.ParamDataSet.Last(p => p.Name.ToLower() == "vin");
                    lastParamVin.Value = firstParamVin.Value;

                    UpdateCurrentDateTime();

                    // check timeout
                    if (mTimeoutStopWatch.ElapsedMilliseconds > mTimeoutPeriod)
                    {
                        // With a 10000 ms limit and a 100 ms cycle, about 100 passes without a
                        // packet trigger this. The message box blocks this thread until dismissed;
                        // DisconnectFromMonitor then clears mMonitor and the loop ends.
                        mTimeoutStopWatch.Stop();
                        mParameterStopWatch.Stop();
                        mConnected = false;
                        mSELNEBEXModule.LEDPanel.SetAllLEDsOFF();
                        MessageBox.Show(string.Format("Cannot connect to VMIQ. Please verify connection and try again.{0}If in Bootloader mode (fast blinking light) then go to Reflash.", Environment.NewLine));
                        DisconnectFromMonitor();
                        mConnectionLost = true;
                    }
                }
                else
                {
                    // While printing, polling pauses and both stopwatches restart so the pause
                    // does not count as a timeout.
                    mTimeoutStopWatch.Restart();
                    mParameterStopWatch.Restart();
                }
            }
        }

        /// <summary>
        /// Copies each LED's state name and ActiveColor to the panel; ActiveColor must be a
        /// LEDControl.LEDColor name. Called from a Dispatcher block, so each Invoke here runs
        /// inline on the UI thread.
        /// </summary>
        private void UpdateLEDs()
        {
            foreach (LEDData led in mSELNEBEXModule.LEDDataSet)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                   (Action)(() =>
                   {
                       mSELNEBEXModule.LEDPanel.SetLEDState(led.Name, Enum.GetName(typeof(LEDControl.LEDState), led.State));
                       mSELNEBEXModule.LEDPanel.SetLEDColor(led.Name, (LEDControl.LEDColor)Enum.Parse(typeof(LEDControl.LEDColor), led.ActiveColor));

                   }));
            }
        }

        /// <summary>
        /// Writes the date as MM/dd/yyyy and a 12-hour time to the header text blocks.
        /// </summary>
        private void UpdateCurrentDateTime()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   tbDate.Text = String.Format("{0:MM/dd/yyyy}", System.DateTime.Now);
                   tbTime.Text = String.Format("{0:hh:mm:ss}", System.DateTime.Now);
               }));
        }

        /// <summary>
        /// Clears every value, requests each readable parameter once, then loops every 500 ms
        /// re-requesting parameters still without a value, plus battery voltage while it reads
        /// below 8.0. Calibration, customer name and mileage are never read from the controller.
        /// </summary>
        public void StartParamDataReadThread()
        {
            #region initialization of data vectors for parameters
            foreach (ParamData param in mSELNEBEXModule.ParamDataSet)
            {
                param.Value = null;
            }
            #endregion

            #region if this is the first time, request all params in the Datagrid
            // All values were just cleared, so this holds whenever the set has any entry.
            if (mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Value == null) != null)
            {
                foreach (ParamData param in mSELNEBEXModule.ParamDataSet) // Vehicle Parameters
                {
                    if (param.Type.ToLower() == "cal")
                        continue; // no need to read cal data
                    if (param.Name.ToLower() == "customer_name")
                        continue; // no need to read customer name from selnebex
                    if (param.Name.ToLower() == "mileage")
                        continue; // no need to read mileage from selnebex
                    if (param.Value == null)
                    {
                        if (param.Name.ToLower() == "vin")
                        {
                            if (param.Type.ToLower() == "vehicle")
                            {
                                // The vehicle VIN is read as its separate sections, one request
                                // per VINDataDic entry.
                                foreach (KeyValuePair<string, VINData> kvp in mSELNEBEXModule.VINDataDic)
                                {
                                    mSELNEBEXModule.DataTransferMultiPacketSession = false;
                                    mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(kvp.Value.ID);
                                    AppendAppLog(ApplicationLogType.Info, "Read Data(" + kvp.Value.Name + ") has been requested.");
                                    Thread.Sleep(mThreadSleepTime);
                                }
                            }
                            else
                            {
                                param.Value = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value;
                            }
                        }
                        else
                        {
                            // Sends when major is at most 1 and not (major 1 with minor above 3):
                            // 1.3 and 0.9 are sent, 1.4 and 2.0 are not.
                            if (param.Compatability_Major != 1 || param.Compatability_Minor <= 3)
                            {
                                if (param.Compatability_Major <= 1)
                                {
                                    mSELNEBEXModule.DataTransferMultiPacketSession = false;
                                    mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(param.ID);
                                    AppendAppLog(ApplicationLogType.Info, "Read Data(" + param.DisplayName + ") has been requested.");
                                    Thread.Sleep(mThreadSleepTime);
                                }
                            }
                        }
                    }
                }
                #region Snapshot
                // Builds 500 snapshot entries with consecutive IDs, starting at the snapshot ID
                // and adding 1 each time through the hex conversions.
                if (mRampSnapshot)
                {

                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            mSELNEBEXModule.SnapshotDataSet.Clear();
                        }));
                    string DiagDataHexID = mRampSnapshotDataID;
                    int DiagDataIntID = Utility.HexStringToInt(DiagDataHexID);
                    for (int idx = 0; idx < 500; idx++)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            mSELNEBEXModule.SnapshotDataSet.Add(new SnapshotData(DiagDataHexID, DiagDataIntID));
                        }));
                        DiagDataIntID = Utility.HexStringToInt(DiagDataHexID) + 1;
                        DiagDataHexID = Utility.IntToHexString(DiagDataIntID);
                    }
                    #region Snapshot
                    foreach (SnapshotData data in mSELNEBEXModule.SnapshotDataSet)
                    {
                        mSELNEBEXModule.DataTransferMultiPacketSession = false;
                        Thread.Sleep(100);
                    }
                    #endregion
                }
                #endregion

            }
            #endregion

            // Tracks whether the current entry needs a request: true for an empty value or a
            // battery voltage below 8.0, false for any other entry that has a value.
            bool isBatteryUnderVoltage = true;
            #region Read Parameter Data:
            while (true)
            {
                Thread.Sleep(500);  // Request every N(500) milliseconds
                foreach (ParamData param in mSELNEBEXModule.ParamDataSet) // Vehicle Parameters
                {
                    if (param.Type.ToLower() == "cal")
                        continue; // no need to read cal data
                    if (param.Name.ToLower() == "customer_name")
                        continue; // no need to read customer name from selnebex
                    if (param.Name.ToLower() == "mileage")
                        continue; // no need to read mileage from selnebex
                    if (param.Name.ToLower() == "incomplete_ramp_snapshot[0-500]")
                        continue; // handled by Ramp_Snapshot[0-500]

                    if (param.Name.ToLower() == "vin")
                    {
                        if (param.Type.ToLower() == "vehicle")
                        {
                            // A vehicle VIN is re-requested until its value is exactly 17
                            // characters long.
                            if (param.Value == null || param.Value.Length != 17)
                            {
                                foreach (KeyValuePair<string, VINData> kvp in mSELNEBEXModule.VINDataDic)
                                {
                                    mSELNEBEXModule.DataTransferMultiPacketSession = false;
                                    mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(kvp.Value.ID);
                                    AppendAppLog(ApplicationLogType.Info, "Read Data(" + kvp.Value.Name + ") has been requested.");
                                    Thread.Sleep(mThreadSleepTime);
                                }
                            }
                        }
                        else
                        {
                            param.Value = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.Name.ToLower() == "vin").Value;
                        }
                    }
                    else
                    {
                        if (param.Value != null && param.Value != "")
                        {
                            if (param.Name.ToLower() == "battery_voltage")
                            {
                                double voltage = 0;
                                // An unparsable voltage leaves 0, which counts as below 8.0 and is
                                // requested again.
                                double.TryParse(param.Value, out voltage);
                                if (voltage < 8.0)
                                    isBatteryUnderVoltage = true;
                                else
                                    isBatteryUnderVoltage = false;
                            }
                            else
                            {
                                isBatteryUnderVoltage = false;
                            }
                        }
                        else
                        {
                            isBatteryUnderVoltage = true;
                        }
                        if (isBatteryUnderVoltage)
                        {
                            // && binds tighter than ||, so this is (major 1 and minor above 3) or
                            // major above 1, the parameters newer than 1.3.
                            if (param.Compatability_Major == 1 && param.Compatability_Minor > 3 || param.Compatability_Major > 1)
                            {
                                if (!mNewparamsOKToRequest)
                                {
                                    ParamData softwareVersion = mSELNEBEXModule.ParamDataSet.Where(p => p.Name == "Software_Version_Number").FirstOrDefault();
                                    if (softwareVersion != null)
                                    {
                                        // The check needs a version value; until one has arrived,
                                        // the request below still goes out.
                                        if (softwareVersion.Value != null && softwareVersion.Value.Length > 1)
                                        {
                                            string[] verSplits = softwareVersion.Value.Split(new char[] { '.' });
                                            int majorVer = 0;
                                            int minorVer = 0;
                                            if (verSplits.Length > 1)
                                            {
                                                int.TryParse(verSplits[0], out majorVer);
                                                // Minor uses only the first character after the dot:
                                                // "1.25" gives 1 and 2, so such parameters are set
                                                // to "NA", which counts as a value and stops further
                                                // requests.
                                                int.TryParse(verSplits[1].Substring(0, 1), out minorVer);
                                                if (majorVer == 1 && minorVer < 3)
                                                {
                                                    param.Value = "NA";
                                                    continue;
                                                }
                                                // A version of 1.3 or later latches the flag, and
                                                // the version is not checked again.
                                                mNewparamsOKToRequest = true;
                                            }
                                        }
                                    }
                                }
                            }
                            mSELNEBEXModule.DataTransferMultiPacketSession = false;
                            mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(param.ID);
                            AppendAppLog(ApplicationLogType.Info, "Read Data(" + param.DisplayName + ") has been requested.");
                            Thread.Sleep(mThreadSleepTime);
                        }
                    }

                }
                #region Snapshot
                if (mRampSnapshot)
                {
                    foreach (SnapshotData data in mSELNEBEXModule.SnapshotDataSet)
                    {
                        if (!data.DataReceived)
                        {
                            mSELNEBEXModule.DataTransferMultiPacketSession = false;
                            Thread.Sleep(100);
                        }
                    }
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Writes mParamDataToOverwrite as two bytes, reads the same ID back so the grid shows the
        /// stored value, then aborts its own thread.
        /// </summary>
        public void StartParamDataWriteThread()
        {
            if (mLogFilePlayerActive)
                return;

            #region Write Parameter Data:
            // Convert.ToUInt16 throws for text that is not a number in 0 to 65535. The bytes are
            // reversed to most-significant first: 300 gives 0x2C,0x01, sent as 0x01,0x2C.
            byte[] newVal = BitConverter.GetBytes(Convert.ToUInt16(mParamDataToOverwrite.Value));
            Array.Reverse(newVal);
            mSELNEBEXModule.LanlaTroInterface.SendWriteDataByIDReq(mParamDataToOverwrite.ID ,newVal);
            AppendAppLog(ApplicationLogType.Info, "Write Data(" + mParamDataToOverwrite.DisplayName + ") has been requested.");
            Thread.Sleep(mThreadSleepTime);

            mSELNEBEXModule.DataTransferMultiPacketSession = false;
            mSELNEBEXModule.LanlaTroInterface.SendReadDataByIDReq(mParamDataToOverwrite.ID);
            AppendAppLog(ApplicationLogType.Info, "Read Data(" + mParamDataToOverwrite.DisplayName + ") has been requested.");
            Thread.Sleep(mThreadSleepTime);
            #endregion

            ParamDataWriteThread.Abort(); // Terminate
        }

        /// <summary>
        /// Sends the routine request. For RequestRoutineResults it polls SIDRoutineControlRes every
        /// mThreadSleepTime until set or RequestTimeout is passed (2000 ms at 50 ms is about 40
        /// polls), logs the outcome, then aborts itself.
        /// </summary>
        public void StartRoutineControlThread()
        {
            Stopwatch watch = new Stopwatch();

            
            mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(mRoutineControlType, mRIDHexString);
            AppendAppLog(ApplicationLogType.Info, "Routine Control has been requested.");
            if (mRoutineControlType == SELNEBEXModule.RoutineControlType.RequestRoutineResults)
            {
                watch.Start();
                Thread.Sleep(mThreadSleepTime);
                while (true)
                {
                    if (mSELNEBEXModule.SIDRoutineControlRes)
                    {
                        AppendAppLog(ApplicationLogType.Info, "Routine Control has been responded.");
                        break;
                    }
                    else if (watch.ElapsedMilliseconds > mSELNEBEXModule.RequestTimeout)
                    {
                        AppendAppLog(ApplicationLogType.Warning, "Routine Control has not been responded.");
                        break;
                    }
                    Thread.Sleep(mThreadSleepTime);
                }
                watch.Stop(); watch.Reset();
            }
            RoutineControlThread.Abort();
        }

        #region cal data

        /// <summary>
        /// The button's CommandParameter holds the parameter ID. The editor works on a clone, so
        /// cancelling leaves the grid value unchanged; on OK the edited clone is written by the
        /// write thread.
        /// </summary>
        void btnCalData_Click(object sender, RoutedEventArgs e)
        {
            if (!mConnected)
            {
                MessageBox.Show("You need to connect first.", "Warning");
                return;
            }
            string ParamID = (sender as Button).CommandParameter.ToString();
            ParamData param = mSELNEBEXModule.ParamDataSet.FirstOrDefault(p => p.ID == ParamID);
            if (param != null)
            {
                lvCalData.SelectedItem = param;
                WinParamData winParamData = new WinParamData();
                winParamData.ParameterData = (ParamData)param.Clone();
                
                Nullable<bool> result = winParamData.ShowDialog();
                if (result == true)
                {
                    mParamDataToOverwrite = winParamData.ParameterData;
                    if (ParamDataWriteThread == null)
                    {
                        ParamDataWriteThread = new Thread(new ThreadStart(StartParamDataWriteThread));
                        ParamDataWriteThread.Start();
                    }
                    else if (ParamDataWriteThread.ThreadState == ThreadState.Aborted || ParamDataWriteThread.ThreadState == ThreadState.Stopped)
                    {
                        ParamDataWriteThread = new Thread(new ThreadStart(StartParamDataWriteThread));
                        ParamDataWriteThread.Start();
                    }
                }
            }
        }
        #endregion

        #region Reflash
        /// <summary>
        /// Disables download and exit while a reflash runs; ControlStateOnReflashEnd enables them
        /// again.
        /// </summary>
        private void ControlStateOnReflashStart()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDownload.IsEnabled = false;
                    btnExit.IsEnabled = false;
                }));
        }
        private void ControlStateOnReflashEnd()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    btnDownload.IsEnabled = true;
                    btnExit.IsEnabled = true;
                }));
        }
        /// <summary>
        /// Logs and reports a failed download and enables the reflash buttons again.
        /// </summary>
        private void WhenReflashFail()
        {
            AppendAppLog(ApplicationLogType.Error, "Program Download has been failed.", ApplicationLogFormat.Bold);
            MessageBox.Show("Program Download has been failed.", "Warning", MessageBoxButton.OK);
            this.ControlStateOnReflashEnd();
        }
        private void btnParamDataRefesh_Click(object sender, RoutedEventArgs e)
        {
            RefreshParameterData();
        }
        #endregion

        /// <summary>
        /// Runs the download handler as if the button had been clicked, starting with its erase
        /// warning.
        /// </summary>
        public void StartReflash()
        {
            btnDownload_Click(null, null);
        }

        /// <summary>
        /// Confirms the erase, marks the reflash as in progress and hands the chosen hex file to
        /// the module's USB bootloader. Cancelling the file dialog leaves the in-progress flag set.
        /// </summary>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            tbMessageInfo.Text = "";
            if (MessageBox.Show("You are about to erase the existing VMIQ Firmware and download new Firmware. Clicking 'yes' WILL ERASE the exising Firmware. Would you like to proceed?",
                                "Frimware Reflash Warning",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Error) == MessageBoxResult.No)
            {
                mReflashInProgress = false;
                return;
            }
            mReflashInProgress = true;
            #region Read .HEX File:
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "HEX Files (.hex)|*.hex|All Files (*.*)|*.*";
            dlg.Multiselect = false;

            Nullable<bool> result = dlg.ShowDialog(this);
            if (result == true)
            {
                lblHexFile.Content = dlg.FileName;
                mSELNEBEXModule.StartUSBBootloader(dlg.FileName);
            }
            #endregion
        }

        private void StartBootloaderUtil(string commPort)
        {
            // Starts the external bootloader utility with the port as its argument and blocks
            // until it exits.
            System.Diagnostics.Process.Start("PIC32UBL.exe", commPort).WaitForExit();
        }

        private void btnCancelFile_Click(object sender, RoutedEventArgs e)
        {
            btnDownload.Content = "Launch Reflash Utility";
        }

        /// <summary>
        /// Starts the system cycle routine, flips the caption, and disables the button until
        /// mDelayCommand fires 2 s later; the next LED update sets the caption from the real ramp
        /// state.
        /// </summary>
        private void btnDeploy_Click(object sender, RoutedEventArgs e)
        {
            StartSystemCycleRoutine();
            if(btnDeploy.Content.ToString() == "Deploy")
            {
                btnDeploy.Content = "Stow";
            }
            else
            {
                btnDeploy.Content = "Deploy";
            }
            
            btnDeploy.IsEnabled = false;
            mDelayCommand.Enabled = true;

            mEventMarkerAdded = false;
        }

        /// <summary>
        /// Sends the same system cycle routine as btnDeploy_Click, without the caption change or
        /// delay.
        /// </summary>
        private void btnStow_Click(object sender, RoutedEventArgs e)
        {
            StartSystemCycleRoutine();
        }

        /// <summary>
        /// Asks for a VIN and stores it in every parameter named exactly "VIN" and in the log
        /// header; nothing is written to the controller here.
        /// </summary>
        private void btnEditVIN_Click(object sender, RoutedEventArgs e)
        {
            //define the dialog box
            WinUserInput winUserInput = new WinUserInput();
            winUserInput.Name = "VIN:";
            winUserInput.Value = "";
            Nullable<bool> result = winUserInput.ShowDialog();
            if (result == true)
            {
                string value = winUserInput.Value;
                UpdateParameterValue("VIN", value);
                mDataLogItem.VIN = value;
            }
        }

        private void btnEditModel_Click(object sender, RoutedEventArgs e)
        {
            //define the dialog box
            WinUserInput winUserInput = new WinUserInput();
            winUserInput.Name = "Model:";
            winUserInput.Value = "";
            Nullable<bool> result = winUserInput.ShowDialog();
            if (result == true)
            {
                string value = winUserInput.Value;
                UpdateParameterValue("Model", value);
                mDataLogItem.Model = value;
            }
        }

        /// <summary>
        /// Customer name and mileage are kept only on the PC side; the parameter reader skips both.
        /// </summary>
        private void btnEditCustomer_Click(object sender, RoutedEventArgs e)
        {
            WinUserInput winUserInput = new WinUserInput();
            winUserInput.Name = "Customer Name:";
            winUserInput.Value = "";
            Nullable<bool> result = winUserInput.ShowDialog();
            if (result == true)
            {
                string value = winUserInput.Value;
                UpdateParameterValue("Customer_Name", value);
                mDataLogItem.CustomerName = value;
            }
        }

        private void btnEditMileage_Click(object sender, RoutedEventArgs e)
        {
            WinUserInput winUserInput = new WinUserInput();
            winUserInput.Name = "Mileage:";
            winUserInput.Value = "";
            Nullable<bool> result = winUserInput.ShowDialog();
            if (result == true)
            {
                string value = winUserInput.Value;
                UpdateParameterValue("Mileage", value);
                mDataLogItem.Mileage = value;
            }
        }

        /// <summary>
        /// Sets every entry whose Name matches exactly, case included; no match changes nothing.
        /// </summary>
        private void UpdateParameterValue(string Name, string Value)
        {
            foreach (ParamData item in mSELNEBEXModule.ParamDataSet)
            {
                if (item.Name == Name)
                {
                    item.Value = Value;
                }
            }
        }

        /// <summary>
        /// Opening the About tab shows the about box; selecting any other tab remembers its index
        /// for about_Closed. Leaving the diagnostic tab closes the max-current tooltips.
        /// </summary>
        private void tbParamData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabItem item = tbParamData.SelectedItem as TabItem;
            // SelectedItem is null when no tab is selected, or when the selected item is not a
            // TabItem.
            if (item == null)
                return;

            if (item.Name == "tbAbout")
            {
                mAboutBox = new WPFAboutBox1(this);
                mAboutBox.Closed += new EventHandler(about_Closed);
                mAboutBox.Show();
            }
            else
            {
                mLastIndexBeforeAbout = tbParamData.SelectedIndex;
            }

            if(item.Name != "tbDiag")
            {
                mMaxRampCurrentLabel.IsOpen = false;
                mMaxKneelCurrentLabel.IsOpen = false;
            }
        }

        private void about_Closed(object sender, EventArgs e)
        {
            // Index 7 is taken to be the About tab; closing the box returns to the last other tab.
            if (tbParamData.SelectedIndex == 7)
                tbParamData.SelectedIndex = mLastIndexBeforeAbout;
        }

        private void Value_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox valueTextBox = sender as TextBox;
            // Skips the write when the text equals the VIN already loaded in the bound value, which
            // avoids rewriting the VIN while the bound value is being filled.
            if (valueTextBox.Text == (valueTextBox.Tag as ParamData).Value)
                return;
            // Only the VIN text box writes to the controller, and only once 17 characters remain
            // after trimming NUL.
            if ((valueTextBox.Tag as ParamData).Name.ToLower() == "vin")
            {
                if (valueTextBox.Text.Trim('\0').Length < 17) { return; }
                
                try
                {
                    // Sections 0 to 3 take four characters each at offsets 0, 4, 8 and 12. Later
                    // sections take one character at offset section times section: section 4 reads
                    // index 16, the 17th character. Each piece is written as ASCII bytes.
                    int VINSection = -1;
                    foreach(KeyValuePair<string, VINData> kvp in mSELNEBEXModule.VINDataDic)
                    {
                        VINSection++;
                        ParamData param = new ParamData();
                        param.ID = kvp.Value.ID;
                        switch(VINSection)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                                param.Value = valueTextBox.Text.Substring((VINSection * 4), 4);
                                break;
                            default:
                                param.Value = valueTextBox.Text.Substring(VINSection * VINSection, 1);
                                break;
                        }
                        mParamDataToOverwrite = param;
                        byte[] newVal = System.Text.Encoding.ASCII.GetBytes(mParamDataToOverwrite.Value);
                        if (mSELNEBEXModule.LanlaTroInterface != null)
                        {
                            mSELNEBEXModule.LanlaTroInterface.SendWriteDataByIDReq(mParamDataToOverwrite.ID, newVal);
                            AppendAppLog(ApplicationLogType.Info, "Write Data(" + mParamDataToOverwrite.DisplayName + ") has been requested.");
                            // The sleep runs on the UI thread once per section written.
                            Thread.Sleep(mThreadSleepTime);
                        }
                    }
                   
                }
                catch (Exception exp) { MessageBox.Show(exp.Message); }
            }

        }

        private void CloseMonitor()
        {
        }

        /// <summary>
        /// In Monitor the link is dropped unless a log is playing, and the review notes and
        /// tooltips are cleared; Review only ends playback. Both then return to the modal main
        /// menu.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if(SelectedMenu == ServiceMenu.Monitor)
            {
                if (!mLogFilePlayerActive)
                {
                    DisconnectFromMonitor();
                }
                txtVisitNotesReview.Text = "";
                mMaxRampCurrentLabel.IsOpen = false;
                mMaxKneelCurrentLabel.IsOpen = false;
            }
            else if(SelectedMenu == ServiceMenu.Review)
            {
                
                mLogFilePlayerActive = false;
            }
            LoadMainMenu();
        }

        /// <summary>
        /// Ends playback and returns to the main menu; the connection-lost handler uses it for
        /// Reflash.
        /// </summary>
        private void btnClose2_Click(object sender, RoutedEventArgs e)
        {
            mLogFilePlayerActive = false;
            LoadMainMenu();
        }

        /// <summary>
        /// Leaves reflash mode and returns to the main menu after a completed reflash.
        /// </summary>
        private void btnClose3_Click(object sender, RoutedEventArgs e)
        {
            DisconnectFromReflash();
            LoadMainMenu();
        }
          
        /// <summary>
        /// true gives live mode and false gives log-review mode. Every child of the vehicle tab's
        /// grid gets IsReadOnly set to the opposite of state.
        /// </summary>
        private void SetUIButtons(bool state)
        {
            btnDeploy.IsEnabled = state;

            btnResetRampServiceCount.IsEnabled = state;
            btnResetKneelServiceCount.IsEnabled = state;
            btnResetRampLifetimeCount.IsEnabled = state;
            btnResetKneelLifetimeCount.IsEnabled = state;
            btnEraseEEPROM.IsEnabled = state;

            foreach (UIElement T in (tbVehicle.Content as Grid).Children)
            {
                T.SetValue(TextBox.IsReadOnlyProperty, !state);
            }

            // Log File Review Display Options
            if (state)
            {
                // Live mode shows logging and clear-graph buttons and hides the playback controls.
                btnMotorDataStartStop.Visibility = Visibility.Visible;
                btnLogFilePlay.Visibility = Visibility.Hidden;
                btnLogFileStop.Visibility = Visibility.Hidden;
                btnLogFileStop.IsEnabled = false;
                lblLogFile.Visibility = Visibility.Hidden;
                spLEDData.Visibility = Visibility.Visible;
                btnClearGraph.Visibility = Visibility.Visible;
            }
            else
            {
                btnMotorDataStartStop.Visibility = Visibility.Hidden;
                btnLogFilePlay.Visibility = Visibility.Hidden;
                btnLogFileStop.Visibility = Visibility.Hidden;
                btnLogFileStop.IsEnabled = false;
                // Review mode shows the loading text until the log has been opened.
                lblLogFile.Visibility = Visibility.Visible;
                lblLogFile.Content = "Please wait. Log File is loading...";
                spLEDData.Visibility = Visibility.Visible;
                btnClearGraph.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Switches to playback: the flag set just above silences logging and device requests, the
        /// third tab is selected, controls enter review mode and the live charts are cleared before
        /// the module opens the file at normal speed.
        /// </summary>
        public void LoadDataLogFile(string DataLogFile)
        {
            //Update log file related labels and buttons
            mLogFilePlayerActive = true;

            LoadParameterData();
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        tbParamData.SelectedIndex = 2;
                        tbParamData.UpdateLayout();
                    }));
            // Gives the tab switch 100 ms before the controls are changed.
            Thread.Sleep(100);
            SetUIButtons(false);
            
            mRampMotorData.Collection.Clear();
            mRampMotorDataBuffer.Clear();
            mKneelMotorData.Collection.Clear();
            mKneelMotorDataBuffer.Clear();
            mRampMotorDataX = 0;
            mKneelMotorDataX = 0;
            txtVisitNotes.Text = "";

            mSELNEBEXModule.OpenLogFile(DataLogFile, (int)LogFilePlayBack.PlaybackSpeed.Normal);
            lblLogFile.Content = string.Format("Viewing Log File: {0}", DataLogFile);
        }
         
        private void mSELNEBEXModule_NewReviewMotorData(object sender, MotorDataEventArgs e)
        {
            if (e.SELNEBEXMotorType == SELNEBEXModule.MotorType.Ramp)
            {
                // Ramp samples from a review are appended to the review chart as they arrive.
                mReviewRampMotorDataX++;
                mReviewRampMotorVisibleDataSet.AppendAsync(this.Dispatcher, e.MotorData);
            }
            else if (e.SELNEBEXMotorType == SELNEBEXModule.MotorType.Kneel)
            {
                mKneelMotorDataX++;
                mKneelMotorData.AppendAsync(this.Dispatcher, e.MotorData);
                mKneelMotorData.AppendAsync(this.Dispatcher, new MotorData(mKneelMotorDataX, Math.Round(e.MotorData.CurrentValue / 1000.0, 3), e.MotorData.TimeValueString, SELNEBEXModule.MotorType.Kneel));
            }
        }

        private void mSELNEBEXModule_NewReviewLEDColorData(object sender, LEDColorDataEventArgs e)
        {

        }

        private void mSELNEBEXModule_NewReviewLEDData(object sender, LEDDataEventArgs e)
        {

        }

        #region Erase Buttons
        /// <summary>
        /// Shows the counter type's enum name in the prompt, for example Ramp_Service, and returns
        /// the user's answer.
        /// </summary>
        private MessageBoxResult VerifyResetClick(SELNEBEXModule.CounterType counterType)
        {
            string typeToReset = Enum.GetName(typeof(SELNEBEXModule.CounterType), counterType);

            return MessageBox.Show("You are about to reset   " + typeToReset + "   count. Would you like to proceed?",
                                "Counter Reset",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Information);
        }

        private void btnResetRampServiceCount_Click(object sender, RoutedEventArgs e)
        {
            byte[] divisionSub = new byte[1];
            MessageBoxResult result = VerifyResetClick(SELNEBEXModule.CounterType.Ramp_Service);
            if ((result == MessageBoxResult.OK) || (result == MessageBoxResult.Yes))
            {
                // Counter selectors passed with the reset routine: 0x02 ramp service, 0x01 ramp
                // lifetime, 0x04 kneel service, 0x03 kneel lifetime.
                divisionSub[0] = 0x02; // register; 

                mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(SELNEBEXModule.RoutineControlType.StartRoutine, mSELNEBEXModule.RIDResetCounter, divisionSub);
                // After 250 ms the counters are read back; all of this runs on the UI thread.
                Thread.Sleep(250);
                RequestCycleCounts();
            }
        }

        private void btnResetRampLifetimeCount_Click(object sender, RoutedEventArgs e)
        {
            byte[] divisionSub = new byte[1];
            MessageBoxResult result = VerifyResetClick(SELNEBEXModule.CounterType.Ramp_Lifetime);
            if ((result == MessageBoxResult.OK) || (result == MessageBoxResult.Yes))
            {
                divisionSub[0] = 0x01; // register; 

                mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(SELNEBEXModule.RoutineControlType.StartRoutine, mSELNEBEXModule.RIDResetCounter, divisionSub);
                Thread.Sleep(250);
                RequestCycleCounts();
            }
        }

        private void btnResetKneelServiceCount_Click(object sender, RoutedEventArgs e)
        {
            byte[] divisionSub = new byte[1];
            MessageBoxResult result = VerifyResetClick(SELNEBEXModule.CounterType.Kneel_Service);
            if ((result == MessageBoxResult.OK) || (result == MessageBoxResult.Yes))
            {
                divisionSub[0] = 0x04; // register; 

                mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(SELNEBEXModule.RoutineControlType.StartRoutine, mSELNEBEXModule.RIDResetCounter, divisionSub);
                Thread.Sleep(250);
                RequestCycleCounts();
            }
        }

        private void btnResetKneelLifetimeCount_Click(object sender, RoutedEventArgs e)
        {
            byte[] divisionSub = new byte[1];
            MessageBoxResult result = VerifyResetClick(SELNEBEXModule.CounterType.Kneel_Lifetime);
            if ((result == MessageBoxResult.OK) || (result == MessageBoxResult.Yes))
            {
                divisionSub[0] = 0x03; // register; 

                mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(SELNEBEXModule.RoutineControlType.StartRoutine, mSELNEBEXModule.RIDResetCounter, divisionSub);
                Thread.Sleep(250);
                RequestCycleCounts();
            }
        }

        private void btnEraseEEPROM_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("You are about to erase the VMIQ EEPROM memory. You will reset all counters and module history. Would you like to proceed?",
                                "EEPROM Erase",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Information);
            if ((result == MessageBoxResult.OK) || (result == MessageBoxResult.Yes))
            {

                // After the module restores EEPROM defaults, the counters are read back so the
                // display shows the reset values.
                mSELNEBEXModule.LanlaTroInterface.SetDefaultsInEEPROM();
                Thread.Sleep(250);
                RequestCycleCounts();
            }
        }

        private void btnExportSnapshot_Click(object sender, RoutedEventArgs e)
        {
            // Export is handled by the module.
            mSELNEBEXModule.ExportSnapshotData();
        }
        #endregion
         
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintCurrentScreen();
            
            
        }

        private void btnPrint2_Click(object sender, RoutedEventArgs e)
        {
            PrintCurrentScreen();

        }
        /// <summary>
        /// True while the print window is open; the periodic poll loop sends nothing during that
        /// time.
        /// </summary>
        bool mIsPrinting;
        /// <summary>
        /// Pauses polling, rebuilds the review parameter list, copies the visit notes and opens
        /// PrintScreen with the live traces, reference levels 15 and 20 in matching colours, and
        /// the chart ranges. Polling resumes when the dialog closes.
        /// </summary>
        private void PrintCurrentScreen()
        {
            mIsPrinting = true;
            IEnumerable<ParamData> filteredCollection = from Param in mSELNEBEXModule.ParamDataSet
                                                        where Param.Type == "Vehicle" || Param.Type == "Diag"
                                                        select Param;
            mReviewParamDataSet = new ObservableCollection<ParamData>();
            foreach (ParamData pd in filteredCollection)
            {
                if (mReviewParamDataSet.FirstOrDefault(p => p.Name == pd.Name) == null)
                {
                    mReviewParamDataSet.Add(pd);
                }
            }
            spVisitNotesReview.Visibility = Visibility.Visible;
            if(txtVisitNotes.Text != "")
            {
                txtVisitNotesReview.Text = txtVisitNotes.Text;
            }
            PrintScreen winPrintScreen = new PrintScreen(RampMotorData, KneelMotorData, 15,20,Brushes.Red,Brushes.Orange, MOTOR_DATA_MIN_Y, MOTOR_DATA_MAX_Y, MOTOR_DATA_MIN_X, mMaxMotorValueCountToPlot, mReviewParamDataSet, txtVisitNotesReview.Text, lblLogFile.Content.ToString(), txtVisitNotesReview.Text);
            winPrintScreen.ShowDialog();
            mIsPrinting = false;
        }

        private void Doc_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            // Draws the screenshot file at offset 1,1; Image.FromFile throws if the file does not
            // exist.
            e.Graphics.DrawImage(System.Drawing.Image.FromFile(mScreenshotFile), 1, 1);
        }

        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The button toggles between Play and Pause. Charts are cleared only when playback was
        /// stopped, so resuming after a pause keeps the trace.
        /// </summary>
        private void btnLogFilePlay_Click(object sender, RoutedEventArgs e)
        {
            if (btnLogFilePlay.Content.ToString() == "Play")
            {
                if (mLogFileStopped)
                {
                    mRampMotorData.Collection.Clear();
                    mRampMotorDataBuffer.Clear();
                    mRampMotorDataX = 0;

                    mKneelMotorData.Collection.Clear();
                    mKneelMotorDataBuffer.Clear();
                    mKneelMotorDataX = 0;
                }

                mSELNEBEXModule.StartLogFile();
                btnLogFilePlay.Content = "Pause";
                btnLogFileStop.IsEnabled = true;
                mLogFileStopped = false;
            }
            else
            {
                mSELNEBEXModule.PauseLogFile();
                btnLogFilePlay.Content = "Play";
                btnLogFileStop.IsEnabled = false;
            }
        }

        /// <summary>
        /// Set by the stop button so the next Play starts on cleared charts.
        /// </summary>
        bool mLogFileStopped;

        private void btnLogFileStop_Click(object sender, RoutedEventArgs e)
        {
            mSELNEBEXModule.StopLogFile();
            btnLogFileStop.IsEnabled = false;
            btnLogFilePlay.Content = "Play";
            mLogFileStopped = true;
        }

        private void btnClearGraph_Click(object sender, RoutedEventArgs e)
        {
            // Clears traces, buffers and counters together, after confirmation.
            if (MessageBox.Show("Are you sure you want to clear the graph? The current data will be lost.", "Clear Graph", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                mRampMotorData.Collection.Clear();
                mRampMotorDataBuffer.Clear();
                mRampMotorDataX = 0;

                mKneelMotorData.Collection.Clear();
                mKneelMotorDataBuffer.Clear();
                mKneelMotorDataX = 0;
            }

        }

        private void txtVisitNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            // '|' separates label and value in log lines, and NewDataReceived splits on it, so
            // pipes become spaces. The caret moves to the end; the replacement raises this event
            // once more, and that pass finds no pipe.
            if (txtVisitNotes.Text.Contains('|'))
            {
                txtVisitNotes.Text = txtVisitNotes.Text.Replace('|', ' ');
                txtVisitNotes.Select(txtVisitNotes.Text.Length, 0);
            }
            
        }

        #region Automated Testing
        /// <summary>
        /// Bound text for the cycle test counters; "" until a test or the module exists.
        /// </summary>
        public string autoTestCycleText
        {
            get
            {
                return (mCycleTest == null) ? "" : String.Format("{0}", mCycleTest.CurrentCycleCount);
            }
        }

        public string autoTestFailureDetectedText
        {
            get
            {
                return (mCycleTest == null) ? "" : String.Format("{0}", mCycleTest.CurrentErrorCount);
            }
        }

        public string autoTestRampCountText
        {
            get
            {
                return (mSELNEBEXModule == null) ? "" : String.Format("{0}", mSELNEBEXModule.ServiceRampCount);
            }
        }

        public string autoTestKneelCountText
        {
            get
            {
                return (mSELNEBEXModule == null) ? "" : String.Format("{0}", mSELNEBEXModule.ServiceKneelCount);
            }
        }

        private void UpdateDisplayOnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber removed between the null test and the
            // call cannot cause a null call.
            var handler = PropertyChanged;
            if (handler != null) { handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }
        }

        /// <summary>
        /// Automated TC
        /// </summary>
        ushort autoTestCycle;
        /// <summary>
        /// Test settings parsed from the form; the three times are in seconds and are multiplied by
        /// 1000 when passed to CycleTest.
        /// </summary>
        ushort autoTestRestTime;
        ushort autoTestCycleTimeOut;
        ushort autoTestStowWaitTime;
        ushort autoTestFailureAllowed;
        ushort autoTestCycleProgressed;
        ushort autoTestFailureDetected;
        ushort autoTestRampCount;
        ushort autoTestKneelCount;

        /// <summary>
        /// Cleared by either getTextWithNumCheck on bad input, which stops Start.
        /// </summary>
        bool cycleTestInputChecked = false;
        bool requestCycleTestStop = false;


        bool deployCompleted = false;
        bool stowCompleted = false;
        bool readyForNewCycleTest = false;
        bool isCycletestInProgress;
        bool isCurrentCycletestFailed;
        string autoTestName = "";

        Thread CycleTestControlThread;

        Dictionary<string, Dictionary<string, bool>> mCycleTestFailureList;
        Classes.CycleTest mCycleTest;

        /// <summary>
        /// Keyed by text box Name; Start is enabled only when no entry is false. numberCyclesText
        /// starts false, so something must be typed there first.
        /// </summary>
        Dictionary<string, bool> autoTestInputValidation = new Dictionary<string, bool>()
        {
            { "CycleTestName", true },
            { "numberCyclesText", false },
            { "restTimeText", true },
            { "cycleTimeOutText", true },
            { "stowWaitTimeText", true },
            { "allowFailuresText", true }
        };

        private void buttonAutoTest_Click(object sender, RoutedEventArgs e)
        {
            // Start parses all fields, rejects bad input, opens the cycle log and then the
            // summary, and starts the test. Any other caption stops the test and restores motor
            // data requests.
            if (autoTestControlButton.Content.ToString() == "Start")
            {
                cycleTestInputChecked = true;
                autoTestName = txtCycleTestName.Text;
                // Cycles must be 0 to 999; the other fields accept any ushort.
                autoTestCycle = getTextWithNumCheck(numberCyclesText, 999, 0);
                autoTestRestTime = getTextWithNumCheck(restTimeText);
                autoTestCycleTimeOut = getTextWithNumCheck(cycleTimeOutText);
                autoTestStowWaitTime = getTextWithNumCheck(stowWaitTimeText);
                autoTestFailureAllowed = getTextWithNumCheck(allowFailuresText);

                if (!cycleTestInputChecked)
                {
                    MessageBox.Show("Invalid number! Please re-enter!");
                    return;
                }

                //start cycle logging.
                CycleLog = true;
                // The cycle log is created first because CreateCycleLogSummaryFile checks for its
                // file.
                CreateCycleLogFile();
                CreateCycleLogSummaryFile();

                StartTestCycles();
                btnDeploy.IsEnabled = false;
            }
            else
            {
                mMotorDataReq = true;
                mCycleTest.StopTestCycles();
                btnDeploy.IsEnabled = true;
            }
        }

        private void InitialTestCycles()
        {
            // Start stays disabled until NumberValidationTextBox finds every tracked field valid.
            autoTestControlButton.IsEnabled = false;
        }

        /// <summary>
        /// Greys out and disables the test input boxes.
        /// </summary>
        private void DisableTestCycles()
        {
            numberCyclesText.IsEnabled = false;
            numberCyclesText.Background = Brushes.LightSlateGray;

            restTimeText.IsEnabled = false;
            restTimeText.Background = Brushes.LightSlateGray;

            cycleTimeOutText.IsEnabled = false;
            cycleTimeOutText.Background = Brushes.LightSlateGray;

            stowWaitTimeText.IsEnabled = false;
            stowWaitTimeText.Background = Brushes.LightSlateGray;

            allowFailuresText.IsEnabled = false;
            allowFailuresText.Background = Brushes.LightSlateGray;

        }

        private void EnableTestCycles()
        {
            numberCyclesText.IsEnabled = true;
            numberCyclesText.Background = Brushes.White;

            restTimeText.IsEnabled = true;
            restTimeText.Background = Brushes.White;

            cycleTimeOutText.IsEnabled = true;
            cycleTimeOutText.Background = Brushes.White;

            stowWaitTimeText.IsEnabled = true;
            stowWaitTimeText.Background = Brushes.White;

            allowFailuresText.IsEnabled = true;
            allowFailuresText.Background = Brushes.White;

            // Also turns motor data back on in the tester-present requests.
            mMotorDataReq = true;
        }

        /// <summary>
        /// Checks readiness, resets counters, builds a CycleTest with the inputs converted to
        /// milliseconds (a rest time of 5 becomes 5000) and the failure list from the XML, then
        /// starts it.
        /// </summary>
        private void StartTestCycles()
        {
            readyForNewCycleTest = CheckForNewCycleTest(true);
            deployCompleted = false;
            stowCompleted = false;
            if (readyForNewCycleTest)
            {
                numberCyclesText.IsEnabled = false;
                allowFailuresText.IsEnabled = false;
                txtCycleTestName.IsEnabled = false;
                autoTestCycleProgressed = 0;
                autoTestFailureDetected = 0;
                autoTestRampCount = 0;
                autoTestKneelCount = 0;

                if (CycleLog)
                {
                    AppendCycleLog(ApplicationLogType.Info, "Cycle Test Data Log has been started.");
                }

                mCycleTest = new Classes.CycleTest(mSELNEBEXModule, mCycleTestFailureList, autoTestCycle, (uint)autoTestRestTime * 1000, (uint)autoTestStowWaitTime * 1000, (uint)autoTestCycleTimeOut * 1000, autoTestFailureAllowed);
                mCycleTest.NewCycleTestEvent += mCycleTest_NewCycleTestEvent;
                mCycleTest.NewCycleFailureEvent += mCycleTest_NewCycleFailureEvent;
                mCycleTest.PropertyChanged += mCycleTest_PropertyChanged;

                //stop continuously sending tester present

                mMotorDataReq = false;
                autoTestControlButton.Content = "Stop";
            }
            mCycleTest.StartTestCycles();
        }

        void mCycleTest_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Shows a failure on the label and, while cycle logging is on, writes a timestamped line
        /// to the summary.
        /// </summary>
        void mCycleTest_NewCycleFailureEvent(object sender, Classes.CycleTestErrorArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   lblCurrentCycleState.Content = string.Format("Cycle Failure: {0} Cycle Count: {1} Error Count: {2}", e.CycleTestState.ToString(), e.CurrentCycleCount, e.CurrentErrorCount);
                   if (CycleLog)
                   {
                       string currentTime = string.Format("{0:yyyy/MM/dd HH:mm:ss} ", DateTime.Now);
                       AppendCycleLogSummary(string.Format("{0} Cycle Failure: {1} Cycle Count: {2} Error Count: {3}", currentTime, e.CycleTestState.ToString(), e.CurrentCycleCount, e.CurrentErrorCount), ApplicationLogFormat.Normal);
                   }
               }));
        }

        /// <summary>
        /// Shows the state and counters and adds a summary row. A Stowed state deletes the current
        /// cycle log and starts a new one, while an error state starts a new file without deleting,
        /// so only cycles that ended in error keep their detailed log.
        /// </summary>
        void mCycleTest_NewCycleTestEvent(object sender, Classes.CycleTestEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal,
               (Action)(() =>
               {
                   #region file logging
                   lblCurrentCycleState.Content = e.CycleTestState.ToString();
                   lblCycleTest_CurrentCycleCount.Content = mCycleTest.CurrentCycleCount.ToString();
                   lblCycleTest_FailureCount.Content = mCycleTest.CurrentErrorCount.ToString();
                   lblCycleTest_TotalKneelCount.Content = mSELNEBEXModule.ServiceKneelCount.ToString();
                   lblCycleTest_TotalRampCount.Content = mSELNEBEXModule.ServiceRampCount;
                   #endregion

                   if (CycleLog)
                   {
                       string currentTime = string.Format("{0:yyyy/MM/dd HH:mm:ss} ", DateTime.Now);
                       AppendCycleLogSummary(string.Format("{0}   {1}   {2}   {3}  {4}   {5}", currentTime, lblCurrentCycleState.Content, lblCycleTest_CurrentCycleCount.Content, lblCycleTest_FailureCount.Content, lblCycleTest_TotalKneelCount.Content, lblCycleTest_TotalRampCount.Content), ApplicationLogFormat.Normal);

                   }

                   if (e.CycleTestState == Classes.CycleTest.CycleTestStates.Stowed)
                   {
                       System.IO.File.Delete(mCycleLogFile);
                       CreateCycleLogFile();
                   }
                   else if (((e.CycleTestState == Classes.CycleTest.CycleTestStates.Completed_ERROR) || (e.CycleTestState == Classes.CycleTest.CycleTestStates.Error)))
                   {
                       CreateCycleLogFile();
                   }

                   // Any finished state restores motor requests, ends cycle logging and enables
                   // the controls again.
                   if (e.CycleTestState == Classes.CycleTest.CycleTestStates.Completed_ERROR || e.CycleTestState == Classes.CycleTest.CycleTestStates.Completed_OK || e.CycleTestState == Classes.CycleTest.CycleTestStates.StoppedByUser || e.CycleTestState == Classes.CycleTest.CycleTestStates.Timeout)
                   {
                       mMotorDataReq = true;
                       //since data log file complete, set CycleLog to false to not create another log file 
                       CycleLog = false;
                       numberCyclesText.IsEnabled = true;
                       allowFailuresText.IsEnabled = true;
                       autoTestControlButton.Content = "Start";
                       autoTestControlButton.IsEnabled = true;
                       btnDeploy.IsEnabled = true;
                   }
               }));
        }

        /// <summary>
        /// Saves the application log and restores the test inputs and Start button.
        /// </summary>
        private void StopedTestCycle()
        {
            Save();
            AppLog = false;
            numberCyclesText.IsEnabled = true;
            allowFailuresText.IsEnabled = true;
            txtCycleTestName.IsEnabled = true;
            autoTestControlButton.Content = "Start";
            autoTestControlButton.IsEnabled = true;
        }

        /// <summary>
        /// Sets the system cycle routine arguments, logs the test name, starts the cycle test
        /// thread unless one is alive, and marks the test in progress, which makes every LED update
        /// run CheckCyclteTestUpdating.
        /// </summary>
        private void StartCycleTestRoutine()
        {
            mRoutineControlType = SELNEBEXModule.RoutineControlType.RequestRoutineResults;
            mRIDHexString = mSELNEBEXModule.RIDSystemCycle;

            AppendAppLog(ApplicationLogType.Header, string.Format("Start Cycle Test: {0}", autoTestName));
            if (CycleTestControlThread == null)
            {
                CycleTestControlThread = new Thread(new ThreadStart(StartCycleTestThread));
                CycleTestControlThread.Start();
            }
            else if (CycleTestControlThread.ThreadState == ThreadState.Aborted || CycleTestControlThread.ThreadState == ThreadState.Stopped)
            {
                CycleTestControlThread = new Thread(new ThreadStart(StartCycleTestThread));
                CycleTestControlThread.Start();
            }
            isCycletestInProgress = true;
            AppendAppLog(ApplicationLogType.Info, string.Format("Cycle Test Rountine for {0} has been requested.", autoTestName));
        }

        public void StartCycleTestThread()
        {
           
        }

        /// <summary>
        /// Returns true when communication, system and vehicle checks pass; with isWarningEnabled,
        /// failed checks are listed in one warning box.
        /// </summary>
        private bool CheckForNewCycleTest(bool isWarningEnabled = false)
        {
            bool newTestStateEnable = false;

            //Check comminication state with VMIQ
            bool isCommunicationolOK = false;
            bool isSystemStausOK = false;
            bool isVanStatueOok = false;
            isCommunicationolOK = true;

            isSystemStausOK = true;

            isVanStatueOok = true;
            // A closed door resets the step tracker to Home for the new test.
            if (mSELNEBEXModule.DoorClose)
            {
                mTestCycleStep = SELNEBEXCycleStep.Home;
                isVanStatueOok = true;
            }

            // return state:
            if (isWarningEnabled)
            {
                string warningMsg = "";

                if (!isCommunicationolOK)
                {
                    warningMsg += "Please make sure PC service tool is connected to VMIQ via USB. \n";
                }

                if (!isSystemStausOK)
                {
                    warningMsg += "Please make sure VMIQ is awake. \n";
                }

                if (!isVanStatueOok)
                {
                    warningMsg += "Please make sure van is fully stowed. \n";
                }

                if (!(isCommunicationolOK & isSystemStausOK & isVanStatueOok))
                {
                    MessageBox.Show(warningMsg, "Warning");
                }
            }

            if (isCommunicationolOK & isSystemStausOK & isVanStatueOok)
            {
                newTestStateEnable = true;
            }


            return newTestStateEnable;
        }

        /// <summary>
        /// This function exam the failure condition for each cycle.
        /// </summary>
        private void CheckCyclteTestUpdating()
        {
            bool isCurrentFailureConditionMatched = false;
            // Checks each failure condition in turn; a condition matches when every listed status
            // equals its expected value, and the first match is logged and ends the search.
            foreach (string failureItem in mCycleTestFailureList.Keys)
            {
                Dictionary<string, bool> dictionaryForCurrentFailureCondition = mCycleTestFailureList[failureItem];
                #region comparing parameters in vmiq state to the failure condition to evaluate if a failure is detected.

                bool isAllParametersMatched = true;
                foreach (string failureParameter in dictionaryForCurrentFailureCondition.Keys)
                {
                    bool FailureConditionValue = dictionaryForCurrentFailureCondition[failureParameter];
                    switch (failureParameter)
                    {
                        // Unknown status names fall to default and do not prevent a match; a
                        // condition with no entries matches at once.
                        case "Ramp_Out":
                            if (mSELNEBEXModule.RampOut != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Ramp_In":
                            if (mSELNEBEXModule.RampIn != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Door_Open":
                            if (mSELNEBEXModule.DoorOpen != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Door_Closed":
                            if (mSELNEBEXModule.DoorClose != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Kneel_Enabled":
                            if (mSELNEBEXModule.KneelEnable != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Ramp_Enabled":
                            if (mSELNEBEXModule.RampEnable != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Kneel_Down":
                            if (mSELNEBEXModule.KneelDown != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Kneel_Up":
                            if (mSELNEBEXModule.KneelUp != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        // Inverted compared with the others: it matches when DoorEnable differs
                        // from the value, so true means the door is not enabled.
                        case "Door_Disabled":
                            if (mSELNEBEXModule.DoorEnable == FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Ramp_Motor":
                            if (mSELNEBEXModule.RampMotorActivity != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Kneel_Motor":
                            if (mSELNEBEXModule.KneelMotorActivity != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Fault":
                            if (mSELNEBEXModule.Fault != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        case "Over_Current":
                            if (mSELNEBEXModule.OverCurrent != FailureConditionValue)
                            {
                                isAllParametersMatched = false;
                            }
                            break;
                        default:
                            break;
                    }

                    if (!isAllParametersMatched)
                        break;
                }

                #endregion

                if (isAllParametersMatched)
                {
                    isCurrentFailureConditionMatched = true;
                    AppendAppLog(ApplicationLogType.Warning, string.Format("failure {0} is detected!", failureItem));
                    break;
                }
            }

            #region updating counters
            // A cycle counts as failed once, however many updates match while
            // isCurrentCycletestFailed stays set.
            if (isCurrentFailureConditionMatched && !isCurrentCycletestFailed)
            {
                isCurrentCycletestFailed = true;
                autoTestFailureDetected++;
                UpdateDisplayOnPropertyChanged("autoTestFailureDetectedText");
            }

            if (mSELNEBEXModule.RampOut)
            {
                //detect the first time that rampOut
                if (mTestCycleStep != SELNEBEXCycleStep.RampOut)
                {
                    // Counted only when the step changes into RampOut: updates out, out, in count
                    // one ramp cycle.
                    autoTestRampCount++;
                    autoTestCycleProgressed++;
                    UpdateDisplayOnPropertyChanged("autoTestRampCountText");
                    UpdateDisplayOnPropertyChanged("autoTestCycleText");
                }

                mTestCycleStep = SELNEBEXCycleStep.RampOut;
            }
            else if (mSELNEBEXModule.RampIn)
            {
                mTestCycleStep = SELNEBEXCycleStep.RampIn;
            }

            if (mSELNEBEXModule.KneelDown)
            {
                //detect the first time that kneelDown
                if (mTestCycleStep != SELNEBEXCycleStep.KneelDown)
                {
                    autoTestKneelCount++;
                    UpdateDisplayOnPropertyChanged("autoTestKneelCountText");
                }


                mTestCycleStep = SELNEBEXCycleStep.KneelDown;
            }
            else if (mSELNEBEXModule.KneelUp)
            {
                mTestCycleStep = SELNEBEXCycleStep.KneelUp;
            }

            // 2. Check this new cycle is not a continous one
            // if the new cycle is a continous one, stop cycle count and reset cycle
            if (mSELNEBEXModule.RampIn || mSELNEBEXModule.RampOut || mSELNEBEXModule.KneelDown || mSELNEBEXModule.KneelUp)
            {
                // While anything is moving, completion waits and both flags stay false.
                deployCompleted = false;
                stowCompleted = false;
                return;
            }

            // Once motion stops, deploy is complete after a kneel-down, after ramp-out with kneel
            // disabled, or with ramp disabled and the door neither open nor closed.
            if (mTestCycleStep == SELNEBEXCycleStep.KneelDown)
            {
                mTestCycleStep = SELNEBEXCycleStep.WaitStow;
                deployCompleted = true;
            }
            else if (!mSELNEBEXModule.KneelEnable && mTestCycleStep == SELNEBEXCycleStep.RampOut)
            {
                mTestCycleStep = SELNEBEXCycleStep.WaitStow;
                deployCompleted = true;
            }
            else if (!mSELNEBEXModule.RampEnable && !mSELNEBEXModule.DoorOpen && !mSELNEBEXModule.DoorClose)
            {
                mTestCycleStep = SELNEBEXCycleStep.WaitStow;
                deployCompleted = true;
            }

            // Stow is complete after ramp-in, after kneel-up with ramp disabled, or with ramp
            // disabled and the door closed; a step set to WaitStow above is still tested here in
            // the same call.
            if (mTestCycleStep == SELNEBEXCycleStep.RampIn)
            {
                mTestCycleStep = SELNEBEXCycleStep.Home;
                stowCompleted = true;
            }
            else if (!mSELNEBEXModule.RampEnable && mTestCycleStep == SELNEBEXCycleStep.KneelUp)
            {
                mTestCycleStep = SELNEBEXCycleStep.Home;
                stowCompleted = true;
            }
            else if (!mSELNEBEXModule.RampEnable && !mSELNEBEXModule.DoorOpen && mSELNEBEXModule.DoorClose)
            {
                mTestCycleStep = SELNEBEXCycleStep.Home;
                stowCompleted = true;
            }
            #endregion
        }

        private void UpdateCycleTestFinshed()
        {

        }

        /// <summary>
        /// Out-of-range values mark the box, clear the input flag and return numMin: "1200" with
        /// max 999 gives 0.
        /// </summary>
        private ushort getTextWithNumCheck(TextBox numberText, ushort numMax, ushort numMin)
        {
            ushort testTimesInput = 0;
            testTimesInput = getTextWithNumCheck(numberText);
            if (testTimesInput > numMax || testTimesInput < numMin)
            {
                numberText.Background = Brushes.Bisque;
                cycleTestInputChecked = false;
                testTimesInput = numMin;
            }
            return testTimesInput;
        }

        /// <summary>
        /// Removes all whitespace and parses a ushort: "1 2" becomes 12 and is written back. Empty
        /// text, non-digits or values above 65535 throw, which marks the box, clears the flag and
        /// returns 0.
        /// </summary>
        private ushort getTextWithNumCheck(TextBox numberText)
        {
            ushort testTimesInput = 0;
            try
            {
                string textWithoutSpace = System.Text.RegularExpressions.Regex.Replace(numberText.Text, @"\s+", "");
                testTimesInput = Convert.ToUInt16(textWithoutSpace);
                numberText.Background = Brushes.White;
                numberText.Text = textWithoutSpace;
            }
            catch
            {
                numberText.Background = Brushes.Bisque;
                cycleTestInputChecked = false;
            }
            return testTimesInput;
        }


        /// <summary>
        /// Handles typed text before it reaches the box: Enter triggers a parse, non-digits are
        /// rejected, and any typed text marks that field valid; Start is enabled only when every
        /// tracked field is valid.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            TextBox numberText = (TextBox)sender;
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            if (e.Text == "\r")
            {
                getTextWithNumCheck(numberText);
            }
            // "\r" is not a digit either, so Enter is also kept out of the box.
            e.Handled = regex.IsMatch(e.Text);

            if (e.Text != String.Empty)
            {
                autoTestInputValidation[numberText.Name] = true;
            }
            else
            {
                autoTestInputValidation[numberText.Name] = false;
            }

            if (!autoTestInputValidation.ContainsValue(false))
            {
                autoTestControlButton.IsEnabled = true;
            }
            else
            {
                autoTestControlButton.IsEnabled = false;
            }

        }

        private void numberTextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Blocks copy, cut and paste so non-digits cannot arrive by the clipboard and bypass
            // the input filter.
            if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }

        private void btnGetVanState_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the chosen file with its default program; cancelling leaves FileName "", so
        /// nothing opens.
        /// </summary>
        private void btnViewCycleLogs_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = mLogPath;
            dlg.CheckFileExists = true;
            dlg.ShowDialog();
            if (dlg.FileName != "")
            {
                System.Diagnostics.Process.Start(dlg.FileName);
            }
        }

        #endregion
        #region Playback Log File
        /// <summary>
        /// First click clears the charts and plays at normal speed. Each later click while playing
        /// steps the speed x1, x2 (Fast1), x4 (Fast2), x8 (FullSpeed) and back to x1.
        /// </summary>
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            btnPause.IsEnabled = true;
            btnStop.IsEnabled = true;
            if (btnPlay.Content.ToString() == "Play")
            {
                mRampMotorData.Collection.Clear();
                mRampMotorDataBuffer.Clear();
                mRampMotorDataX = 0;

                mKneelMotorData.Collection.Clear();
                mKneelMotorDataBuffer.Clear();
                mKneelMotorDataX = 0;

                mSELNEBEXModule.ChangePlaybackSpeed((uint)LogFilePlayBack.PlaybackSpeed.Normal);
                mSELNEBEXModule.StartLogFile();
                btnPlay.Content = "Playing";
                lblPlaybackSpeed.Content = "x1";
            }
            else if (btnPlay.Content.ToString() == "Playing" && lblPlaybackSpeed.Content.ToString() == "x1")
            {
                mSELNEBEXModule.ChangePlaybackSpeed((uint)LogFilePlayBack.PlaybackSpeed.Fast1);
                btnPlay.Content = "Playing";
                lblPlaybackSpeed.Content = "x2";
            }
            else if (btnPlay.Content.ToString() == "Playing" && lblPlaybackSpeed.Content.ToString() == "x2")
            {
                mSELNEBEXModule.ChangePlaybackSpeed((uint)LogFilePlayBack.PlaybackSpeed.Fast2);
                btnPlay.Content = "Playing";
                lblPlaybackSpeed.Content = "x4";
            }
            else if (btnPlay.Content.ToString() == "Playing" && lblPlaybackSpeed.Content.ToString() == "x4")
            {
                mSELNEBEXModule.ChangePlaybackSpeed((uint)LogFilePlayBack.PlaybackSpeed.FullSpeed);
                btnPlay.Content = "Playing";
                lblPlaybackSpeed.Content = "x8";
            }
            else if (btnPlay.Content.ToString() == "Playing" && lblPlaybackSpeed.Content.ToString() == "x8")
            {
                mSELNEBEXModule.ChangePlaybackSpeed((uint)LogFilePlayBack.PlaybackSpeed.Normal);
                btnPlay.Content = "Playing";
                lblPlaybackSpeed.Content = "x1";
            }
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            // Alternates between pausing and resuming playback on each click.
            if (!mLogFilePaused)
            {
                mSELNEBEXModule.PauseLogFile();
                mLogFilePaused = true;
            }
            else
            {
                if (mLogFilePaused)
                {
                    mSELNEBEXModule.ResumeLogFile();
                    mLogFilePaused = false;
                }
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stops playback and resets the caption so the next click restarts from cleared
            // charts.
            mSELNEBEXModule.StopLogFile();
            btnPlay.Content = "Play";
        }
        #endregion

        private void btnFinishLoad_Click(object sender, RoutedEventArgs e)
        {
            // The module finishes loading the log.
            mSELNEBEXModule.FinishLoadingLog();
        }

        #endregion
        #endregion

        #region Saved Variables for Reference

        #region logfile player variables:
        /// <summary>
        /// True while a log file is being reviewed; it suppresses all log writing and device
        /// requests, and LoadMainMenu clears it.
        /// </summary>
        bool mLogFilePlayerActive;
        #endregion

        bool mLogFilePaused;

        /// <summary>
        /// The tab index shown before the About tab was selected, restored by about_Closed.
        /// </summary>
        int mLastIndexBeforeAbout;
        bool mStopPrintingRepeatMessages;
        #endregion
    }
}
