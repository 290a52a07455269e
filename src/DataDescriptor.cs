using System.IO;

namespace MivoTix.Compression
{
  internal class DataDescriptor
  {
    internal uint CRC32;
    internal uint CompressedSize;
    internal uint UncompressedSize;
    
    /// <summary>
    /// Three uint fields of four bytes each: 3 * 4 = 12 bytes.
    /// </summary>
    internal static int DataDescriptorSize
    {
      get { return 12; }
    }

    internal const uint DATADESCRIPTORMAGIC = 0x08074b50;

    /// <summary>
    /// Fields are read in the order CRC32, compressed size, uncompressed size, matching Write;
    /// BinaryReader uses little-endian order. Other tools put a signature before them, which is
    /// skipped.
    /// </summary>
    internal void Read(Stream stream)
    {
      var reader = new BinaryReader(stream);
      CRC32 = reader.ReadUInt32();
      if(DATADESCRIPTORMAGIC == CRC32)
        CRC32 = reader.ReadUInt32();
      CompressedSize = reader.ReadUInt32();
      UncompressedSize = reader.ReadUInt32();
    }

    /// <summary>
    /// Writes the same 12 bytes in the same order Read expects; the writer is not disposed, so the
    /// stream stays open.
    /// </summary>
    internal void Write(Stream stream)
    {
      var writer = new BinaryWriter(stream);
      writer.Write(CRC32);
      writer.Write(CompressedSize);
      writer.Write(UncompressedSize);
    }
  }
}
