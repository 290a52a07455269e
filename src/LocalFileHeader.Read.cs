using System.IO;
using System.Text;

namespace MivoTix.Compression
{
	internal partial class LocalFileHeader
	{
		/// <summary>
		/// Reads back what Write writes, in the same order; with signature set the 4-byte
		/// signature comes first.
		/// </summary>
		internal void Read(BinaryReader reader, bool signature)
		{
			if(signature)
			{
				Signature = reader.ReadUInt32();
			}
			VersionNeeded = reader.ReadUInt16();
			Flags = reader.ReadUInt16();
			CompressionMethod = reader.ReadUInt16();
			LastModFileTime = reader.ReadUInt16();
			LastModFileDate = reader.ReadUInt16();
			CRC32 = reader.ReadUInt32();
			CompressedSize = reader.ReadUInt32();
			UncompressedSize = reader.ReadUInt32();
			ushort fileNameLength = reader.ReadUInt16();
			ushort extraFieldLength = reader.ReadUInt16();
			FileName = Encoding.ASCII.GetString(reader.ReadBytes(fileNameLength));
			ExtraField = reader.ReadBytes(extraFieldLength);
		}
	}
}
