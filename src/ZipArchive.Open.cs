using System;
using System.IO;
using System.Collections;

namespace MivoTix.Compression
{
  public partial class ZipArchive
  {
    /// <summary>
    /// Reads the entries from the central directory, or, where there is none, from the local
    /// headers one after the other. An empty stream is a new archive.
    /// </summary>
    private void OpenArchive(Stream stream)
    {
      if(0 == stream.Length)
        return;

      ArrayList zipEntries = this._zipEntries.GetZipEntries();
      // The search gives 0 both for no record and for a record at offset 0.
      long offset = SearchEndOfCentralDirectory(stream);
      stream.Seek(offset, SeekOrigin.Begin);
      if(0 != offset || EndOfCentralDirectory.ENDOFCENTRALDIRMAGIC == new BinaryReader(stream).ReadUInt32())
      {
        stream.Seek(offset, SeekOrigin.Begin);
        this.ReadCentralDirectory(stream);
        foreach(CentralFileHeader header in this._fhCD)
          zipEntries.Add(new ZipEntry(this, header));
        this._hasCentralDirectory = true;
        return;
      }

      stream.Seek(0, SeekOrigin.Begin);
      while(LocalFileHeader.HasValidSignature(stream))
      {
        long position = stream.Position;
        ZipEntry entry = new ZipEntry(this, ZipEntry.ReadLocalFileHeader(stream));
        entry.SetArchiveFileOffset(position);
        zipEntries.Add(entry);
        this._fhCD.Add(new CentralFileHeader(entry));
        stream.Seek(position + entry.ArchiveFileSize, SeekOrigin.Begin);
      }
      if(0 == zipEntries.Count)
        throw new ZipException(RS.GetResourceString("Zip NotArchive"));
    }

    /// <summary>
    /// The path relative to baseDir, with '/' separators and a trailing '/' for a folder; "" for
    /// baseDir itself.
    /// </summary>
    private string GetEntryName(string fullPath, string baseDir)
    {
      string name = System.IO.Path.GetRelativePath(baseDir, fullPath);
      if("." == name)
        return "";
      name = name.Replace(System.IO.Path.DirectorySeparatorChar, '/');
      if(Directory.Exists(fullPath))
        name += "/";
      return name;
    }
  }
}
