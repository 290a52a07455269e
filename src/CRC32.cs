/*
 * Keeps a running CRC-32 in m_crc and advances it with zlib's crc32, so Update calls over
 * consecutive pieces give the same value as one call over all the bytes. Every constructor chains
 * to the parameterless one, which runs Reset before any data is summed.
 */
namespace MivoTix.Compression
{
	public class CRC32 : IChecksum
	{
		#region Fields
		private uint m_crc;
		#endregion
		#region Constructors
		public CRC32(byte[] buffer, int offset, int count)
			: this()
		{
			this.CRC32Sum(this.m_crc, buffer, offset, count);
		}

		public CRC32(byte[] buffer)
			: this()
		{
			this.CRC32Sum(this.m_crc, buffer, 0, buffer.Length);
		}

		public CRC32()
		{
			this.Reset();
		}
		#endregion

		#region IChecksum Member
		public virtual uint Checksum
		{
			get{return this.m_crc;}
		}

		public virtual uint Update(byte[] buffer, int offset, int count)
		{
			return this.CRC32Sum(this.m_crc, buffer, offset, count);
		}

		public virtual uint Update(byte[] buffer)
		{
			return this.CRC32Sum(this.m_crc, buffer, 0, buffer.Length);
		}

		public virtual void Reset()
		{
			unsafe
			{
				// zlib returns the CRC's initial value when called with a null buffer and zero
				// length.
				this.m_crc = ZLib.crc32(0, (byte*)0, 0);
			}
		}
		#endregion

		private unsafe uint CRC32Sum(uint crc, byte[] buffer, int offset, int count)
		{
			fixed (byte* data = buffer)
			{
				this.m_crc = ZLib.crc32(crc, data + offset, (uint)count);
			}
			return this.m_crc;
		}
	}
}
