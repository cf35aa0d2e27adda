/*
 * Wraps one DirectSound secondary buffer loaded from a sound file, giving it pitch, looping
 * playback and a volume on a 0.0 to 1.0 scale. Initialize creates the device that every instance
 * shares and has to run before FileName builds any buffer on it. Volume converts between that
 * scale and DirectSound's attenuation units. SmoothVolume and SmoothStop step the cached level, so
 * changes are ramped over repeated calls.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;

namespace VirtualV1
{
    public class Sound
    {
        private static Device device = null;

        /// <summary>
        /// Holds the last level set on the 0.0 to 1.0 scale. SmoothVolume and Play() work from this
        /// cached value rather than reading the buffer.
        /// </summary>
        private float volume = 0;
        private Microsoft.DirectX.DirectSound.Buffer buffer = null;
        private string fileName = "";
        private int baseFrequency = 0;

        public Sound()
        {
        }

        public string FileName
        {
            get
            {
                return fileName;
            }

            set
            {
                // An empty name releases the buffer. A load that fails keeps the previous file and
                // buffer, because they are released and replaced only after the new buffer has
                // been built.
                if ((value == null) || (value == ""))
                {
                    fileName = "";
                    if (buffer != null) buffer.Dispose();
                    buffer = null;
                }
                else if (value != fileName)
                {
                    Microsoft.DirectX.DirectSound.Buffer newBuffer = null;
                    try
                    {
                        BufferDescription desc = new BufferDescription();
                        desc.Control3D = false;
                        desc.ControlEffects = false;
                        // Play needs frequency control and the Volume property needs volume
                        // control. Global focus keeps the buffer audible while another application
                        // has focus.
                        desc.ControlFrequency = true;
                        desc.ControlPositionNotify = true;
                        desc.ControlVolume = true;
                        desc.ControlPan = false;
                        desc.GlobalFocus = true;
                        desc.StaticBuffer = true;
                        desc.StickyFocus = true;
                        desc.CanGetCurrentPosition = true;
                        newBuffer = new SecondaryBuffer(value, desc, device);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.WriteLine(ex, "Cannot load buffer " + value);
                    }

                    if (newBuffer != null)
                    {
                        if (buffer != null) buffer.Dispose();
                        buffer = newBuffer;
                        fileName = value;
                        // The file's native rate is kept so that Play can scale it by pitch, and
                        // the new buffer starts silent.
                        baseFrequency = buffer.Frequency;
                        Volume = 0.0f;
                    }
                }
            }
        }

        public void Play()
        {
            Play(1.0f, volume, false);
        }

        public void Play(float pitch, float volume, bool loop)
        {
            if ((buffer != null) && (Options.Instance.EnableSound))
            {
                // Example: a 22050 Hz file at pitch 1.5 plays at 33075.
                buffer.Frequency = (int)(baseFrequency * pitch);
                BufferPlayFlags flags = 0;
                if (loop) flags = BufferPlayFlags.Looping;

                Volume = 0.0f;    // Avoid a pop
                buffer.Play(0, flags);
                Volume = volume;
            }
        }

        /// <summary>
        /// The level moves by at most up toward a higher target, or by at most down toward a lower
        /// one, per call. Example: from 0.2 toward 0.55 with up 0.001 gives 0.201.
        /// </summary>
        public void SmoothVolume(float value, float up, float down)
        {
            if (value > volume) {
                if (value > volume + up) value = volume + up;
            }
            else
            {
                if (value < volume - down) value = volume - down;
            }

            Volume = value;
        }

        public void SmoothStop()
        {
            float delta = 0.1f;
            SmoothVolume(0.0f, delta, delta);
            // Example: 0.25 drops to 0.15 and keeps playing, then to 0.05 and stops.
            if (volume < delta) Stop();
        }

        /// <summary>
        /// The setter maps v to -(10 - 10v)^4, and the getter takes the fourth root back. So 0.5
        /// gives -625, 1.0 gives 0 and 0.0 gives -10000, which is DirectSound's silence. The getter
        /// reads the buffer, so it needs a loaded file, and it overwrites the cached level.
        /// </summary>
        public float Volume
        {
            get {
                // Convert DirectSound volume range into a  0.0 to 1.0 range.
                // Steal this arcane code from DirectX 7.
                volume = -buffer.Volume;
                volume = (float)Math.Pow(volume, 0.25);
                volume = (10.0f - volume)/10.0f;
                return volume;
            }

            set
            {
                volume = value;
                // Convert from 0.0 to 1.0 into DirectSound's units.
                float vol = 10.0f - value * 10.0f;
                vol *= vol;
                vol *= -vol;
                if (buffer != null) buffer.Volume = (int)vol;
            }
        }

        public void Stop()
        {
            if (buffer != null) buffer.Stop();
        }

        public bool Active
        {
            get { return buffer != null; }
        }

        public bool Playing
        {
            get
            {
                if (buffer == null) return false;
                return buffer.Status.Playing;
            }
        }

        public static void Initialize(Control owner)
        {
            device = new Device();
            device.SetCooperativeLevel(owner, CooperativeLevel.Priority);
        }
    }
}
