/*
 * Reads and writes the end of central directory record: its fixed fields, then a comment behind a
 * 16-bit length, all little-endian through BinaryReader and BinaryWriter. Read stores whatever
 * signature it finds without checking it. Write always writes ENDOFCENTRALDIRMAGIC and ignores
 * Signature.
 */
using System.IO;
using System.Text;

namespace MivoTix.Compression
{
  /// <summary>
  /// The end of central directory record, the last record of an archive.
  /// </summary>
  internal class EndOfCentralDirectory
  {
    internal const uint ENDOFCENTRALDIRMAGIC = 0x06054b50;
    internal uint Signature;
    internal ushort DiskNumber;
    internal ushort DiskNumberStartCD;
    internal ushort ThisDiskEntriesCD;
    internal ushort TotalEntriesCD;
    internal uint SizeCD;
    internal uint OffsetCD;
    internal string ArchiveComment;

    /// <summary>
    /// Reads the record at the stream's position, signature first.
    /// </summary>
    internal void Read(Stream stream)
    {
      // The reader is left undisposed, since disposing it would close the stream.
      var reader = new BinaryReader(stream);
      Signature = reader.ReadUInt32();
      DiskNumber = reader.ReadUInt16();
      DiskNumberStartCD = reader.ReadUInt16();
      ThisDiskEntriesCD = reader.ReadUInt16();
      TotalEntriesCD = reader.ReadUInt16();
      SizeCD = reader.ReadUInt32();
      OffsetCD = reader.ReadUInt32();
      ushort commentLength = reader.ReadUInt16();
      ArchiveComment = Encoding.ASCII.GetString(reader.ReadBytes(commentLength));
    }

    internal void Write(Stream stream)
    {
      var writer = new BinaryWriter(stream);
      // ASCII gives one byte per character, so the character count is the byte count written after
      // it; a null comment counts as empty and writes only the zero length.
      ushort commentLength = (ushort)(null != ArchiveComment ? ArchiveComment.Length : 0);
      writer.Write(ENDOFCENTRALDIRMAGIC);
      writer.Write(DiskNumber);
      writer.Write(DiskNumberStartCD);
      writer.Write(ThisDiskEntriesCD);
      writer.Write(TotalEntriesCD);
      writer.Write(SizeCD);
      writer.Write(OffsetCD);
      writer.Write(commentLength);
      if (0 < commentLength)
      {
        writer.Write(Encoding.ASCII.GetBytes(ArchiveComment));
      }
    }
  }
}
