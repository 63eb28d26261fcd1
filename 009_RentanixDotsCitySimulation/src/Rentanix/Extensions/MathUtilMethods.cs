namespace Rentanix.Extensions
{
    public static class MathUtilMethods
    {
        /// <summary>
        /// A seed derived from seed and value, never 0 (an invalid random seed).
        /// </summary>
        public static uint ModifySeed(this uint seed, int value)
        {
            unchecked
            {
                var hash = (seed * 0x9E3779B9u) ^ ((uint)value * 0x85EBCA6Bu);
                hash ^= hash >> 16;
                return hash == 0 ? 1u : hash;
            }
        }
    }
}
