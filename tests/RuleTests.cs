/*
 * Calls the program's own classes directly, with no window, to check the rules behind status
 * words, ShowOnAlert, the ports, alert volumes and activity, the flags editor and trimming of the
 * log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml;
using Utilities;
using Xunit;

namespace VirtualV1.Tests
{
    /// <summary>
    /// The rules that the display, the sounds, the options and the logs rest on, in the program's own classes.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void StatusWordsConvertBothWaysMostSignificantBitFirst()
        {
            // The first character is the highest bit, so 101 is 4 + 1 = 5.
            Assert.Equal(5u, Display.intFromBitString("101"));
            Assert.Equal(0x9E079700u, Display.intFromBitString(ProgramRun.KaWord));
            Assert.Equal(ProgramRun.KaWord, Display.bitStringFromInt(0x9E079700u));
            // Every word comes back as 32 digits, so 1 is padded with 31 leading zeros.
            Assert.Equal("00000000000000000000000000000001", Display.bitStringFromInt(1));
        }

        [Fact]
        public void ShowOnAlertKeepsTheTextAndTheMaskTogether()
        {
            Options options = new Options();
            // Names match whatever their case and come back in the enum's spelling; the mask is Ka
            // 4 | Laser 8 = 12.
            options.ShowOnAlert = "ka, Laser";
            Assert.Equal("Ka, Laser", options.ShowOnAlert);
            Assert.Equal((int)(AlertFlag.Ka | AlertFlag.Laser), options.ShowOnAlertMask);

            // All anywhere in the list swallows the other names and gives a mask with every bit
            // set, -1.
            options.ShowOnAlert = "X, all";
            Assert.Equal("All", options.ShowOnAlert);
            Assert.Equal(-1, options.ShowOnAlertMask);

            // An empty list reads back as None, with a mask of 0.
            options.ShowOnAlert = "";
            Assert.Equal("None", options.ShowOnAlert);
            options.ShowOnAlert = "None";
            Assert.Equal("None", options.ShowOnAlert);
            Assert.Equal(0, options.ShowOnAlertMask);

            options.ShowOnAlert = "X";
            // Radio is no band, so the whole value is refused and the earlier X stays in both text
            // and mask.
            options.ShowOnAlert = "K, Radio";
            Assert.Equal("X", options.ShowOnAlert);
            Assert.Equal((int)AlertFlag.X, options.ShowOnAlertMask);
        }

        [Fact]
        public void PortsReadBackWhatTheDriversGotAndKeepTheOldPortOnAMistake()
        {
            Options options = new Options();
            // Neither COM259 nor COMx changes the port, which stays COM3, while V1VD reads back as
            // VirtualV1.
            options.Port = "COM259";
            Assert.Equal("COM3", options.Port);
            options.Port = "COMx";
            Assert.Equal("COM3", options.Port);
            options.Port = "V1VD";
            Assert.Equal("VirtualV1", options.Port);

            // The GPS port is spelled in capitals, and 0 switches it to disabled.
            options.GPSComPort = "com4";
            Assert.Equal("COM4", options.GPSComPort);
            options.GPSComPort = "0";
            Assert.Equal("disabled", options.GPSComPort);
        }

        [Fact]
        public void AlertVolumeRisesWithStrengthAndFallsWhenMutedOrAnotherFlashes()
        {
            XmlDocument theme = new XmlDocument();
            // Volume runs from Initial at no strength to Final at full strength, and Mute scales
            // it.
            theme.LoadXml("<Alert Name='Ka'><Volume Initial='0.2' Final='1.0' Mute='0.5'/></Alert>");
            AlertSound alert = new AlertSound();
            alert.Load(theme.DocumentElement, Path.Combine(ProgramRun.ExeFolder, "Themes/default/ka.wav"));

            // Mute, Strength and FlashingAlert are static and shared by every AlertSound, so the
            // test sets each before reading and puts Mute and FlashingAlert back afterwards.
            AlertSound.Mute = false;
            AlertSound.Strength = 0.25f;
            float weak = alert.NetVolume();
            AlertSound.Strength = 0.75f;
            float strong = alert.NetVolume();
            AlertSound.Mute = true;
            float muted = alert.NetVolume();
            AlertSound.Mute = false;

            // The results fit a straight line: 0.2 + 0.8 × 0.25 = 0.4 and 0.2 + 0.8 × 0.75 = 0.8,
            // and muting halves 0.8 to 0.4.
            Assert.Equal(0.4f, weak, 4);
            Assert.Equal(0.8f, strong, 4);
            Assert.Equal(0.4f, muted, 4);

            // A flashing alert whose theme gives no Volume halves the others, as Strongest 2 does.
            theme.LoadXml("<Alert Name='Laser'/>");
            AlertSound laser = new AlertSound();
            laser.Load(theme.DocumentElement, Path.Combine(ProgramRun.ExeFolder, "Themes/default/laser.wav"));
            AlertSound.FlashingAlert = laser;
            float underFlash = alert.NetVolume();
            AlertSound.FlashingAlert = null;
            // Under the flashing laser the Ka sound at strength 0.75 falls from 0.8 to 0.4.
            Assert.Equal(0.4f, underFlash, 4);
        }

        [Fact]
        public void AnAlertStaysActiveForTheFlashTimeAfterItSwitchesOff()
        {
            // Ticks are 100 ns, so dividing by a million counts tenths of a second, kept within
            // int range.
            int now = (int)(DateTime.Now.Ticks / 1000000 % int.MaxValue);
            AlertSound alert = new AlertSound();
            alert.SetActive(now - 30, true);
            // Switched off only a tenth ago, the alert is still within its flash time.
            alert.SetActive(now - 1, false);
            Assert.True(alert.Active);
            alert.SetActive(now - 1, true);
            // Stamped more than FlashTime before now, the switch-off has outlasted the flash time
            // and the alert goes inactive.
            alert.SetActive(now - AlertSound.FlashTime - 1, false);
            Assert.False(alert.Active);
        }

        /// <summary>
        /// A byte-based flags enum checks that the editor handles enums that are not int-sized.
        /// </summary>
        [Flags]
        public enum Bands : byte { None = 0, X = 1, K = 2, Ka = 4 }

        public class Edited
        {
            public Bands Bands { get; set; }
        }

        /// <summary>
        /// The property grid's side of an edit: it notes which names the editor's list shows checked, then checks one more.
        /// </summary>
        sealed class EditorHost : ITypeDescriptorContext, IWindowsFormsEditorService
        {
            public readonly List<string> Checked = new List<string>();
            readonly string check;

            public EditorHost(object instance, string property, string check)
            {
                Instance = instance;
                PropertyDescriptor = TypeDescriptor.GetProperties(instance)[property];
                this.check = check;
            }

            public object Instance { get; private set; }
            public PropertyDescriptor PropertyDescriptor { get; private set; }
            public IContainer Container { get { return null; } }
            /// <summary>
            /// Returning itself for every service hands the editor this object as its
            /// IWindowsFormsEditorService.
            /// </summary>
            public object GetService(Type serviceType) { return this; }
            public void OnComponentChanged() { }
            public bool OnComponentChanging() { return true; }
            public void CloseDropDown() { }
            public DialogResult ShowDialog(Form dialog) { return DialogResult.OK; }

            /// <summary>
            /// The editor passes its list here and the call returns at once, so the checks noted
            /// and the one added are in place before the editor reads the list back.
            /// </summary>
            public void DropDownControl(Control control)
            {
                CheckedListBox list = (CheckedListBox)control;
                foreach (object item in list.CheckedItems)
                    Checked.Add(item.ToString());
                list.SetItemChecked(list.Items.IndexOf(check), true);
            }
        }

        [Fact]
        public void TheFlagsEditorEditsAnEnumOfAnySizeAsItselfAndAnUnsetListAsNoNames()
        {
            EditorHost host = new EditorHost(new Edited(), "Bands", "Ka");
            // X | K shows X and K as checked, and adding Ka returns X | K | Ka as a Bands value,
            // not an int.
            object edited = new FlaggedEnumEditor().EditValue(host, host, Bands.X | Bands.K);
            Assert.Equal(new[] { "X", "K" }, host.Checked);
            Assert.Equal(Bands.X | Bands.K | Bands.Ka, edited);

            // ShowOnAlert is a string of names, so the edited value comes back as text, and a null
            // value opens with nothing checked.
            host = new EditorHost(new Options(), "ShowOnAlert", "Laser");
            edited = new FlaggedEnumEditor().EditValue(host, host, null);
            Assert.Empty(host.Checked);
            Assert.Equal("Laser", edited);
        }

        [Fact]
        public void AnAppendedLogIsTrimmedToItsSizeFromAWholeEntry()
        {
            string file = Path.GetTempFileName();
            // Passing false writes the file anew; 100 entries of a stamp line and a 32-digit word
            // come to well over 5000 bytes.
            Log old = new Log(file, false);
            for (int i = 0; i < 100; i++)
                old.WriteLine(ProgramRun.KaWord);
            old.Close();
            Assert.True(new FileInfo(file).Length > 5000);

            // Reopened to append with a 1000-byte limit, so the next write trims the older
            // entries.
            Log log = new Log(file, true);
            log.MaxSize = 1000;
            log.WriteLine(ProgramRun.XWord);
            log.Close();

            string text = File.ReadAllText(file);
            // About 1000 bytes remain, with room for the cut landing on an entry boundary and for
            // the new entry.
            Assert.InRange(text.Length, 900, 1300);
            // The text starts with a whole stamp line and its Ka word, so no part of an entry is
            // left at the top.
            Assert.Matches(@"^\d\d/\d\d/\d\d \d\d:\d\d:\d\d\.\d\d:\n" + ProgramRun.KaWord, text);
            Assert.Contains(ProgramRun.XWord, text);
            File.Delete(file);
        }
    }
}
