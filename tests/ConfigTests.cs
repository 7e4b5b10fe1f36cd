/*
 * Checks the SELNEBEXConfig.xml in the Config folder beside the test assembly against what the
 * program expects of it. One test pairs each LEDPosition value with the LED name that must sit at
 * that index in the file's LED list. The other requires that the root holds only elements, that
 * every listed parameter name appears, and that the VIN part sizes add up to 17.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ZalveLix.Tests
{
    // The configuration that ZalveLix loads from its output's Config folder.
    public class ConfigTests
    {
        private static XmlDocument Load()
        {
            var doc = new XmlDocument();
            // The path comes from the assembly's location rather than the working directory, so
            // the file is found however the runner is started.
            doc.Load(Path.Combine(Path.GetDirectoryName(typeof(LEDPosition).Assembly.Location), "Config", "SELNEBEXConfig.xml"));
            return doc;
        }

        [Fact]
        public void LEDOrderMatchesTheSlotsThatParseLEDDataFastIndexes()
        {
            var slots = new (LEDPosition, string)[] { (LEDPosition.DoorClose, "Door_Closed"), (LEDPosition.DoorOpen, "Door_Open"),
                (LEDPosition.RampOut, "Ramp_Out"), (LEDPosition.RampIn, "Ramp_In"), (LEDPosition.KneelDown, "Kneel_Down"),
                (LEDPosition.KneelUp, "Kneel_Up"), (LEDPosition.RampDisabled, "Ramp_Enabled"), (LEDPosition.KneelDisabled, "Kneel_Enabled"),
                (LEDPosition.DoorDisabled, "Door_Disabled"), (LEDPosition.BTSIStatus, "BTSI_Enabled"), (LEDPosition.SwitchStatus, "Switch"),
                (LEDPosition.V12Status, "V12"), (LEDPosition.FaultStatus, "Fault"), (LEDPosition.KneelActivity, "Kneel_Motor"),
                (LEDPosition.RampActivity, "Ramp_Motor"), (LEDPosition.IgnitionSwitch, "Ign_On"), (LEDPosition.EncoderStatus, "Encoder_Activity"),
                (LEDPosition.OverCurrent, "Over_Current") };
            var leds = Load().SelectNodes("/VMIController/LEDs/LED").Cast<XmlElement>().Select(e => e.GetAttribute("Name")).ToList();

            // Comparing the counts first makes an extra or missing LED fail, since the index check
            // below looks only at the slots listed.
            Assert.Equal(slots.Length, leds.Count);
            Assert.All(slots, slot => Assert.Equal(slot.Item2, leds[(int)slot.Item1]));
        }

        [Fact]
        public void EveryParameterThatTheProgramLooksUpIsThere()
        {
            XmlDocument doc = Load();
            Assert.All(doc.DocumentElement.ChildNodes.Cast<XmlNode>(), n => Assert.IsType<XmlElement>(n));
            var names = doc.SelectNodes("/VMIController/Parameters/Parameter").Cast<XmlElement>().Select(e => e.GetAttribute("Name"));

            // Assert.Subset takes the superset first, so every required name must be in the file,
            // while extra parameters in the file still pass.
            Assert.Subset(names.ToHashSet(), new[] { "VIN", "Model", "Software_Version_Number", "Bootloader_Version_Number",
                "Customer_Name", "Mileage", "Battery_Voltage", "Service_Ramp_Cycle_Count", "Service_Kneel_Cycle_Count",
                "Lifetime_Ramp_Cycle_Count", "Lifetime_Kneel_Cycle_Count", "Ramp_Reason_For_Stopping", "Kneel_Reason_For_Stopping" }.ToHashSet());
            // 17 is the length of a VIN, so the Size attributes of the VIN parts must cover it
            // exactly; a Size that is not an integer makes int.Parse throw and fails the test.
            Assert.Equal(17, doc.SelectNodes("/VMIController/VINs/VIN").Cast<XmlElement>().Sum(e => int.Parse(e.GetAttribute("Size"))));
        }
    }
}
