// A plain stand-in for Unity's Collections package, written for this game.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
