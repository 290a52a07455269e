/*
 * Tests ZipArchive's rules and error paths, each in a fresh scratch folder from ScratchTest:
 * filtered and cancelled adds, refused extractions, damaged or foreign archives, DOS time
 * clamping, use after Close, and ZStream's inflate errors. Most tests build an archive with the
 * library or with System.IO.Compression, then reopen it and check entry names, files on disk or
 * the errors reported. Fail handlers gather what went wrong and set RecoveryAction, so a single
 * pass can show every refusal in entry order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MivoTix.Compression;
using Xunit;
using SIC = System.IO.Compression;

namespace MivoTix.Compression.Tests
{
  /// <summary>
  /// The rules, branches and error paths that the jobs rest on.
  /// </summary>
  public class RuleTests : ScratchTest
  {
    [Fact]
    public void FolderFiltersStoreDirectoriesAndNonRecursiveAdd()
    {
      string data = MakeTree();
      using var zip = new ZipArchive(PathOf("f.zip"), FileMode.Create);
      zip.StoreDirectories = false;
      // Path.PathSeparator joins the include patterns, and "b*" then drops data/sub/b.txt.
      zip.IncludeFilter = "*.txt" + Path.PathSeparator + "*.log";
      zip.ExcludeFilter = "b*";
      // The recursive add keeps the folder's own name as the prefix, and with StoreDirectories off
      // no "data/" or "data/sub/" entries appear.
      zip.Add(data, CompressionLevel.None, true);
      Assert.Equal(new[] { "data/a.txt", "data/sub/c.log" }, Names(zip).OrderBy(n => n, StringComparer.Ordinal));
      Assert.All(zip.Entries.Cast<ZipEntry>(), e => Assert.Equal(ZipCompressionMethod.Store, e.CompressionMethod));

      zip.IncludeFilter = "";
      zip.ExcludeFilter = "";
      // With the filters cleared, b.txt is added this time, under the prefix "sub/", and the
      // earlier entries stay in the archive.
      zip.Add(Path.Combine(data, "sub"), false);
      Assert.Equal(new[] { "data/a.txt", "data/sub/c.log", "sub/b.txt", "sub/c.log" }, Names(zip).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void FilterCancelAddsNothing()
    {
      string data = MakeTree();
      using var zip = new ZipArchive(PathOf("c.zip"), FileMode.Create);
      zip.Filter += (sender, e) => e.Cancel = true;
      // A cancelled add reports -1 and leaves no entries.
      Assert.Equal(-1, zip.Add(data, true));
      Assert.Equal(0, zip.Entries.Count);
    }

    [Fact]
    public void ExtractRefusesMissingFolderExistingFileAndEscapingNames()
    {
      string zipPath = PathOf("x.zip");
      // System.IO.Compression writes names that ZipArchive then has to refuse, two of which climb
      // out of the target folder.
      using (var other = SIC.ZipFile.Open(zipPath, SIC.ZipArchiveMode.Create))
        foreach (string name in new[] { "../x.txt", "../OUT/y.txt", "sub/z.txt", "w.txt" })
          using (var writer = new StreamWriter(other.CreateEntry(name).Open()))
            writer.Write(name);
      Directory.CreateDirectory(PathOf("out"));
      Write("out/w.txt", "keep");

      using var zip = new ZipArchive(zipPath, FileMode.Open);
      var failed = new List<string>();
      zip.Fail += (sender, e) => { failed.Add(e.Entry.FileName); e.RecoveryAction = ZipRecoveryAction.Ignore; };
      zip.ExtractTo(PathOf("out"));
      // In the first pass all four fail: two escape the target, sub/z.txt needs out/sub, which
      // isn't built while BuildTree is off, and w.txt already exists while OverwriteExisting is
      // off.
      Assert.Equal(new[] { "../x.txt", "../OUT/y.txt", "sub/z.txt", "w.txt" }, failed);
      Assert.False(File.Exists(PathOf("x.txt")) || Directory.Exists(PathOf("OUT")) || Directory.Exists(PathOf("out/sub")));
      Assert.Equal("keep", File.ReadAllText(PathOf("out/w.txt")));

      failed.Clear();
      zip.BuildTree = true;
      zip.OverwriteExisting = true;
      zip.ExtractTo(PathOf("out"));
      // Once folders are built and files overwritten, only the two escaping names still fail.
      Assert.Equal(new[] { "../x.txt", "../OUT/y.txt" }, failed);
      Assert.Equal("w.txt", File.ReadAllText(PathOf("out/w.txt")));
      Assert.Equal("sub/z.txt", File.ReadAllText(PathOf("out/sub/z.txt")));
    }

    [Fact]
    public void DamagedStoredAndDeflatedDataFailTestAndExtract()
    {
      string zipPath = PathOf("d.zip");
      string a = Write("in/a.txt", string.Concat(Enumerable.Repeat("stored data ", 100)));
      string b = Write("in/b.txt", string.Concat(Enumerable.Repeat("deflated data ", 100)));
      using (var zip = new ZipArchive(zipPath, FileMode.Create))
      {
        zip.Add(a, CompressionLevel.None);
        zip.Add(b, CompressionLevel.Best);
      }
      byte[] bytes = File.ReadAllBytes(zipPath);
      // Local headers of 30 bytes and 5 for each name, and 1200 stored bytes.
      bytes[30 + 5 + 600] ^= 0x01;
      // The second entry's data starts at 2 * (30 + 5) + 1200 = 1270, so all bits of its first
      // deflated byte are flipped.
      bytes[2 * (30 + 5) + 1200] ^= 0xFF;
      File.WriteAllBytes(zipPath, bytes);

      using var zip2 = new ZipArchive(zipPath, FileMode.Open);
      var errors = new List<Exception>();
      zip2.Fail += (sender, e) => { errors.Add(Innermost(e.Exception)); e.RecoveryAction = ZipRecoveryAction.Ignore; };
      // Test reports both entries through Fail: a bad CRC for the stored one, and an inflate error
      // for the deflated one.
      Assert.False(zip2.Test());
      zip2.BuildTree = true;
      // Extracting a.txt alone adds a third error, so the bad CRC is also caught on extraction.
      zip2.ExtractTo(PathOf("out"), "a.txt");
      Assert.Equal(3, errors.Count);
      Assert.IsType<ZipBadCrc32Exception>(errors[0]);
      Assert.IsType<ZException>(errors[1]);
      Assert.IsType<ZipBadCrc32Exception>(errors[2]);
    }

    [Fact]
    public void FailAbortIgnoreAndRetry()
    {
      string[] files = Enumerable.Range(0, 3).Select(i => Write("in/x" + i + ".txt", "new " + i)).ToArray();
      using var zip = new ZipArchive(PathOf("e.zip"), FileMode.Create);
      zip.Add(files);
      // Every target already holds "old", so each extraction collides until overwriting is on.
      foreach (string file in files)
        Write("out/" + Path.GetFileName(file), "old");

      foreach (ZipRecoveryAction action in new[] { ZipRecoveryAction.Abort, ZipRecoveryAction.Ignore, ZipRecoveryAction.Retry })
      {
        int fails = 0, progress = 0;
        // Abort stops at the first collision with no progress. Ignore skips all 3 and still
        // reports progress for each. Retry turns OverwriteExisting on, so the retried entry and
        // the two after it succeed after a single failure.
        ZipFailEventHandler onFail = (sender, e) =>
        {
          fails++;
          e.RecoveryAction = action;
          zip.OverwriteExisting = action == ZipRecoveryAction.Retry;
        };
        zip.Fail += onFail;
        // A new handler is added on each pass, but each one counts into its own pass's local, so
        // every count covers one pass only.
        zip.Progress += (sender, e) => progress++;
        zip.ExtractTo(PathOf("out"));
        zip.Fail -= onFail;
        Assert.Equal(action == ZipRecoveryAction.Ignore ? 3 : 1, fails);
        Assert.Equal(action == ZipRecoveryAction.Abort ? 0 : 3, progress);
      }
      // The Retry pass was the last, so every output file now holds the new text.
      Assert.All(files, f => Assert.Equal(File.ReadAllText(f), File.ReadAllText(PathOf("out/" + Path.GetFileName(f)))));
    }

    [Fact]
    public void EmptyArchiveKeepsItsComment()
    {
      string zipPath = PathOf("empty.zip");
      using (var zip = new ZipArchive(zipPath, FileMode.Create))
      {
        zip.Comment = "first";
        zip.Comment = "second";
      }
      // An empty archive is only the 22-byte end record plus the 6 bytes of "second", which shows
      // that the later comment replaced the first one.
      Assert.Equal(22 + 6, new FileInfo(zipPath).Length);
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        Assert.Equal("second", zip.Comment);
        Assert.Equal(0, zip.Entries.Count);
      }
    }

    [Fact]
    public void LocalEntriesWithoutCentralDirectory()
    {
      string zipPath = MakeArchive();
      byte[] bytes = File.ReadAllBytes(zipPath);
      // The last 6 bytes of the end record are the central directory's offset and a 2-byte comment
      // length, so with no comment this reads the offset.
      int directory = BitConverter.ToInt32(bytes, bytes.Length - 6);
      // Cutting the stream there forces the reader to find entries from the local headers alone.
      var stream = new MemoryStream(bytes, 0, directory);

      using var zip = new ZipArchive(stream);
      // MakeArchive stores directories, so the two folder entries come back too.
      Assert.Equal(new[] { "data/", "data/a.txt", "data/sub/", "data/sub/b.txt", "data/sub/c.log" }, Names(zip).OrderBy(n => n, StringComparer.Ordinal));
      Assert.True(zip.Test());
    }

    [Fact]
    public void NonArchiveIsRefusedAndLeftUnchanged()
    {
      string text = Write("notes.txt", "just some text, not a zip archive");
      // The constructor wraps the cause in a second ZipException.
      var error = Assert.Throws<ZipException>(() => new ZipArchive(text, FileMode.Open));
      Assert.IsType<ZipException>(error.InnerException);
      Assert.Equal("just some text, not a zip archive", File.ReadAllText(text));
    }

    [Fact]
    public void ForeignArchivesStoredDeflatedAndInfoZip()
    {
      string zipPath = PathOf("sic.zip");
      using (var other = SIC.ZipFile.Open(zipPath, SIC.ZipArchiveMode.Create))
      {
        other.CreateEntry("dir/");
        using (var writer = new StreamWriter(other.CreateEntry("dir/stored.txt", SIC.CompressionLevel.NoCompression).Open()))
          writer.Write("stored text");
        using (var writer = new StreamWriter(other.CreateEntry("deflated.txt", SIC.CompressionLevel.Optimal).Open()))
          writer.Write(string.Concat(Enumerable.Repeat("deflated text ", 50)));
      }
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        // An empty "dir/" entry and a NoCompression entry are both read as Store.
        Assert.Equal(new[] { ZipCompressionMethod.Store, ZipCompressionMethod.Store, ZipCompressionMethod.Deflate },
          zip.Entries.Cast<ZipEntry>().Select(e => e.CompressionMethod));
        Assert.True(zip.Entries[0].IsDirectory);
        zip.BuildTree = true;
        zip.ExtractTo(PathOf("sic"));
      }
      Assert.Equal("stored text", File.ReadAllText(PathOf("sic/dir/stored.txt")));
      // 50 repeats of the 14-character text give 700 characters.
      Assert.Equal(700, File.ReadAllText(PathOf("sic/deflated.txt")).Length);

      // Written by Info-ZIP's zip to a pipe: data descriptors, and local extra fields that differ
      // from the central ones.
      using (var zip = new ZipArchive(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "infozip.zip"))))
      {
        Assert.All(zip.Entries.Cast<ZipEntry>(), e => Assert.True(e.HasDataDescriptor));
        Assert.True(zip.Test());
        zip.BuildTree = true;
        zip.ExtractTo(PathOf("info"));
      }
      Assert.Equal("hello from info-zip\n", File.ReadAllText(PathOf("info/data/a.txt")));
      Assert.Equal(300, File.ReadAllLines(PathOf("info/data/sub/b.txt")).Length);
      // DOS times keep only even seconds, so the expected time has an even second.
      Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 10), File.GetLastWriteTime(PathOf("info/data/a.txt")));
    }

    [Fact]
    public void DosDateAndTimeRoundTripAndClamp()
    {
      string recent = Write("in/recent.txt", "r");
      string old = Write("in/old.txt", "o");
      File.SetLastWriteTime(recent, new DateTime(2001, 2, 3, 4, 5, 6));
      // 1975 lies before 1980, the first year a DOS date can hold.
      File.SetLastWriteTime(old, new DateTime(1975, 6, 7, 8, 9, 10));
      string zipPath = PathOf("t.zip");
      using (var zip = new ZipArchive(zipPath, FileMode.Create))
        zip.Add(new[] { recent, old });
      using (var zip = new ZipArchive(zipPath, FileMode.Open))
      {
        Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), zip.Entries[zip.Entries.IndexOf("recent.txt")].LastModifiedDateTime);
        // Only the year is raised to 1980; the month, day and time are kept.
        Assert.Equal(new DateTime(1980, 6, 7, 8, 9, 10), zip.Entries[zip.Entries.IndexOf("old.txt")].LastModifiedDateTime);
      }
    }

    [Fact]
    public void UseAfterCloseThrows()
    {
      var zip = new ZipArchive(MakeArchive(), FileMode.Open);
      zip.Close();
      // After Close, both a method and a property setter throw.
      Assert.Throws<ObjectDisposedException>(() => zip.Test());
      Assert.Throws<ObjectDisposedException>(() => zip.Comment = "late");
    }

    [Fact]
    public void ZStreamDamagedAndTruncatedDataThrowZException()
    {
      byte[] data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("zlib error path ", 1000)));
      var packed = new MemoryStream();
      // In zlib's convention, -15 means raw deflate with no zlib header, as in ZIP entries.
      using (var compressor = new ZStream(packed, CompressionMode.Compress, CompressionLevel.Normal, CompressionStrategy.DefaultStrategy, -15))
        compressor.Write(data, 0, data.Length);
      byte[] bytes = packed.ToArray();

      byte[] damaged = (byte[])bytes.Clone();
      // 0xFF sets the block type bits to 11, a reserved type that deflate rejects.
      damaged[0] = 0xFF;
      var error = Assert.Throws<ZException>(() => Inflate(damaged));
      Assert.EndsWith("The compressed data is damaged.", error.Message);
      // Half of the compressed stream ends before the final block.
      error = Assert.Throws<ZException>(() => Inflate(bytes.Take(bytes.Length / 2).ToArray()));
      Assert.EndsWith("The compressed data ends too soon.", error.Message);
    }

    /// <summary>
    /// Copying to Stream.Null inflates the whole stream, so any error surfaces as an exception.
    /// </summary>
    static void Inflate(byte[] bytes)
    {
      using var decompressor = new ZStream(new MemoryStream(bytes), CompressionMode.Decompress, CompressionLevel.Normal, CompressionStrategy.DefaultStrategy, -15);
      decompressor.CopyTo(Stream.Null);
    }
  }
}
