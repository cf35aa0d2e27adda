// Stand-in for Microsoft.DirectX.DirectSound, which no package registry serves and this machine has
// no sound card for. It keeps only the members that VirtualV1's Sound class uses: a buffer reads its
// wav file's header for the sample rate and length, and keeps its frequency, volume and playing
// state; each Play and Stop writes one line to standard output instead of making a sound.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel
    {
        Priority = 2
    }

    [Flags]
    public enum BufferPlayFlags
    {
        Looping = 1
    }

    public class Device
    {
        /// <summary>
        /// Does nothing in this stub, while DirectSound's Device sets how the program shares the
        /// sound hardware with other windows.
        /// </summary>
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
        }
    }

    public class BufferDescription
    {
        public bool Control3D { get; set; }
        public bool ControlEffects { get; set; }
        public bool ControlFrequency { get; set; }
        public bool ControlPositionNotify { get; set; }
        public bool ControlVolume { get; set; }
        public bool ControlPan { get; set; }
        public bool GlobalFocus { get; set; }
        public bool StaticBuffer { get; set; }
        public bool StickyFocus { get; set; }
        public bool CanGetCurrentPosition { get; set; }
    }

    public class BufferStatus
    {
        private readonly Buffer buffer;

        internal BufferStatus(Buffer buffer)
        {
            this.buffer = buffer;
        }

        public bool Playing
        {
            get { return buffer.IsPlaying; }
        }
    }

    public class Buffer
    {
        private readonly string fileName;
        private readonly int blockAlign;
        private readonly long dataLength;
        private DateTime started;
        private bool playing;
        private bool looping;

        protected Buffer(string fileName)
        {
            this.fileName = fileName;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF")
                    throw new InvalidDataException(fileName + " is not a RIFF file");
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE")
                    throw new InvalidDataException(fileName + " is not a wave file");

                dataLength = -1;
                while (dataLength < 0)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (chunk == "fmt ")
                    {
                        reader.ReadInt16();
                        reader.ReadInt16();
                        Frequency = reader.ReadInt32();
                        reader.ReadInt32();
                        blockAlign = reader.ReadInt16();
                        reader.BaseStream.Seek(size - 14, SeekOrigin.Current);
                    }
                    else if (chunk == "data")
                        dataLength = size;
                    else
                        reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                }
                if (Frequency <= 0 || blockAlign <= 0)
                    throw new InvalidDataException(fileName + " has no format chunk");
            }
        }

        public int Frequency { get; set; }

        /// <summary>
        /// Attenuation in hundredths of a decibel, 0 (full) down to -10000 (silent).
        /// </summary>
        public int Volume { get; set; }

        public BufferStatus Status
        {
            get { return new BufferStatus(this); }
        }

        internal bool IsPlaying
        {
            get
            {
                // Playing is estimated from elapsed time rather than read from hardware as in
                // DirectSound: data bytes over block size over sample rate give the length in
                // seconds, so 441000 bytes in 4-byte blocks at 44100 Hz count as playing for 2.5
                // seconds after Play, and a looped buffer plays until Stop.
                double seconds = (double)dataLength / blockAlign / Frequency;
                return playing && (looping || (DateTime.Now - started).TotalSeconds < seconds);
            }
        }

        public void Play(int priority, BufferPlayFlags flags)
        {
            looping = (flags & BufferPlayFlags.Looping) != 0;
            started = DateTime.Now;
            playing = true;
            Report("play");
        }

        public void Stop()
        {
            playing = false;
            Report("stop");
        }

        public void Dispose()
        {
            playing = false;
        }

        private void Report(string what)
        {
            Console.WriteLine("DirectSound {0} {1} frequency {2} volume {3} loop {4}", what, fileName, Frequency, Volume, looping);
        }
    }

    public class SecondaryBuffer : Buffer
    {
        /// <summary>
        /// Ignores the description and device, from which a DirectSound buffer takes its controls
        /// and owner.
        /// </summary>
        public SecondaryBuffer(string fileName, BufferDescription description, Device device)
            : base(fileName)
        {
        }
    }
}
