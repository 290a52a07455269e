// The library's start: a small command-line zip tool over MivoTix.Compression.
using System;
using System.IO;
using System.Linq;
using MivoTix.Compression;

const string usage = "usage: example add ARCHIVE PATH... | list ARCHIVE | test ARCHIVE | extract ARCHIVE DEST | remove ARCHIVE NAME...";
string command = args.Length > 0 ? args[0] : "";
// list and test take the archive alone, add and remove need at least one path or name after it,
// and extract takes exactly an archive and a destination; "add a.zip", with two arguments, prints
// usage.
bool known = (command == "list" || command == "test") ? args.Length == 2
  : (command == "add" || command == "remove") ? args.Length >= 3
  : command == "extract" && args.Length == 3;
if (!known)
{
  Console.Error.WriteLine(usage);
  // Exit code 2 marks bad usage, while failures return 1.
  return 2;
}

try
{
  using ZipArchive zip = new ZipArchive(args[1], command == "add" ? FileMode.OpenOrCreate : FileMode.Open);
  // Any failure on an entry ends the command with its message.
  zip.Fail += (sender, e) => e.ThrowException = true;
  switch (command)
  {
    case "add":
      zip.Add(args.Skip(2).ToArray(), true);
      break;
    case "list":
      foreach (ZipEntry entry in zip.Entries)
        Console.WriteLine($"{entry.FileName}\t{entry.UncompressedSize}\t{entry.CompressedSize}\t{entry.CompressRatio:F1}%\t{entry.CRC32:X8}\t{entry.LastModifiedDateTime:yyyy-MM-dd HH:mm:ss}");
      break;
    case "test":
      bool sound = zip.Test();
      Console.WriteLine(sound ? "OK" : "FAILED");
      return sound ? 0 : 1;
    case "extract":
      // The destination is created first, and BuildTree keeps each entry's folder path under it.
      Directory.CreateDirectory(args[2]);
      zip.BuildTree = true;
      zip.ExtractTo(args[2]);
      break;
    case "remove":
      zip.Remove(args.Skip(2).ToArray());
      break;
  }
  return 0;
}
catch (Exception e)
{
  // A wrapped failure reports its inner exception's message.
  Console.Error.WriteLine("error: " + (e.InnerException ?? e).Message);
  return 1;
}
