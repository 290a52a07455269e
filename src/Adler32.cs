/*
 * Keeps a running Adler-32 checksum in m_adler, seeded by the native zlib adler32 call. Each
 * Update passes the current value and a buffer to Adler32Sum and returns its result. Reset puts
 * m_adler back to the seed.
 */
namespace MivoTix.Compression
{
	public partial class Adler32 : IChecksum
	{
		#region Fields
		private uint m_adler;
		#endregion
		#region Constructors
		/// <summary>
		/// Chains to the parameterless constructor, so m_adler already holds the seed when
		/// Adler32Sum receives it.
		/// </summary>
		public Adler32(byte[] buffer, int offset, int count)
			: this()
		{
			this.Adler32Sum(this.m_adler,buffer, offset, count);
		}

		public Adler32(byte[] buffer)
			: this()
		{
			this.Adler32Sum(this.m_adler,buffer, 0, buffer.Length);
		}

		public Adler32()
		{
			unsafe
			{
				// With a null buffer and zero length, zlib's adler32 hashes nothing and returns
				// the checksum's starting value.
				this.m_adler = ZLib.adler32(0, (byte*)0, 0);
			}
		}
		#endregion

		#region IChecksum Member
		public virtual uint Checksum
		{
			get{return this.m_adler;}
		}

		public virtual uint Update(byte[] buffer, int offset, int count)
		{
			return this.Adler32Sum(this.m_adler, buffer, offset, count);
		}


		public virtual uint Update(byte[] buffer)
		{
			return this.Adler32Sum(this.m_adler, buffer, 0, buffer.Length);
		}

		public virtual void Reset()
		{
			unsafe
			{
				this.m_adler = ZLib.adler32(0, (byte*)0, 0);
			}
		}
		#endregion
	}
}
