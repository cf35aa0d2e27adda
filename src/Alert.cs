using System;

namespace VirtualV1
{
    /// <summary>
    /// SoundManager's alert slots; Count is the number of slots.
    /// </summary>
    public enum Alert
    {
        Laser,
        Ka,
        K,
        X,
        Count
    }

    /// <summary>
    /// The bands that Options.ShowOnAlert can name and Display.VisibleAlert finds lit.
    /// </summary>
    [Flags]
    public enum AlertFlag
    {
        None = 0,
        X = 1,
        K = 2,
        Ka = 4,
        Laser = 8
    }
}
