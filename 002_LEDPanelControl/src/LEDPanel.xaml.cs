/*
 * Builds a grouped panel of LEDIndicator controls laid out in rows, where each row is a StackPanel
 * inside LEDStackPanel. AddLED appends each indicator both to the visual rows and to
 * mLEDIndicators, whose insertion order is the index used by the bitmask, label-array and
 * label-index methods. The name-based methods compare the indicator's Name exactly. The bulk
 * setters and the default color act only on indicators that already exist when they are called.
 * PanelOrientation and SetOrientation change the outer panel, while each row takes mOrientation at
 * the moment AddLED creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using LED;

namespace LEDPanelControl
{
    /// <summary>
    /// Interaction logic for LEDPanel.xaml
    /// </summary>
    public partial class LEDPanel : UserControl, INotifyPropertyChanged
    {
        public const int MAX_NUMBER_LED = 64;

        /// <summary>
        /// AddLED casts these values to LEDControl.LEDColor by their underlying integer, so Green
        /// (1) becomes whichever LEDControl color has the value 1.
        /// </summary>
        public enum LEDColor: int
        {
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
        /// This enum has no blink value, so AddLED can start an LED only OFF or ON; blinking comes
        /// from SetLEDState or SetAllLEDsFlash.
        /// </summary>
        public enum LEDState: int
        {
            OFF=0,
            ON
        }

        private LEDControl.LEDColor mDefaultColor;
        private LEDControl.LEDState mDefaultState;    

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        string mPanelCaption = "";
        int mNumberLEDsPerRow = 1;
        int mNumberOfLEDs = 1;
        Orientation mOrientation = Orientation.Vertical;
        /// <summary>
        /// List position n is bit n of the masks passed to SetLEDStates and SetLEDColor(UInt64,
        /// ...).
        /// </summary>
        List<LEDIndicator> mLEDIndicators;
     
        public LEDPanel(int numberLEDsPerRow, Orientation orientation)
        {
            InitializeComponent();
            mOrientation = orientation;
            // Clamping to 1 keeps the modulo in AddLED from dividing by zero.
            if (numberLEDsPerRow < 1)
                numberLEDsPerRow = 1;
            mNumberLEDsPerRow = numberLEDsPerRow;
            mLEDIndicators = new List<LEDIndicator>();                        
        }

        public LEDPanel(int numberOfLEDs, int numberLEDsPerRow, Orientation orientation)
        {
            InitializeComponent();
            // This count is stored and reported by NumberOfLEDs, but AddLED does not check it, so
            // callers decide how many LEDs to add.
            if (numberOfLEDs < 1)
                numberOfLEDs = 1;
            if (numberLEDsPerRow < 1)
                numberLEDsPerRow = 1;
            mNumberOfLEDs = numberOfLEDs;
            mNumberLEDsPerRow = numberLEDsPerRow;
            mOrientation = orientation;
            mLEDIndicators = new List<LEDIndicator>();
            SetOrientation(orientation);
        }

        /// <summary>
        /// Sets only the outer panel; the rows inside it keep the orientation they were given when
        /// created.
        /// </summary>
        void SetOrientation(Orientation orientation)
        {
            if (orientation == Orientation.Vertical)
                LEDStackPanel.Orientation = Orientation.Vertical;
            else
                LEDStackPanel.Orientation = Orientation.Horizontal;
        }

        public Orientation PanelOrientation
        {
            get
            {
                return mOrientation;
            }
            set
            {
                // Rows that already exist keep their old orientation.
                mOrientation = value;
                SetOrientation(mOrientation);
                OnPropertyChanged("PanelOrientation");
            }
        }

        public string PanelCaption
        {
            get
            {
                return mPanelCaption;
            }
            set
            {
                mPanelCaption = value;
                LEDGroupBox.Header = value;
                // Only an exact empty string removes the border. A null caption, or a later
                // non-empty caption, leaves the thickness as it is.
                if (value == string.Empty)
                {
                    LEDGroupBox.BorderThickness = new Thickness(0);
                }
                
                OnPropertyChanged("PanelCaption");
            }
        }

        public int NumberOfLEDsPerRow
        {
            get
            {
                return mNumberLEDsPerRow;
            }
        }

        public int NumberOfLEDs
        {
            get
            {
                return mNumberOfLEDs;
            }
        }

        /// <summary>
        /// Stored here and applied only when SetLEDsToDefaultColor is called.
        /// </summary>
        public LEDControl.LEDColor DefaultLEDColor
        {
            get
            {
                return mDefaultColor;
            }
            set
            {
                mDefaultColor = value;
                OnPropertyChanged("DefaultLEDColor");
            }
        }

        public LEDControl.LEDState DefaultLEDState
        {
            get
            {
                return mDefaultState;
            }
            set
            {
                mDefaultState = value;
                OnPropertyChanged("DefaultLEDState");
            }
        }
       
        /// <summary>
        /// Appends one LED to the last row stack panel and opens a new row when that panel holds a
        /// multiple of mNumberLEDsPerRow children. The name is used for lookups by name,
        /// and an empty displayname falls back to the name as the label. Insertion order fixes the
        /// bit index used by the mask methods.
        /// </summary>
        public void AddLED(LEDColor color, LEDState state, string name, string displayname="")
        {   
            StackPanel sp;

            // add first stack panel if no stack panels exist in LEDGroupBox
            if (LEDStackPanel.Children.Count == 0)
            {
                // Gives the first row that AddLED writes into.
                sp = new StackPanel();
                LEDStackPanel.Children.Add(sp);
                sp.Name = "LEDRow1";                
                sp.Orientation = this.mOrientation;
            }

            // set the last added stackpanel, this will be where the next LED
            // will be added
            sp = (StackPanel)LEDStackPanel.Children[LEDStackPanel.Children.Count - 1];

            // see if it is time to add another row, wich is another stackpanel, whose
            // Orientation is set to LEDPanel.mOrientation
            if (sp.Children.Count > 0 && sp.Children.Count % mNumberLEDsPerRow == 0)
            {
                // Example with 3 LEDs per row: adding the fourth LED finds 3 children in LEDRow1,
                // and 3 % 3 == 0, so LEDRow2 is created and receives it.
                sp = new StackPanel();
                sp.Name = string.Format("LEDRow{0}", LEDStackPanel.Children.Count + 1);
                sp.Orientation = this.mOrientation;
                LEDStackPanel.Children.Add(sp);
            }

            // add LED Indicator to the stack panel
            LEDIndicator led = new LEDIndicator();
            // The name-based methods compare against this Name exactly. Duplicate names are
            // allowed: SetLEDColor(string, ...) changes only the first match, while ToggleLED and
            // SetLEDState change every match.
            led.Name = name;
            if (displayname == "")
                led.LEDLabel = name;
            else led.LEDLabel = displayname;
            // Converted by integer value, as described on LEDColor; LEDState is converted the same
            // way.
            led.LED.Color = (LEDControl.LEDColor)color;
            led.LED.LEDStatus = (LEDControl.LEDState)state;
            // The indicator becomes its own binding source.
            led.DataContext = led;
            sp.Children.Add(led);
            // The index in this list becomes the LED's bit number and label index.
            mLEDIndicators.Add(led);

        }
       
        /// <summary>
        /// Walks the list with a single moving bit. For example, map 0x5 recolors LEDs 0 and 2 and
        /// leaves the others unchanged. After 64 shifts the bit becomes 0, so LEDs past index 63
        /// are never changed.
        /// </summary>
        public void SetLEDColor(UInt64 map, LEDControl.LEDColor color)
        {
            UInt64 bit = 0x1;

            for (int idx = 0; idx < mLEDIndicators.Count; idx++)
            {
                if ((bit & map) > 0)
                    mLEDIndicators[idx].LED.Color = color;
                bit <<= 1;
            }
        }

        /// <summary>
        /// Only the first LED with a matching name changes; an unknown name does nothing.
        /// </summary>
        public void SetLEDColor(string name, LEDControl.LEDColor color)
        {
            // find the LED with this LED name
            LEDIndicator ledToSet = mLEDIndicators.FirstOrDefault(p => p.Name == name);
            if (ledToSet != null)
                ledToSet.LED.Color = color;
        }


        /// <summary>
        /// Like SetLEDSize and SetLEDMargin, this affects only LEDs already added; later AddLED
        /// calls get the indicator's own defaults.
        /// </summary>
        public void SetLEDLabelFont(double fontsize)
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                led.LEDLableFontSize = fontsize;
            }
        }

        public void SetLEDSize(int width, int height)
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                led.SetLEDSize(width, height);
            }
        }

        public void SetLEDMargin(Thickness margin)
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                led.Margin = margin;
            }
        }


        /// <summary>
        /// Only color is reset; each LED's on/off state is left unchanged.
        /// </summary>
        public void SetLEDsToDefaultColor()
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                led.LED.Color = mDefaultColor;
                
            }
        }

        /// <summary>
        /// Flips every LED with this name. Any state other than OFF, including BLINK, becomes OFF.
        /// </summary>
        public void ToggleLED(string ledName)
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                if (led.Name == ledName)
                {
                    if (led.LED.LEDStatus == LEDControl.LEDState.OFF)
                        led.LED.LEDStatus = LEDControl.LEDState.ON;
                    else
                        led.LED.LEDStatus = LEDControl.LEDState.OFF;
                }
            }
        }

        /// <summary>
        /// Both strings are upper-cased before comparison, so "all", "On" or "blink" are accepted.
        /// A null argument throws NullReferenceException from ToUpper. An unrecognised state string
        /// changes nothing.
        /// </summary>
        public void SetLEDState(string ledName, string ledState)
        {
            if (ledName.ToUpper() == "ALL")
            {
                if (ledState.ToUpper() == "ON")
                {
                    SetAllLEDsON();
                }
                else if (ledState.ToUpper() == "OFF")
                {
                    SetAllLEDsOFF();
                }
                else if (        (ledState.ToUpper() == "BLINK")
                            ||   (ledState.ToUpper() == "FLASH"))
                {
                    SetAllLEDsFlash();
                }
            }
                
            // based on name, find Led to set
            foreach (LEDIndicator led in mLEDIndicators)
            {
                if (led.Name == ledName)
                {
                    if (ledState.ToUpper() == "ON")
                    {
                        led.LED.LEDStatus = LEDControl.LEDState.ON;
                       
                    }
                    else if (ledState.ToUpper() == "OFF")
                    {
                        led.LED.LEDStatus = LEDControl.LEDState.OFF;
                    }
                    else if (        (ledState.ToUpper() == "FLASH")
                            ||       (ledState.ToUpper() == "BLINK"))
                    {
                        led.LED.LEDStatus = LEDControl.LEDState.BLINK;
                    }                    
                }
            }
        }

        public void SetAllLEDsON()
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                led.LED.LEDStatus = LEDControl.LEDState.ON;
            }
        }

        public void SetAllLEDsOFF()
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {
                led.LED.LEDStatus = LEDControl.LEDState.OFF;
            }
        }

        public void SetAllLEDsFlash()
        {
            foreach (LEDIndicator led in mLEDIndicators)
            {                
                led.LED.LEDStatus = LEDControl.LEDState.BLINK;
            }
        }

        /// <summary>
        /// Unlike SetLEDColor, every LED is written. A set bit means ON and a clear bit means OFF,
        /// which also clears any blinking. For example, map 0x2 turns LED 1 on and every other LED
        /// off. LEDs past index 63 always turn OFF because the bit has shifted out to 0.
        /// </summary>
        public void SetLEDStates(UInt64 map)
        {
            UInt64 bit = 0x1;
         
            for (int ledCount=0; ledCount < mLEDIndicators.Count; ledCount++)
            {
                if ((bit & map) > 0)
                    mLEDIndicators[ledCount].LED.LEDStatus = LEDControl.LEDState.ON;
                else
                    mLEDIndicators[ledCount].LED.LEDStatus = LEDControl.LEDState.OFF;
                bit <<= 1;
            }
        }

        /// <summary>
        /// Labels are applied by list position. Extra labels beyond the LED count are ignored, and
        /// LEDs without a matching label keep their current label.
        /// </summary>
        public void SetLEDLabels(string[] labelsInOrder)
        {
            for (var i = 0; i < labelsInOrder.Length; i++)
            {
                if (i < mLEDIndicators.Count)
                    mLEDIndicators[i].LEDLabel = labelsInOrder[i];
                else
                    return;
            }
        }

        /// <summary>
        /// An index at or above the count is ignored. A negative index passes the check and throws
        /// ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public void SetLEDLabel(int ledIndex, string label)
        {
            if (ledIndex < mLEDIndicators.Count)
                mLEDIndicators[ledIndex].LEDLabel = label;
        }
        
       
    }
}
