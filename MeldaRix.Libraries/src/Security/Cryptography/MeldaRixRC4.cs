/*
 * Stateful RC4 stream cipher: setting Key clones it and runs the key schedule to fill a 256-byte
 * permutation, and each Transform call then XORs input bytes with keystream while advancing the x
 * and y indices. The state carries over between calls, so processing a message in several blocks
 * gives the same bytes as one call. An instance cannot restart a stream unless Key is set again or
 * state is restored with SetTransformState. Dispose wipes the key and state.
 */
using System;

namespace MeldaRix.Libraries.Security.Cryptography
{
    public class MeldaRixRC4 : IDisposable
    {
        #region Constructor Methods

        public static MeldaRixRC4 Create()
        {
            return new MeldaRixRC4();
        }

        #endregion

        #region Public and Protected Methods

        /// <summary>
        /// Example: with a 10-byte buffer, offset 4 and count 6 pass (4 &gt; 4 is false), while
        /// count 7 throws (4 &gt; 3).
        /// </summary>
        private static void CheckInput(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            if (inputBuffer == null)
            {
                throw new ArgumentNullException("inputBuffer");
            }
            if (inputOffset < 0)
            {
                throw new ArgumentOutOfRangeException("inputOffset", "< 0");
            }
            if (inputCount < 0)
            {
                throw new ArgumentOutOfRangeException("inputCount", "< 0");
            }
            // ordered to avoid possible integer overflow
            if (inputOffset > inputBuffer.Length - inputCount)
            {
                throw new ArgumentException("inputBuffer", "inputBuffer");
            }
        }

        #endregion

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Reached through the explicit IDisposable implementation or the finalizer. It zeroes the
        /// indices, the key copy and the state before dropping them, so any later transform meets a
        /// null state array.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _x = 0;
                _y = 0;
                if (_key != null)
                {
                    Array.Clear(_key, 0, _key.Length);
                    _key = null;
                }
                Array.Clear(_state, 0, _state.Length);
                _state = null;
                GC.SuppressFinalize(this);
                _disposed = true;
            }
        }

        ~MeldaRixRC4()
        {
            Dispose(true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// RC4 output loop: byte arithmetic wraps mod 256, so _x cycles from 255 to 0 and the sums
        /// need no masking. Input and output may be the same buffer, because each byte is read
        /// before it is written.
        /// </summary>
        private int InternalTransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
                                           byte[] outputBuffer, int outputOffset)
        {
            for (int i = 0; i < inputCount; i++)
            {
                _x++;
                _y = (byte) (_state[_x] + _y);

                byte tmpX = _state[_x];
                _state[_x] = _state[_y];
                _state[_y] = tmpX;

                byte tmpByte = (byte) (_state[_x] + _state[_y]);
                outputBuffer[outputOffset + i] = (byte) (inputBuffer[inputOffset + i] ^ _state[tmpByte]);
            }
            return inputCount;
        }

        /// <summary>
        /// Key schedule: starts from the identity permutation, then swaps each position with one
        /// chosen by key byte plus state byte plus running sum, cycling through the key. An empty
        /// key divides by zero in the index update.
        /// </summary>
        private void KeySetup(byte[] key)
        {
            byte index1 = 0;
            byte index2 = 0;

            for (int counter = 0; counter < 256; counter++)
            {
                _state[counter] = (byte) counter;
            }

            _x = 0;
            _y = 0;
            for (int counter = 0; counter < 256; counter++)
            {
                index2 = (byte) ((key[index1] + _state[counter] + index2));

                byte tmpByte = _state[counter];
                _state[counter] = _state[index2];
                _state[index2] = tmpByte;
                index1 = (byte) ((index1 + 1) % key.Length);
            }
        }

        #endregion

        #region Data Members

        #region Private Members

        private byte[] _key;
        private byte[] _state = new byte[256];
        private bool _disposed;
        private byte _x;
        private byte _y;

        #endregion

        #region Public Members

        #region Properties

        public byte X => _x;

        public byte Y => _y;

        /// <summary>
        /// Returns the internal array itself, not a copy, so writes to it change the keystream.
        /// </summary>
        public byte[] State => _state;

        /// <summary>
        /// Getter and setter both copy, so later changes to the caller's array do not touch the
        /// cipher; reading before any key is set fails on the null _key.
        /// </summary>
        public byte[] Key
        {
            get
            {
                return (byte[]) _key.Clone();
            }
            set
            {
                _key = (byte[]) value.Clone();
                KeySetup(_key);
            }
        }

        #endregion

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// In-place overload: output overwrites the input at the same offset.
        /// </summary>
        public int TransformBlock(byte[] buffer, int offset, int count)
        {
            CheckInput(buffer, offset, count);
            return InternalTransformBlock(buffer, offset, count, buffer, offset);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
                                  byte[] outputBuffer, int outputOffset)
        {
            CheckInput(inputBuffer, inputOffset, inputCount);
            if (outputBuffer == null)
            {
                throw new ArgumentNullException("outputBuffer");
            }
            if (outputOffset < 0)
            {
                throw new ArgumentOutOfRangeException("outputOffset", "< 0");
            }
            // ordered to avoid possible integer overflow
            if (outputOffset > outputBuffer.Length - inputCount)
            {
                throw new ArgumentException("outputBuffer", "outputBuffer");
            }
            return InternalTransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }

        /// <summary>
        /// Returns a new array of inputCount bytes; it does not reset the state, so later calls
        /// continue the same keystream.
        /// </summary>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            CheckInput(inputBuffer, inputOffset, inputCount);
            byte[] buffer = new byte[inputCount];
            InternalTransformBlock(inputBuffer, inputOffset, inputCount, buffer, 0);
            return buffer;
        }

        /// <summary>
        /// Restores a saved position, for example from X, Y and State; the array is kept by
        /// reference, not copied, and Key is left unchanged.
        /// </summary>
        public void SetTransformState(byte x, byte y, byte[] state)
        {
            _x = x;
            _y = y;
            _state = state;
        }

        #endregion
    }
}
