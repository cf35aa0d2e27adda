/*
 * Loads a sound theme from XML and owns one AlertSound for each Alert value and one Sound for each
 * Event value, all reached through the single Instance. Setting Theme reads
 * Themes/<name>/theme.xml under the startup directory, where each Sound element names a file path
 * and the alerts and events that use it. Callers report alert changes through SetAlertActive. They
 * then call UpdateVolumes repeatedly, which recomputes the shared mute, strength and flashing
 * alert before ramping each active alert toward its NetVolume.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Threading;

namespace VirtualV1
{
    public class SoundManager
    {
        private enum Event
        {
            StartUp,
            ShutDown,
            Count
        }

        private static SoundManager instance = new SoundManager();

        private string themeDirectory = null;
        /// <summary>
        /// Both arrays are indexed by the Alert and Event values. UnloadTheme fills every slot, so
        /// no entry is null.
        /// </summary>
        private AlertSound[] AlertSounds = null;
        private Sound[] EventSounds = null;

        private string theme = null;

        private SoundManager()
        {
            UnloadTheme();
        }

        private void LoadEvent(XmlNode ev, string path)
        {
            string name = ev.Attributes.GetNamedItem("Name").Value;
            // Names match case-insensitively. An unknown name or a missing Name attribute throws,
            // and LoadTheme catches this and rejects the whole theme.
            Event evt = (Event)Enum.Parse(typeof(Event), name, true);

            EventSounds[(int)evt].FileName = themeDirectory + path;

            XmlNode volume = ev.SelectSingleNode("Volume");
            if (volume != null)
            {
                XmlNode qualifier = volume.Attributes.GetNamedItem("Initial");
                // A successful load sets the level to 0, and Play() uses the cached level. So an
                // event without an Initial volume plays silently.
                if (qualifier != null) EventSounds[(int)evt].Volume = float.Parse(qualifier.Value);
            }
        }

        private void LoadSound(XmlNode sound)
        {
            string path = sound.SelectSingleNode("Path").InnerText;

            XmlNodeList alerts = sound.SelectNodes("Alert");
            foreach (XmlNode alertNode in alerts)
            {
                string name = alertNode.Attributes.GetNamedItem("Name").Value;
                Alert alert = (Alert)Enum.Parse(typeof(Alert), name, true);

                // Each alert that lists the same Path loads its own buffer from that file.
                AlertSounds[(int)alert].Load(alertNode, themeDirectory + path);
            }

            XmlNodeList events = sound.SelectNodes("Event");
            foreach (XmlNode ev in events)
            {
                LoadEvent(ev, path);
            }
        }

        private bool LoadTheme(string theme)
        {
            AlertSound[] previousAlertSounds = AlertSounds;
            Sound[] previousEventSounds = EventSounds;
            try
            {
                // The theme is loaded into empty slots, so no sound of the previous theme stays.
                UnloadTheme();
                themeDirectory = Application.StartupPath + "/Themes/" + theme + "/";
                string xmlPath = themeDirectory + "theme.xml";

                XmlDocument doc = new XmlDocument();
                doc.Load(xmlPath);

                XmlNodeList sounds = doc.SelectSingleNode("Theme").SelectNodes("Sound");
                foreach (XmlNode sound in sounds)
                {
                    LoadSound(sound);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "Error loading theme " + theme);
                // A theme that fails to load leaves the previous theme's sounds in place.
                AlertSounds = previousAlertSounds;
                EventSounds = previousEventSounds;
                return false;
            }

            // The previous theme's buffers are released.
            foreach (AlertSound alert in previousAlertSounds)
                alert.Sound.FileName = "";
            foreach (Sound sound in previousEventSounds)
                sound.FileName = "";
            return true;
        }

        private void UnloadTheme()
        {
            // Replaces the arrays with fresh objects that have no file, so every alert and event
            // stays silent until a theme loads.
            AlertSounds = new AlertSound[(int)Alert.Count];
            for (int i = 0; i < AlertSounds.Length; i++)
            {
                AlertSounds[i] = new AlertSound();
            }

            EventSounds = new Sound[(int)Event.Count];
            for (int i = 0; i < EventSounds.Length; i++)
            {
                EventSounds[i] = new Sound();
            }
        }

        public string Theme
        {
            // Reports "default" while no theme has been set, even though nothing is loaded until
            // the setter runs.
            get {
                if (theme == null) return "default";
                return theme;
            }

            set
            {
                if (value != theme)
                {
                    // A theme that fails to load leaves the current theme name as it was.
                    // Selecting "None" clears the sounds.
                    if (value.ToLower() == "none")
                    {
                        UnloadTheme();
                        theme = "None";
                    }
                    else if (LoadTheme(value))
                    {
                        theme = value;
                        // The start-up sound plays only after a successful load.
                        EventSounds[(int)Event.StartUp].Play();
                    }
                }
            }
        }

        public static SoundManager Instance => instance;

        public void Shutdown()
        {
            EventSounds[(int)Event.ShutDown].Play();

            // Cause a double-flash.
            foreach (AlertSound alert in AlertSounds)
            {
                // Each pair records an on entry and an off entry at time 1. An on call starts
                // looping playback if the sound is not already playing. Because time 1 lies far
                // behind the clock, the off calls normally find the alert inactive and fade it by
                // 0.1 through SmoothStop.
                alert.SetActive(1, true);
                alert.SetActive(1, false);
                alert.SetActive(1, true);
                alert.SetActive(1, false);
            }

            // Wait until the sound is done.
            for (int i = 0; i < 10; i++)
            {
                if (!EventSounds[(int)Event.ShutDown].Playing) break;
                Thread.Sleep(100);
            }
        }

        public void SetAlertActive(Alert alert, int milliseconds, bool active)
        {
            AlertSounds[(int)alert].SetActive(milliseconds, active);
        }

        public void UpdateVolumes(float strength, bool mute)
        {
            AlertSound.Mute = mute;
            AlertSound.Strength = strength;

            int nActive = 0;
            bool [] active = new bool[(int)Alert.Count];
            // This is cleared and recomputed on every call, and if several alerts are flashing,
            // the last one by index wins. It has to be set before the volume loop, since NetVolume
            // reads it.
            AlertSound.FlashingAlert = null;
            for (int i = 0; i < (int)Alert.Count; i++)
            {
                if (AlertSounds[i].Active)
                {
                    nActive++;
                    active[i] = true;
                    if (AlertSounds[i].Flashing)
                        AlertSound.FlashingAlert = AlertSounds[i];
                }
                else
                {
                    active[i] = false;
                }
            }

            if (nActive > 0)
            {
                for (int i = 0; i < active.Length; i++)
                {
                    if (active[i])
                    {
                        float upRate = 0.001f;
                        float downRate = upRate;
                        // The level rises or falls by at most 0.001 per call, but falls by up to
                        // 0.05 while muted, so muting takes effect sooner. Example: muting drops a
                        // target from 0.55 to 0.275, which is reached in six calls.
                        if (mute) downRate = 0.05f;

                        AlertSounds[i].Sound.SmoothVolume(AlertSounds[i].NetVolume(), upRate, downRate);
                    }
                }
            }
        }
    }
}
