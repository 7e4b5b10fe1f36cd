/*
 * Holds the plain data types and event-argument types that carry vehicle, parameter,
 * motor-current, LED and snapshot values between parts of the program. NotifyChangeBaseClass
 * supplies PropertyChanged, but among the shown types only ParamData.Value raises it, so bound
 * views refresh only when a parameter value is set. MotorData is one time/current sample for the
 * motor chart data sources, and PrintScreen reads TimeValue from the last sample to widen the X
 * axis. The event-args classes wrap a packet, parameter, sample or LED state for subscribers and
 * expose them through read-only or settable properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LED;
using System.Timers;
using System.Windows.Threading;


using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Xml.Serialization;

namespace ZalveLix
{
	public class NotifyChangeBaseClass : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			// The handler is copied to a local first, so an unsubscribe between the null check and
			// the call cannot leave a null delegate to invoke.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}
	}

	public class VehicleData
	{
		public string Name { get; set; }
		public string BaudRateString { get; set; }
		public int BaudRate { get; set; }
		public string Model { get; set; }
	}
	public class ParamData : NotifyChangeBaseClass, ICloneable
	{
		private string mValue;
		public const int DEFAULT_COMPATABILITY_MAJOR = 1;
		public const int DEFAULT_COMPATABILITY_MINOR = 3;

		#region Properties
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string ID { get; set; }
		public int IntID { get; set; }
		public int Size { get; set; }
		public string Type { get; set; }
		public string Value
		{
			get { return mValue; }
			// The setter raises the event on every set, even when the value is unchanged. No other
			// ParamData property notifies.
			set
			{
				mValue = value;
				OnPropertyChanged("Value");
			}
		}
		public string Min { get; set; }
		public string Max { get; set; }
		public string Unit { get; set; }
		public int Compatability_Major { get; set; }
		public int Compatability_Minor { get; set; }
		#endregion

		/// <summary>
		/// MemberwiseClone is shallow and also copies the PropertyChanged delegate field, so the
		/// clone starts with the same subscribers as the original.
		/// </summary>
		public object Clone()
		{
			//Clone Object
			return this.MemberwiseClone();
		}

	}

	public class VINData
	{
		public string Name { get; set; }
		public string ID { get; set; }
		public int Size { get; set; }
		public String Value { get; set; }

	}

	/// <summary>
	/// The setters store values without raising PropertyChanged, so bindings do not see later
	/// changes to a sample.
	/// </summary>
	public class MotorData : NotifyChangeBaseClass
	{
		private double mTimeValue;
		private double mCurrentValue;
		private string mTimeValueString;
		private SELNEBEXModule.MotorType mMotorType;

		public MotorData(double TimeValue, double CurrentValue, string TimeValueString, SELNEBEXModule.MotorType motorType)
		{
			mTimeValue = TimeValue;
			mCurrentValue = CurrentValue;
			mTimeValueString = TimeValueString;
			mMotorType = motorType;
		}

		public double TimeValue
		{
			get { return mTimeValue; }
			set { mTimeValue = value; }
		}

		public double CurrentValue
		{
			get { return mCurrentValue; }
			set { mCurrentValue = value; }
		}

		public string TimeValueString
		{
			get { return mTimeValueString; }
			set { mTimeValueString = value; }
		}

		public SELNEBEXModule.MotorType SELNEBEXMotorType
		{
			get { return mMotorType; }
			set { mMotorType = value; }
		}

	}

	public class LEDData : NotifyChangeBaseClass
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Color { get; set; }
		public string OtherColor { get; set; }
		public string ActiveColor { get; set; }
		public LED.LEDControl.LEDState State { get; set; }
	}

	public class SELNEBEXModulePlaybackRecord
	{
		private List<LEDData> mLEDData;
		private double mRampCurrent;
		private double mKneelCurrent;
	}

	#region "Event Args"
	public class NewDataEventArgs : EventArgs
	{
		private byte[] mDataPacket;
		private string mMessage;

		/// <summary>
		/// A packet without a message gets an empty string, so Message is not null here.
		/// </summary>
		public NewDataEventArgs(byte[] dataPacket) : this(dataPacket, "") { }

		public NewDataEventArgs(byte[] dataPacket, string message)
		{
			mDataPacket = dataPacket;
			mMessage = message;
		}

		/// <summary>
		/// Returns the stored array itself, so changes made by one receiver are seen by everything
		/// else holding that array.
		/// </summary>
		public byte[] DataPacket
		{
			get
			{
				return (mDataPacket);
			}
		}

		public string Message
		{
			get { return mMessage; }
			set { mMessage = value; }
		}
	}


	public class ParamDataEventArgs : EventArgs
	{
		public ParamDataEventArgs(ParamData ParameterData)
		{
			mParamData = ParameterData;
		}
		private ParamData mParamData;
		public virtual ParamData ParameterData { get { return mParamData; } }
	}

	public class MotorDataEventArgs : EventArgs
	{
		public MotorDataEventArgs(MotorData motorData, SELNEBEXModule.MotorType motorType)
		{
			mMotorData = motorData;
			mMotorType = motorType;
		}
		private MotorData mMotorData;
		private SELNEBEXModule.MotorType mMotorType;

		public virtual MotorData MotorData { get { return mMotorData; } }
		public virtual SELNEBEXModule.MotorType SELNEBEXMotorType { get { return mMotorType; } }
	}

	public class LEDDataEventArgs : EventArgs
	{
		/// <summary>
		/// The two flags are stored as given, and their meaning is left to the code that raises and
		/// handles the event.
		/// </summary>
		public LEDDataEventArgs(string LEDName, bool Bit1, bool Bit2)
		{
			mLEDName = LEDName;
			mBit1 = Bit1;
			mBit2 = Bit2;
		}

		private string mLEDName;
		private bool mBit1;
		private bool mBit2;

		public string LEDName
		{
			get { return mLEDName; }
			set { mLEDName = value; }
		}
		public bool Bit1
		{
			get { return mBit1; }
			set { mBit1 = value; }
		}
		public bool Bit2
		{
			get { return mBit2; }
			set { mBit2 = value; }
		}
	}
	public class LEDColorDataEventArgs : EventArgs
	{
		public LEDColorDataEventArgs(string LEDName, LEDControl.LEDColor LEDColor)
		{
			mLEDName = LEDName;
			mLEDColor = LEDColor;
		}

		private string mLEDName;
		private LEDControl.LEDColor mLEDColor;

		public string LEDName
		{
			get { return mLEDName; }
			set { mLEDName = value; }
		}

		public LEDControl.LEDColor LEDColor
		{
			get { return mLEDColor; }
			set { mLEDColor = value; }
		}

	}
	#endregion



	public class SnapshotData
	{
		private string mHexID;
		private int mIntID;

		/// <summary>
		/// The parameterless constructor leaves HexID null and IntID 0 until the properties are
		/// set.
		/// </summary>
		public SnapshotData()
		{ }

		public SnapshotData(string HexID, int IntID)
		{
			mHexID = HexID;
			mIntID = IntID;
		}
		public string HexID
		{
			get { return mHexID; }
			set { mHexID = value; }
		}
		public int IntID
		{
			get { return mIntID; }
			set { mIntID = value; }
		}
		/// <summary>
		/// These auto-properties start as 0, null and false until assigned.
		/// </summary>
		public int CycleCount { get; set; }
		public string CycleState { get; set; }
		public string CycleInfo { get; set; }
		public string RampCurrent { get; set; }
		public bool DataReceived { get; set; }



	}
}
