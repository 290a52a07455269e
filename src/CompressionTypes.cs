namespace MivoTix.Compression
{
  public enum CompressionMode
  {
    Compress,
    Decompress
  }

  /// <summary>
  /// zlib's strategy values, handed to deflateInit2_ unchanged.
  /// </summary>
  public enum CompressionStrategy
  {
    DefaultStrategy = 0,
    Filtered = 1
  }

  /// <summary>
  /// The values are the zlib levels handed to deflate; None stores the bytes unchanged.
  /// </summary>
  public enum CompressionLevel
  {
    None = 0,
    Lowest = 1,
    Low = 3,
    Normal = 6,
    Best = 9
  }
}
