/*
 * Tests flags on unmanaged enums by reading their raw bits instead of calling Enum.HasFlag.
 */
using System;
using System.Runtime.CompilerServices;

namespace Rentanix.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Whether every bit of flag is set in value, without boxing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasFlagUnsafe<T>(this T value, T flag) where T : unmanaged, Enum
        {
            var flagBits = ToBits(flag);
            return (ToBits(value) & flagBits) == flagBits;
        }

        /// <summary>
        /// Reads the enum's bits according to its byte size and widens them to ulong without sign
        /// extension. With a zero flag the test is always true; a value of 0b0110 and a flag of
        /// 0b0100 give 0b0100, which is true.
        /// </summary>
        private static unsafe ulong ToBits<T>(T value) where T : unmanaged, Enum
        {
            switch (sizeof(T))
            {
                case 1: return *(byte*)&value;
                case 2: return *(ushort*)&value;
                case 4: return *(uint*)&value;
                default: return *(ulong*)&value;
            }
        }
    }
}
