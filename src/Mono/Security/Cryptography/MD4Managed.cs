/*
 * Computes MD4 digests incrementally. HashCore gathers input in a 64-byte buffer and runs
 * Transform on each full block; HashFinal pushes padding through the same path and writes the
 * state words out little-endian. Initialize resets the state and counters, so the instance can
 * hash again.
 */
using System;

namespace Mono.Security.Cryptography {
	// The MD4 Message-Digest Algorithm, as RFC 1320 describes it.
	public class MD4Managed : MD4 {

		/// <summary>
		/// Word order for round two; round one takes the words in order.
		/// </summary>
		static readonly int[] Round2Order = { 0, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 14, 3, 7, 11, 15 };
		static readonly int[] Round3Order = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
		/// <summary>
		/// Four left-rotate amounts per round, indexed by round*4 + step%4; all lie between 3 and
		/// 19, so the shift by 32 - s is always valid.
		/// </summary>
		static readonly int[] Shifts = { 3, 7, 11, 19, 3, 5, 9, 13, 3, 9, 11, 15 };

		private uint[] state = new uint[4];
		private byte[] buffer = new byte[64];
		private int bufferLength;
		/// <summary>
		/// Total input bytes. HashFinal reads it before the padding, which HashCore also counts.
		/// </summary>
		private long count;

		public MD4Managed ()
		{
			Initialize ();
		}

		public override void Initialize ()
		{
			state[0] = 0x67452301;
			state[1] = 0xefcdab89;
			state[2] = 0x98badcfe;
			state[3] = 0x10325476;
			bufferLength = 0;
			count = 0;
		}

		protected override void HashCore (byte[] array, int ibStart, int cbSize)
		{
			count += cbSize;
			while (cbSize > 0) {
				int n = Math.Min (64 - bufferLength, cbSize);
				Buffer.BlockCopy (array, ibStart, buffer, bufferLength, n);
				bufferLength += n;
				ibStart += n;
				cbSize -= n;
				if (bufferLength == 64) {
					Transform ();
					bufferLength = 0;
				}
			}
		}

		protected override byte[] HashFinal ()
		{
			// A 1 bit, zeros up to 56 bytes modulo 64, then the message length in bits, low byte first.
			long bits = count * 8;
			// Example: 10 buffered bytes give 46 + 8 = 54 padding bytes, ending one block at 64;
			// 60 buffered bytes give 60 + 8 = 68, ending two blocks at 128.
			byte[] padding = new byte[(bufferLength < 56 ? 56 : 120) - bufferLength + 8];
			padding[0] = 0x80;
			for (int i = 0; i < 8; i++)
				padding[padding.Length - 8 + i] = (byte) (bits >> (8 * i));
			HashCore (padding, 0, padding.Length);

			byte[] hash = new byte[16];
			for (int i = 0; i < 16; i++)
				hash[i] = (byte) (state[i / 4] >> (8 * (i % 4)));
			return hash;
		}

		private void Transform ()
		{
			uint[] x = new uint[16];
			// Each word is read little-endian from four buffer bytes.
			for (int i = 0; i < 16; i++)
				x[i] = (uint) (buffer[4 * i] | buffer[4 * i + 1] << 8 | buffer[4 * i + 2] << 16 | buffer[4 * i + 3] << 24);

			uint a = state[0], b = state[1], c = state[2], d = state[3];
			for (int i = 0; i < 48; i++) {
				int round = i / 16;
				uint f;
				int k;
				if (round == 0) {
					f = (b & c) | (~b & d);
					k = i;
				} else if (round == 1) {
					f = ((b & c) | (b & d) | (c & d)) + 0x5A827999;
					k = Round2Order[i % 16];
				} else {
					f = (b ^ c ^ d) + 0x6ED9EBA1;
					k = Round3Order[i % 16];
				}
				int s = Shifts[round * 4 + i % 4];
				uint t = a + f + x[k];
				// The four words turn one place each step: [abcd], [dabc], [cdab], [bcda].
				a = d;
				d = c;
				c = b;
				// Rotates t left by s.
				b = (t << s) | (t >> (32 - s));
			}
			state[0] += a;
			state[1] += b;
			state[2] += c;
			state[3] += d;
		}
	}
}
