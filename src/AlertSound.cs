/*
 * Tracks when one alert switches on and off and plays a looping sound for it. SetActive records
 * each change of state in a four-slot history and starts or fades the sound. Active, JustOff and
 * Flashing read that history. Mute, Strength and FlashingAlert are static and shared by every
 * instance, and NetVolume combines them with the per-alert levels that Load reads from theme XML.
 */
using System;
using System.Media;
using System.Xml;

namespace VirtualV1
{
    public class AlertSound
    {
        public const int FlashTime = 5;

        public class VolumeSettings
        {
            private float initial = 1.0f;
            private float range = 1.0f;
            private float mute = 1.0f;
            private float strongest = 1.0f;

            public VolumeSettings()
            {
            }

            public VolumeSettings(float i, float r, float m, float s)
            {
                initial = i;
                range = r;
                mute = m;
                strongest = s;
            }

            public float Initial => initial;
            public float Range => range;
            public float Mute => mute;
            public float Strongest => strongest;
        }

        private static AlertSound flashingAlert = null;
        private static bool mute = false;
        private static float strength = 0.0f;

        private VolumeSettings volume = new VolumeSettings();
        private Sound sound = new Sound();

        private float initialPitch = 1.0f;
        private float finalPitch = 1.0f;

        /// <summary>
        /// Holds the last four switches, newest first: an on time is stored as is and an off time
        /// is negated, so the sign of slot 0 gives the current state.
        /// </summary>
        private int[] timeStates = new int[4];
        private int nStates = 0;

        public AlertSound()
        {
        }

        public void SetActive(int milliseconds, bool active)
        {
            // A switch is recorded only when active differs from whether slot 0 is positive, or
            // when nothing is recorded yet. Example: on at 100 then off at 105 leaves -105 and 100
            // in slots 0 and 1.
            if ((active != (timeStates[0] > 0)) || (nStates == 0))
            {
                if (nStates < timeStates.Length) nStates++;

                for (int i = timeStates.Length - 2; i >= 0; i--)
                    timeStates[i + 1] = timeStates[i];

                timeStates[0] = milliseconds;
                if (!active)
                    timeStates[0] *= -1;
            }

            if (Active)
            {
                if (!sound.Playing)
                {
                    // Playback starts at the level NetVolume gives for strength 0.125, and the
                    // shared strength is put back afterwards. With default settings that is 0.1 +
                    // 0.125 * 0.9 = 0.2125.
                    float preStrength = strength;
                    strength = 0.125f;
                    sound.Play(1.0f, NetVolume(), true);
                    strength = preStrength;
                }
            }
            else
            {
                // Each call fades the sound by 0.1 through SmoothStop, so it stops only once
                // repeated calls bring it below 0.1.
                if (sound.Playing) sound.SmoothStop();
            }
        }

        /// <summary>
        /// DateTime ticks count 100 ns, so dividing by 1,000,000 gives tenths of a second, and
        /// FlashTime spans half a second of that clock. The modulo keeps the value within int.
        /// </summary>
        public bool JustOff
        {
            get
            {
                // Compares the current time against the switch-off, which slot 0 holds negated;
                // both sides must use the same clock and units as the values callers pass to
                // SetActive.
                return (timeStates[0] < 0) && ((int)(DateTime.Now.Ticks / 1000000L % int.MaxValue) + timeStates[0]) < FlashTime;
            }
        }

        public bool Active
        {
            get
            {
                // A lone off entry is never active. When an earlier entry exists, the alert stays
                // active while JustOff holds.
                return (nStates > 0) && ((timeStates[0] >= 0) || ((nStates > 1) && JustOff));
            }
        }

        public void Load(XmlNode alert, string path)
        {
            float initial = 0.1f;
            float final = 1.0f;
            float strongest = 2.0f;
            float mute = 0.5f;

            sound.FileName = path;

            XmlNode attr;
            XmlNode volume = alert.SelectSingleNode("Volume");
            if (volume != null)
            {
                attr = volume.Attributes.GetNamedItem("Initial");
                if (attr != null) initial = float.Parse(attr.Value);
                attr = volume.Attributes.GetNamedItem("Final");
                if (attr != null) final = float.Parse(attr.Value);
                attr = volume.Attributes.GetNamedItem("Strongest");
                if (attr != null) strongest = float.Parse(attr.Value);
                attr = volume.Attributes.GetNamedItem("Mute");
                if (attr != null) mute = float.Parse(attr.Value);
            }
            // Strongest is kept as its reciprocal and Final as a range above Initial, so the
            // defaults become Initial 0.1, Range 0.9, Mute 0.5 and Strongest 0.5.
            strongest = 1.0f / strongest;
            this.volume = new VolumeSettings(initial, final - initial, mute, strongest);

            XmlNode pitch = alert.SelectSingleNode("Pitch");
            if (pitch != null)
            {
                attr = pitch.Attributes.GetNamedItem("Initial");
                if (attr != null) initialPitch = float.Parse(attr.Value);
                attr = pitch.Attributes.GetNamedItem("Final");
                if (attr != null) finalPitch = float.Parse(attr.Value);
            }
        }

        public bool Flashing
        {
            get
            {
                // Needs four recorded switches, with the latest being a recent off and the oldest
                // under 20 units before it. Example: on 100, off 105, on 110, off 115 gives 115 -
                // 100 = 15.
                if ((nStates > 3) && JustOff)
                {
                    int latest = Math.Abs(timeStates[0]);
                    int time = Math.Abs(timeStates[3]);
                    if ((latest - time) < 20)
                        return true;
                }

                return false;
            }
        }

        public VolumeSettings Volume => volume;

        public Sound Sound => sound;

        public static AlertSound FlashingAlert
        {
            get { return flashingAlert; }
            set { flashingAlert = value; }
        }

        public static bool Mute
        {
            get { return mute; }
            set { mute = value; }
        }

        public static float Strength
        {
            get { return strength; }
            set { strength = value; }
        }

        public float NetVolume()
        {
            // Example with defaults, strength 0.5, mute on and another alert flashing with
            // Strongest 0.5: 0.1 + 0.5 * 0.9 = 0.55, then 0.275, then 0.1375. The flashing alert
            // itself is not reduced.
            float netVolume = Volume.Initial + Strength * Volume.Range;
            if (Mute)
            {
                netVolume *= Volume.Mute;
            }
            if ((flashingAlert != null) && (flashingAlert != this))
            {
                netVolume *= flashingAlert.Volume.Strongest;
            }
            return netVolume;
        }
    }
}
