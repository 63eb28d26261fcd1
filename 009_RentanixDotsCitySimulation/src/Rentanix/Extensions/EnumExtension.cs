using System;
using System.Runtime.CompilerServices;

namespace Rentanix.Extensions
{
    public static class EnumExtension
    {
        /// <summary>
        /// Whether every bit of the flag is set in the value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasFlagUnsafe<T>(this T value, T flag) where T : unmanaged, Enum
        {
            var bits = Convert.ToInt64(value);
            var flagBits = Convert.ToInt64(flag);
            return (bits & flagBits) == flagBits;
        }
    }
}
