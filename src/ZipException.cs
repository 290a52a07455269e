namespace MivoTix.Compression
{
	using System;
	using System.Threading;

	/// <summary>
	/// A failure of an archive operation, with the entry it concerns when there is one.
	/// </summary>
	public class ZipException : ZException
	{
		private ZipEntry _entry;

		public ZipException(string message) : base(message)
		{
		}

		public ZipException(string message, Exception inner) : base(message, inner)
		{
		}

		public ZipException(string message, ZipEntry entry) : base(message)
		{
			this._entry = entry;
		}

		public ZipException(string message, ZipEntry entry, Exception inner) : base(message, inner)
		{
			this._entry = entry;
		}

		public ZipEntry Entry
		{
			get { return this._entry; }
		}
	}

	/// <summary>
	/// The data of an entry does not match its stored CRC32.
	/// </summary>
	public class ZipBadCrc32Exception : ZipException
	{
		public ZipBadCrc32Exception(uint checksum, ZipEntry entry)
			: base(string.Format(Thread.CurrentThread.CurrentCulture, RS.GetResourceString("Zip BadCrc32"), checksum, entry.CRC32), entry)
		{
		}
	}
}
