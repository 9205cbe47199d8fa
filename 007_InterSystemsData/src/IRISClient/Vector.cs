/*
 * Growable byte buffer used as the shared conversion buffer. Reset and Expand replace the array,
 * so earlier contents are dropped and any reference to the old Value goes stale.
 */
namespace InterSystems.Data.IRISClient {
	using System;
	using System.IO;

	internal class Vector {
		private byte[] buf;

		public Vector(int size) => buf = new byte[size];

		public void Reset(int size) => buf = new byte[size];

		public void Expand(int size) {
			if ( buf.Length < size ) {
				Reset(Math.Max(size, 2 * buf.Length));
			}
		}

		public byte[] Value => buf;

		public int Read(Stream input, int size) {
			Expand(size);
			return input.Read(buf, 0, size);
		}

	}

}
