/*
 * Six steps of popup speed, ordered from Slowest up to Instant.
 */
namespace VirtualV1
{
    public enum PopupSpeed
    {
        Slowest,
        Slow,
        Normal,
        Fast,
        Fastest,
        Instant
    }
}
