/*
 * Holds one zip central directory record: fixed-size fields followed by a file name, an extra
 * field and a comment. A record is filled either from a ZipEntry or by Read, which wraps the
 * stream in a BinaryReader. Write emits the fixed 46-byte part field by field, then the
 * variable-length data. CompareTo orders records by OffsetLocalHeader, so sorting them follows the
 * order of their local headers in the archive.
 */
using System;
using System.IO;
using System.Text;

namespace MivoTix.Compression
{
	/// <summary>
	/// Zip Central File
	/// </summary>
	internal partial class CentralFileHeader : IComparable
	{
		internal const uint CENTRALHEADERMAGIC = 0x02014b50;
		internal uint           Signature;
		internal ushort         VersionMadeby;
		internal ushort         VersionNeeded;
		internal ushort         Flags;
		internal ushort         CompressionMethod;
		internal ushort         LastModFileTime;
		internal ushort         LastModFileDate;
		internal uint           CRC32;
		internal uint           CompressedSize;
		internal uint           UncompressedSize;
		internal ushort         DiskNumberStart;
		internal ushort         InternalFileAttributes;
		internal uint           ExternalFileAttributes;
		internal uint           OffsetLocalHeader;
		internal string         FileName;
		internal byte[]         ExtraField;
		internal string         FileComment;

		// For internal use.
		internal string         FullPath;

		// Reference to Entry:
		ZipEntry _entry;

		/// <summary>
		/// Adds the three variable lengths to the 46 fixed bytes. For example, the name "a/b.txt"
		/// (7 chars) with no extra field and no comment gives 53. Each length is cut to 16 bits, as
		/// in Write.
		/// </summary>
		internal int CentralHeaderSize
		{
			get
			{
				return (ushort)(null != FileName ? FileName.Length : 0) + 
					(ushort)(null != ExtraField ? ExtraField.Length : 0) + 
					(ushort)(null != FileComment ? FileComment.Length : 0) + 46;
			}
		}

		internal ZipEntry Entry
		{
			get
			{
				return _entry;
			}
			set
			{
				_entry = value;
			}
		}

		public CentralFileHeader(ZipEntry entry)
		{
			this._entry = entry;
			FullPath		= entry.FullPath;
			FileName		= entry.FileName;
			FileComment     = entry.Comment;
			// Both version fields are fixed at 20, whatever the entry holds.
			VersionNeeded	= 20;
			VersionMadeby	= 20; 
			// Splits the modification time into the packed date and time words the record stores.
			DosDateTime ddt = new DosDateTime(entry.LastModifiedDateTime);
			LastModFileDate	= ddt.Date;
			LastModFileTime	= ddt.Time;
			ExternalFileAttributes	= (uint)entry.Attributes;
			// The offset and both sizes are cast to 32 bits, because the record has no wider
			// fields.
			OffsetLocalHeader = (uint)entry.ArchiveFileOffset;
			CompressionMethod = Convert.ToUInt16(entry.CompressionMethod);
			Flags = (ushort)entry.Flags;
			CompressedSize    = (uint)entry.CompressedSize;
			UncompressedSize = (uint)entry.UncompressedSize;
			CRC32 = entry.CRC32;
		}

		public CentralFileHeader()
		{
		}

		#region IComparable Interface
		public virtual int CompareTo(object obj)
		{
			// Null also fails this check, so CompareTo(null) throws rather than returning a value.
			if(false == typeof(CentralFileHeader).IsInstanceOfType(obj))
			{
				throw(new ArgumentException("obj is not an object of type CentralFileHeader."));
			}
			return OffsetLocalHeader.CompareTo(((CentralFileHeader)obj).OffsetLocalHeader);
		}

		#endregion

		#region Public Methods
		/// <summary>
		/// The reader is never disposed, which leaves the caller's stream open for the reads that
		/// follow.
		/// </summary>
		public void Read(Stream stream, bool signature)
		{
			// Read directly from the stream.
			BinaryReader reader = new BinaryReader(stream);

			Read(reader ,signature);
		}

		public void Read(Stream stream)
		{
			// By default the 4-byte signature is expected in front of the record.
			this.Read(stream, true);
		}

		public void Write(Stream stream)
		{
			// Write directly to the stream.
			BinaryWriter writer = new BinaryWriter(stream);

			// Lengths are character counts. They match the bytes written below because ASCII
			// encoding gives one byte per character.
			ushort fileNameLength = (ushort)(null != FileName ? FileName.Length : 0);
			ushort extraFieldLength = (ushort)(null != ExtraField ? ExtraField.Length : 0);
			ushort fileCommentLength = (ushort)(null != FileComment ? FileComment.Length : 0);

			// Write Central Header
			writer.Write(CENTRALHEADERMAGIC);
			writer.Write(VersionMadeby);
			writer.Write(VersionNeeded);
			writer.Write(Flags);
			writer.Write(CompressionMethod);
			writer.Write(LastModFileTime);
			writer.Write(LastModFileDate);
			writer.Write(CRC32);
			writer.Write(CompressedSize);
			writer.Write(UncompressedSize);
			writer.Write(fileNameLength);
			writer.Write(extraFieldLength);
			writer.Write(fileCommentLength);
			writer.Write(DiskNumberStart);
			writer.Write(InternalFileAttributes);
			writer.Write(ExternalFileAttributes);
			writer.Write(OffsetLocalHeader);

			// Now we have to write variable-length data.

			// Write file name if exist.
			if(0 < fileNameLength)
			{
				// The converted name is stored back into FileName, so Write changes the record.
				// Where the directory separator is '\', names are written with '/'.
				this.FileName = FileName.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				// Characters outside ASCII are written as '?', which keeps the byte count equal to
				// fileNameLength.
				writer.Write(Encoding.ASCII.GetBytes(this.FileName));
			}

			if(0 < extraFieldLength)
			{
				writer.Write(this.ExtraField);
			}

			if(0 < fileCommentLength)
			{
				writer.Write(Encoding.ASCII.GetBytes(this.FileComment));			
			}
		}
		#endregion
	}
}
