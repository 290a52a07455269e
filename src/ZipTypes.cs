/*
 * Public enums and delegates of the zip API: the method codes as written in entry headers,
 * encryption and recovery choices, the path storage choice, and the handler types for the
 * progress, filter and fail events.
 */
namespace MivoTix.Compression
{
  /// <summary>
  /// The zip method codes.
  /// </summary>
  public enum ZipCompressionMethod
  {
    Store = 0,
    Deflate = 8
  }

  public enum ZipFileEncryption
  {
    None,
    Weak,
    Strong
  }

  public enum ZipRecoveryAction
  {
    Abort,
    Ignore,
    Retry
  }

  public enum ZipStoreFilePath
  {
    StoreRelativePath
  }

  public delegate void ZipProgressEventHandler(object sender, ZipProgressEventArgs e);

  public delegate void ZipFilterEventHandler(object sender, ZipFilterEventArgs e);

  public delegate void ZipFailEventHandler(object sender, ZipFailEventArgs e);
}
