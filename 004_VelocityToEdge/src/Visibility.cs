/*
 * Values start at 1, so the default 0 is unnamed.
 */
namespace VelocityToEdge
{
    public enum Visibility
    {
        BroadcastandLog = 1,
        BroadcastOnly = 2,
        LogOnly = 3,
        Ignore = 4
    }
}
