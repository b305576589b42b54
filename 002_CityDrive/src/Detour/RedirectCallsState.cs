/*
 * Plain value type holding five public byte fields and one unsigned 64-bit field.
 */
using System.Reflection.Emit;

namespace CityDrive.Detour
{
    public struct RedirectCallsState
    {
        public byte a;
        public byte b;
        public byte c;
        public byte d;
        public byte e;
        public ulong f;
    }
}
