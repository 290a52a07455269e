using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MivoTix.Compression;
using SIC = System.IO.Compression;

namespace MivoTix.Compression.Tests
{
  /// <summary>
  /// A temporary folder per test, with a small tree: data/a.txt, data/sub/b.txt, data/sub/c.log.
  /// </summary>
  public abstract class ScratchTest : IDisposable
  {
    protected readonly string Root = Directory.CreateTempSubdirectory("mivotix-").FullName;

    protected string PathOf(string relative) => Path.Combine(Root, relative);

    protected string Write(string relative, string text)
    {
      string path = PathOf(relative);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, text);
      return path;
    }

    protected string MakeTree()
    {
      Write("data/a.txt", "alpha");
      Write("data/sub/b.txt", string.Concat(Enumerable.Repeat("bravo line\n", 2000)));
      Write("data/sub/c.log", "charlie");
      return PathOf("data");
    }

    /// <summary>
    /// An archive of the tree, made by this library with Add(folder, true).
    /// </summary>
    protected string MakeArchive(string name = "tree.zip")
    {
      string zipPath = PathOf(name);
      using (var zip = new ZipArchive(zipPath, FileMode.Create))
        zip.Add(MakeTree(), true);
      return zipPath;
    }

    protected static List<string> Names(ZipArchive zip) => zip.Entries.Cast<ZipEntry>().Select(e => e.FileName).ToList();

    /// <summary>
    /// Reads every file entry back with System.IO.Compression, another tool's reader.
    /// </summary>
    protected static Dictionary<string, string> ReadBack(string zipPath)
    {
      using var zip = SIC.ZipFile.OpenRead(zipPath);
      return zip.Entries.Where(e => !e.FullName.EndsWith("/"))
        .ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    protected static Exception Innermost(Exception e)
    {
      while (e.InnerException != null)
        e = e.InnerException;
      return e;
    }

    public void Dispose() => Directory.Delete(Root, true);
  }
}
