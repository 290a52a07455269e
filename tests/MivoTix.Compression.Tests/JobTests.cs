/*
 * xUnit tests, one per job the library offers, each writing files under a scratch folder through
 * the base class helpers and checking the zip, checksum and stream APIs. Many checks reopen an
 * archive after the using block that changed it, so they test what reached the file rather than
 * in-memory state. Job7 also reads an entry comment back through System.IO.Compression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using MivoTix.Compression;
using Xunit;
using SIC = System.IO.Compression;

namespace MivoTix.Compression.Tests
{
  /// <summary>
  /// One test for each job the library offers, as the README lists them.
  /// </summary>
  public class JobTests : ScratchTest
  {
    [Fact]
    public void Job1_CreateArchiveAndAddFiles()
    {
      // 500 repeats of an 18-character phrase give 9000 highly compressible bytes; b.txt holds
      // three bytes.
      string a = Write("in/a.txt", string.Concat(Enumerable.Repeat("compressible text ", 500)));
      string b = Write("in/b.txt", "bee");
      // Every level, None included, must round-trip, and each level writes its own archive file.
      foreach (CompressionLevel level in Enum.GetValues<CompressionLevel>())
      {
        string zipPath = PathOf(level + ".zip");
        using (var zip = new ZipArchive(zipPath, FileMode.Create))
          zip.Add(a, level);
        // OpenOrCreate on an existing archive adds to it; b.txt takes DefaultCompressionLevel
        // because no level is passed.
        using (var zip = new ZipArchive(zipPath, FileMode.OpenOrCreate))
        {
          zip.DefaultCompressionLevel = level;
          zip.Add(new[] { b });
        }

        Assert.Equal(new Dictionary<string, string> { ["a.txt"] = File.ReadAllText(a), ["b.txt"] = "bee" }, ReadBack(zipPath));
        using (var zip = new ZipArchive(zipPath, FileMode.Open))
        {
          ZipEntry entry = zip.Entries[0];
          // None is stored and every other level deflated; the level itself must be read back from
          // the entry's flag bits.
          Assert.Equal(level == CompressionLevel.None ? ZipCompressionMethod.Store : ZipCompressionMethod.Deflate, entry.CompressionMethod);
          Assert.Equal(level, entry.CompressionLevel);
        }
      }
      // A missing source file throws FileNotFoundException, and its message names the full path.
      using (var zip = new ZipArchive(PathOf("none.zip"), FileMode.Create))
        Assert.Equal($"Could not find file '{PathOf("nothere.txt")}'.", Assert.Throws<FileNotFoundException>(() => zip.Add(PathOf("nothere.txt"))).Message);
    }

    [Fact]
    public void Job2_AddFolderTree()
    {
      string data = MakeTree();
      var filtered = new List<string>();
      using var zip = new ZipArchive(PathOf("tree.zip"), FileMode.Create);
      // Filter reports each folder it enters by full path, here data and data/sub, and no files.
      zip.Filter += (sender, e) => filtered.Add(e.DirectoryName);
      zip.Add(data, true);

      // Names are relative to the folder's parent, and folders end in '/'. Ordinal sorting makes
      // the comparison independent of add order.
      Assert.Equal(new[] { "data/", "data/a.txt", "data/sub/", "data/sub/b.txt", "data/sub/c.log" }, Names(zip).OrderBy(n => n, StringComparer.Ordinal));
      Assert.Equal(new[] { data, Path.Combine(data, "sub") }, filtered.OrderBy(n => n));
    }

    [Fact]
    public void Job3_OpenAndListArchive()
    {
      string zipPath = MakeArchive();
      byte[] b = File.ReadAllBytes(PathOf("data/sub/b.txt"));
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        ZipEntry entry = zip.Entries[zip.Entries.IndexOf("data/sub/b.txt")];
        Assert.Equal(b.Length, entry.UncompressedSize);
        // b.txt must shrink to under a tenth of its size, which also puts CompressRatio between 90
        // and 100.
        Assert.True(entry.CompressedSize < b.Length / 10);
        Assert.Equal(new CRC32(b).Checksum, entry.CRC32);
        Assert.InRange(entry.CompressRatio, 90f, 100f);
        // DOS times have two-second steps, so the stored time may lie up to two seconds before the
        // file's.
        Assert.InRange(entry.LastModifiedDateTime, File.GetLastWriteTime(PathOf("data/sub/b.txt")).AddSeconds(-2), DateTime.Now);
        Assert.False(entry.IsDirectory);
        Assert.Equal("", entry.Comment);
        Assert.Equal(ZipCompressionMethod.Deflate, entry.CompressionMethod);
        Assert.True(zip.Entries[zip.Entries.IndexOf("data/sub/")].IsDirectory);
      }
      // An archive opened from a read-only stream lists the same five entries.
      using (var stream = File.OpenRead(zipPath))
      using (var zip = new ZipArchive(stream))
        Assert.Equal(5, zip.Entries.Count);
    }

    [Fact]
    public void Job4_Extract()
    {
      using var zip = new ZipArchive(MakeArchive(), FileMode.Open);
      // BuildTree keeps each entry's folder path under the destination.
      zip.BuildTree = true;
      zip.ExtractTo(PathOf("all"));
      zip.ExtractTo(PathOf("one"), "data/a.txt");
      // A folder name with true extracts the folder and everything under it.
      zip.ExtractTo(PathOf("sub"), "data/sub/", true);
      zip.Entries.ExtractTo(zip.Entries[zip.Entries.IndexOf("data/sub/c.log")], PathOf("coll"));

      foreach (string file in new[] { "data/a.txt", "data/sub/b.txt", "data/sub/c.log" })
        Assert.Equal(File.ReadAllText(PathOf(file)), File.ReadAllText(PathOf("all/" + file)));
      Assert.Equal("alpha", File.ReadAllText(PathOf("one/data/a.txt")));
      Assert.True(File.Exists(PathOf("sub/data/sub/b.txt")) && File.Exists(PathOf("sub/data/sub/c.log")));
      // The single-entry and folder extractions must write nothing beyond what they name.
      Assert.False(Directory.Exists(PathOf("one/data/sub")) || File.Exists(PathOf("sub/data/a.txt")));
      Assert.Equal("charlie", File.ReadAllText(PathOf("coll/data/sub/c.log")));
    }

    [Fact]
    public void Job5_TestIntegrity()
    {
      string zipPath = MakeArchive();
      long dataStart;
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        Assert.True(zip.Test());
        Assert.True(zip.Test("data/sub/b.txt"));
        ZipEntry entry = zip.Entries[zip.Entries.IndexOf("data/sub/b.txt")];
        Assert.True(zip.Entries.Test(entry));
        // A local header is 30 fixed bytes followed by the file name, so with no extra field the
        // compressed data starts here.
        dataStart = entry.ArchiveFileOffset + 30 + entry.FileName.Length;
      }

      byte[] bytes = File.ReadAllBytes(zipPath);
      // Changing one byte inside b.txt's compressed data must make Test fail and raise Fail for
      // that entry alone.
      bytes[dataStart + 20] ^= 0x55;
      File.WriteAllBytes(zipPath, bytes);
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        var failed = new List<string>();
        zip.Fail += (sender, e) => failed.Add(e.Entry.FileName);
        Assert.False(zip.Test());
        Assert.Equal(new[] { "data/sub/b.txt" }, failed);
      }
    }

    [Fact]
    public void Job6_RemoveEntries()
    {
      string zipPath = PathOf("r.zip");
      // Seven small files, f0 to f6, are added before the folder tree.
      string[] files = Enumerable.Range(0, 7).Select(i => Write("in/f" + i + ".txt", "file " + i)).ToArray();
      using (var zip = new ZipArchive(zipPath, FileMode.Create))
      {
        zip.Add(files);
        zip.Add(MakeTree(), true);
        List<string> names = Names(zip);
        zip.Remove(names[0]);
        // A run of neighbours and one entry apart.
        zip.Remove(new[] { names[1], names[2], names[4] });
        // With true, removing "data/" takes the folder and every entry under it.
        zip.Remove("data/", true);
        zip.Entries.Remove(zip.Entries[0]);
        // After the four removals only names[5] and names[6] remain, and Test must still find
        // sound data in the shrunk archive.
        Assert.Equal(new[] { names[5], names[6] }, Names(zip));
        Assert.True(zip.Test());
      }
      // The two survivors hold f0 and f1, and a dictionary compare ignores their order.
      Assert.Equal(new Dictionary<string, string> { ["f1.txt"] = "file 1", ["f0.txt"] = "file 0" }, ReadBack(zipPath));

      // A folder named after one of its own subfolders.
      using (var zip = new ZipArchive(MakeArchive(), FileMode.Open))
      {
        // One call naming both a folder and its parent must still leave the archive empty,
        // although the second name already covers the first.
        zip.Remove(new[] { "data/sub/", "data/" }, true);
        Assert.Empty(Names(zip));
      }

      // Remove sorts by local header offset; these two lie 3 GB apart in a sparse file.
      using (var far = new FileStream(PathOf("far.bin"), FileMode.Create))
      {
        byte[] bytes = File.ReadAllBytes(zipPath);
        far.Write(bytes);
        // 3L << 30 is 3,221,225,472, above int.MaxValue, so the comparer must order offsets whose
        // difference an int cannot hold.
        far.Position = 3L << 30;
        far.Write(bytes);
        far.Position = 0;
        // Each ZipEntry reads the local header at the stream's position and takes that position as
        // its offset.
        var first = new ZipEntry(far);
        far.Position = 3L << 30;
        var last = new ZipEntry(far);
        var comparer = new ZipEntryLocalFileHeaderComparer();
        Assert.True(comparer.Compare(first, last) < 0 && comparer.Compare(last, first) > 0);
      }
    }

    [Fact]
    public void Job7_Comments()
    {
      string zipPath = MakeArchive();
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        // Both comments are set on an open archive, and the second open reads them back, so they
        // must be written by the time the first archive closes.
        zip.Comment = "archive note";
        zip.Entries[zip.Entries.IndexOf("data/a.txt")].Comment = "entry note";
      }
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        Assert.Equal("archive note", zip.Comment);
        Assert.Equal("entry note", zip.Entries[zip.Entries.IndexOf("data/a.txt")].Comment);
      }
      // A different zip reader must find the same entry comment.
      using (var other = SIC.ZipFile.OpenRead(zipPath))
        Assert.Equal("entry note", other.GetEntry("data/a.txt").Comment);
    }

    [Fact]
    public void Job8_ProgressCancelAndFailThrow()
    {
      string[] files = Enumerable.Range(0, 3).Select(i => Write("in/p" + i + ".txt", "p" + i)).ToArray();
      string zipPath = PathOf("p.zip");
      using (var zip = new ZipArchive(zipPath, FileMode.Create))
      {
        var seen = new List<int>();
        // Setting Cancel at the second report stops the add there, so the third file is never
        // reported and only two entries are kept.
        zip.Progress += (sender, e) => { seen.Add(e.Current); e.Cancel = e.Current == 2; };
        zip.Add(files);
        Assert.Equal(new[] { 1, 2 }, seen);
        Assert.Equal(2, zip.Entries.Count);
      }
      // The cancelled add still saves the two entries it made.
      Assert.Equal(2, ReadBack(zipPath).Count);

      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        zip.Fail += (sender, e) => e.ThrowException = true;
        // Extracting into the missing folder fails on the first entry, and with ThrowException set
        // the ZipException carries that entry.
        var error = Assert.Throws<ZipException>(() => zip.ExtractTo(PathOf("missing/dest")));
        Assert.Same(zip.Entries[0], error.Entry);
      }

      // An add that throws from Fail still leaves a readable archive: q1 is added, then q0 is
      // emptied under it.
      string[] more = Enumerable.Range(0, 2).Select(i => Write("in/q" + i + ".txt", string.Concat(Enumerable.Range(0, 20).Select(_ => Guid.NewGuid())))).ToArray();
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        zip.Progress += (sender, e) => File.WriteAllText(more[0], "");
        zip.Fail += (sender, e) => e.ThrowException = true;
        Assert.Throws<ZipException>(() => zip.Add(more));
      }
      // The earlier entries and q1 survive the thrown add, and q0 does not appear.
      Assert.Equal(new[] { "p1.txt", "p2.txt", "q1.txt" }, ReadBack(zipPath).Keys.Order());
    }

    [Fact]
    public void Job9_ReadEntryHeaderFromStream()
    {
      string zipPath = MakeArchive();
      long offset;
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
        offset = zip.Entries[zip.Entries.IndexOf("data/a.txt")].ArchiveFileOffset;

      using var stream = File.OpenRead(zipPath);
      stream.Position = offset;
      // ZipEntry(Stream) reads the local header at the current position and records that position
      // as ArchiveFileOffset.
      var entry = new ZipEntry(stream);
      Assert.Equal("data/a.txt", entry.FileName);
      // a.txt holds "alpha", five ASCII bytes.
      Assert.Equal(5, entry.UncompressedSize);
      Assert.Equal(new CRC32(Encoding.ASCII.GetBytes("alpha")).Checksum, entry.CRC32);
      Assert.Equal(offset, entry.ArchiveFileOffset);

      // Info-ZIP's data descriptor follows the compressed data.
      using var infozip = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "infozip.zip"));
      var described = new ZipEntry(infozip);
      // The entry must report the CRC and the sizes the descriptor records: 22 compressed bytes
      // and 20 uncompressed bytes.
      Assert.Equal((0x7B9B5C68u, 22L, 20L), (described.CRC32, described.CompressedSize, described.UncompressedSize));
    }

    [Fact]
    public void Job10_Checksums()
    {
      byte[] digits = Encoding.ASCII.GetBytes("123456789");
      byte[] wiki = Encoding.ASCII.GetBytes("Wikipedia");
      // 0xCBF43926 is the standard CRC-32 check value of "123456789", and 0x11E60398 the common
      // Adler-32 example for "Wikipedia".
      Assert.Equal(0xCBF43926u, new CRC32(digits).Checksum);
      Assert.Equal(0x11E60398u, new Adler32(wiki).Checksum);

      foreach (var (checksum, data, expected) in new (IChecksum, byte[], uint)[] { (new CRC32(), digits, 0xCBF43926u), (new Adler32(), wiki, 0x11E60398u) })
      {
        // Summing the first 4 bytes and then the rest must equal a single pass, and Update returns
        // the running value.
        checksum.Update(data, 0, 4);
        Assert.Equal(expected, checksum.Update(data, 4, data.Length - 4));
        // After Reset, a fresh pass over the whole buffer gives the same value again.
        checksum.Reset();
        checksum.Update(data);
        Assert.Equal(expected, checksum.Checksum);
      }
    }

    [Fact]
    public void Job11_StreamCompression()
    {
      // i * 7919 mod 1000 runs through 0 to 999 once in each block of 1000, so the text is 40 ×
      // 2890 = 115,600 bytes, more than one 64 KiB ZStream buffer.
      byte[] data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 40000).Select(i => (i * 7919 % 1000).ToString())));
      foreach (CompressionLevel level in Enum.GetValues<CompressionLevel>())
      {
        var written = new CRC32();
        var packed = new MemoryStream();
        // windowBits −15 selects raw deflate, with no zlib header or trailer, and the decompressor
        // uses the same value.
        using (var compressor = new ZStream(packed, CompressionMode.Compress, level, CompressionStrategy.DefaultStrategy, -15, written))
        {
          compressor.Write(data, 0, data.Length);
          // Close finishes the deflate data before its length is compared.
          compressor.Close();
          Assert.Equal(packed.Length, compressor.CompressedLength);
        }
        // Only level None passes the bytes through, so only then are the lengths equal.
        Assert.Equal(level == CompressionLevel.None, packed.Length == data.Length);

        var read = new Adler32();
        var unpacked = new MemoryStream();
        packed.Position = 0;
        // The same level is passed, so level None also reads the bytes through unchanged.
        using (var decompressor = new ZStream(packed, CompressionMode.Decompress, level, CompressionStrategy.DefaultStrategy, -15, read))
          decompressor.CopyTo(unpacked);
        Assert.Equal(data, unpacked.ToArray());
        // Both checksums see uncompressed bytes: the CRC when writing and the Adler-32 when
        // reading.
        Assert.Equal(new CRC32(data).Checksum, written.Checksum);
        Assert.Equal(new Adler32(data).Checksum, read.Checksum);
      }
    }

    [Fact]
    public void Job12_ZLibVersionAndZException()
    {
      // ZLib.Version must begin with a dotted three-part number.
      Assert.Matches(@"^\d+\.\d+\.\d+", ZLib.Version);

      var error = new ZException("inflate failed", -3);
      // The message gains a description of code −3, zlib's Z_DATA_ERROR.
      Assert.Equal("inflate failed The compressed data is damaged.", error.Message);

      var info = new SerializationInfo(typeof(ZException), new FormatterConverter());
      error.GetObjectData(info, new StreamingContext());
      // The serialization constructor is non-public, so it is reached through reflection, and the
      // restored message must match the original.
      var restored = (ZException)typeof(ZException)
        .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(SerializationInfo), typeof(StreamingContext) })
        .Invoke(new object[] { info, new StreamingContext() });
      Assert.Equal(error.Message, restored.Message);
    }
  }
}
