using System;
using System.IO;
using System.Text;

namespace MivoTix.Compression
{
	/// <summary>
	/// Zip Local File Header
	/// </summary>
	internal partial class LocalFileHeader
	{
		internal const uint LOCALHEADERMAGIC = 0x04034b50;
		internal uint           Signature;
		internal ushort         VersionNeeded;
		internal ushort         Flags;
		internal ushort         CompressionMethod;
		internal ushort         LastModFileTime;
		internal ushort         LastModFileDate;
		internal uint           CRC32;
		internal uint           CompressedSize;
		internal uint           UncompressedSize;
		internal string         FileName;
		internal byte[]         ExtraField;

		internal int LocalHeaderSize
		{
			get
			{
				// The fixed part is 30 bytes. Lengths count characters, which matches the
				// one-byte-per-character ASCII that Write emits. For example, "a/b.txt" with no
				// extra field gives 37.
				return (ushort)(null != FileName ? FileName.Length : 0) + 
					(ushort)(null != ExtraField ? ExtraField.Length : 0) + 30;
			}
		}

		internal LocalFileHeader()
		{
		}

		internal static bool HasValidSignature(Stream stream)
		{
			long offset = stream.Position;
			bool ret = false;

			// Fewer than 4 bytes left returns false without reading. The stream must support
			// Length and Seek.
			if(stream.Length - offset >= 4)
			{
				// The reader is not disposed, so the caller's stream stays open.
				BinaryReader reader = new BinaryReader(stream);

				// the first 4 bytes must be same with the magic number
				uint signature = reader.ReadUInt32();

				// seek back for other function to read the file.
				stream.Seek(offset, SeekOrigin.Begin);

				ret = (signature == LOCALHEADERMAGIC);
			}
			
			return ret;
		}

		internal void Read(Stream stream, bool signature)
		{
			// Read directly from the stream.
			BinaryReader reader = new BinaryReader(stream);

			Read(reader ,signature);
		}

		internal void Read(Stream stream)
		{
			this.Read(stream, true);
		}

		internal void Write(Stream stream)
		{
			// Write directly to the stream.
			BinaryWriter writer = new BinaryWriter(stream);

			// Lengths are cast to ushort to fit the 16-bit length fields written below.
			ushort fileNameLength = (ushort)(null != FileName ? FileName.Length : 0);
			ushort extraFieldLength = (ushort)(null != ExtraField ? ExtraField.Length : 0);

			// Write Local Header
			writer.Write(LOCALHEADERMAGIC);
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

			// Now we have to write variable-length data.

			// Write file name if exist.
			if(0 < fileNameLength)
			{
				// This overwrites the field itself, so FileName keeps forward slashes after
				// writing. Replacing characters keeps the length already written.
				this.FileName = FileName.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				writer.Write(Encoding.ASCII.GetBytes(this.FileName));
			}

			if(0 < extraFieldLength)
			{
				writer.Write(this.ExtraField);
			}
		}
	}
}
