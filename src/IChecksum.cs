namespace MivoTix.Compression
{
  /// <summary>
  /// A running checksum that is fed in pieces; Checksum holds the value over all bytes so far.
  /// </summary>
  public interface IChecksum
  {
    uint Checksum { get; }

    uint Update(byte[] buffer, int offset, int count);

    uint Update(byte[] buffer);

    void Reset();
  }
}
