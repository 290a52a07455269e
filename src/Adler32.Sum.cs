namespace MivoTix.Compression
{
	public partial class Adler32
	{
		/// <summary>
		/// Continues adler over count bytes from offset and keeps the result in m_adler.
		/// </summary>
		private unsafe uint Adler32Sum(uint adler, byte[] buffer, int offset, int count)
		{
			fixed (byte* data = buffer)
			{
				this.m_adler = ZLib.adler32(adler, data + offset, (uint)count);
			}
			return this.m_adler;
		}
	}
}
