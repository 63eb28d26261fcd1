// Stand-in for Unity.Collections (Unity engine): just what this project calls.
using System;
using System.Collections;

namespace Unity.Collections
{
    /// <summary>
    /// Backed by a managed BitArray; allocator and options are ignored, so bits always start clear.
    /// </summary>
    public struct NativeBitArray : IDisposable
    {
        private BitArray bits;

        public NativeBitArray(int numBits, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            bits = new BitArray(numBits);
        }

        public bool IsCreated => bits != null;

        public void Set(int pos, bool value) => bits[pos] = value;

        public bool IsSet(int pos) => bits[pos];

        public void Clear() => bits.SetAll(false);

        public void Dispose()
        {
            if (bits == null)
            {
                throw new ObjectDisposedException("The NativeBitArray is already disposed or was not allocated.");
            }
            bits = null;
        }
    }
}
