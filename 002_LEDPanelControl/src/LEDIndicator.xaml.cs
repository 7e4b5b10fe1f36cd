/*
 * Pairs one LEDControl with a text label inside a user control. The constructor creates the LED,
 * places it centred at the bottom of spLEDIndicator and makes the LED its own DataContext. Callers
 * change the LED's appearance through the LED property and the label through LEDLabel; only
 * LEDLabel raises PropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using LED;

namespace LEDPanelControl
{
    /// <summary>
    /// Interaction logic for LEDIndicator.xaml
    /// </summary>
    public partial class LEDIndicator : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        
        /// <summary>
        /// Created once per indicator and never replaced, so LED always returns this same instance.
        /// </summary>
        private LEDControl mLEDControl = new LEDControl();
        
        public static LEDControl staticLED = new LEDControl();

        public LEDIndicator()
        {
            InitializeComponent();
            mLEDControl.HorizontalAlignment = HorizontalAlignment.Center;
            mLEDControl.VerticalAlignment = VerticalAlignment.Bottom;
            // An explicit DataContext stops the LED from inheriting the indicator's DataContext,
            // which LEDPanel sets to the indicator itself.
            mLEDControl.DataContext = mLEDControl;            
            spLEDIndicator.Children.Add(mLEDControl);
        }

        public LEDControl LED
        {
            get { 
               return mLEDControl; 
            }
        }


        public string LEDLabel
        {
            get { 
                return lblLED.Text; 
            }
            set { 
                lblLED.Text = value;
                OnPropertyChanged("LEDLabel");
            }
        }

        /// <summary>
        /// Unlike LEDLabel, changing this raises no PropertyChanged event.
        /// </summary>
        public double LEDLableFontSize
        {
            get
            {
                return lblLED.FontSize;
            }
            set
            {
                lblLED.FontSize = value;
            }
        }

        /// <summary>
        /// The label gets only the width; its height is left to layout.
        /// </summary>
        public void SetLEDSize(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            LEDIndicatorGrid.Width = width;
            LEDIndicatorGrid.Height = height;
            lblLED.Width = width;
        }

    }
}
