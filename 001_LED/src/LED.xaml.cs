using System.ComponentModel;
using System.Windows.Controls;

namespace LED
{
    public partial class LEDControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor, adds the partials that define an LEDControl and initializes the blink time so that it's properly displayed
        /// </summary>
        public LEDControl()
        {
            InitializeComponent();
            // Both fields start at 0, so without these values BlinkCycletime reads "0:0:0". Each
            // setter raises the derived string properties, so a bound display sees them on load.
            BlinkCycleTime = 1;
            DutyCycle = 0.5;
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// These are plain properties, and the XAML binds to this control by name, so raising this
        /// event is the only way the display learns of a change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Enums
        /// <summary>
        /// Different LED colors possible with the control. None will show a blank control
        /// </summary>
        public enum LEDColor
        {
            /// <summary>
            /// Enum member names must match the DataTrigger Value strings in the XAML. None has no
            /// trigger, so its fill stays Transparent.
            /// </summary>
            None,
            Green,
            Blue,
            Yellow,
            Red,
            Orange,
            Violet,
            Cyan
        }

        /// <summary>
        /// Describes the current state of the LED. Off = no highlights or flashing, On = currently active highlighting, Blink = flashing
        /// </summary>
        public enum LEDState
        {
            /// <summary>
            /// The XAML triggers match "ON" and "BLINK" by name, so renaming these breaks the
            /// styles.
            /// </summary>
            OFF,
            ON,
            BLINK
        }
        #endregion

        #region Variables
        private LEDColor mLEDColor = LEDColor.None;
        private LEDState mLEDStatus = LEDState.OFF;
        private double mDutyCycle = 0;
        private double mBlinkCycleTime = 0;
        #endregion

        #region Public Properties
        /// <summary>
        /// The desired color to be used when the control is either On or Blinking
        /// </summary>
        public LEDColor Color
        {
            get
            {
                return mLEDColor;
            }
            set
            {
                // Raised on every set, even when the value is unchanged.
                mLEDColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Color"));
            }
        }

        /// <summary>
        /// Controls the current state of the LED. If it's supposed to be On the color is applied, if OFF the ON and BLINK highlights are hidden, and if BLINK the LED flashes as defined by the other properties
        /// </summary>
        public LEDState LEDStatus
        {
            get { return mLEDStatus; }
            set
            {
                mLEDStatus = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LEDStatus"));
            }
        }

        /// <summary>
        /// Defines how much of the Blink Cycle Time is devoted to having the LED on compared to off
        /// </summary>
        public double DutyCycle
        {
            get
            { return mDutyCycle; }
            set
            {
                mDutyCycle = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DutyCycle"));
                    // BlinkONTime is derived from both fields, so both setters raise it.
                    PropertyChanged(this, new PropertyChangedEventArgs("BlinkONTime"));
                    PropertyChanged(this, new PropertyChangedEventArgs("BlinkCycletime"));
                }
            }
        }

        /// <summary>
        /// Used when creating the blinking animation, defines how long the LED remains on during each period of on/off time
        /// </summary>
        public string BlinkONTime
        {
            get
            { return "0:0:" + (mDutyCycle * mBlinkCycleTime).ToString(); }
        }

        /// <summary>
        /// Defines how long the entire on/off cycle last
        /// </summary>
        public double BlinkCycleTime
        {
            get
            { return mBlinkCycleTime; }
            set
            {
                mBlinkCycleTime = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("BlinkCycleTime"));
                    // Binding paths are case-sensitive, so BlinkCycletime needs its own
                    // notification apart from BlinkCycleTime.
                    PropertyChanged(this, new PropertyChangedEventArgs("BlinkCycletime"));
                    PropertyChanged(this, new PropertyChangedEventArgs("BlinkONTime"));
                }
            }
        }

        /// <summary>
        /// Used when creating the blinking animation, defines how long the entire on/off cycle lasts
        /// </summary>
        public string BlinkCycletime
        {
            get
            { return "0:0:" + mBlinkCycleTime.ToString(); }
        }
        #endregion
    }
}
