using System;

namespace MivoTix.Compression
{
  /// <summary>
  /// A date and time in the MS-DOS form of the zip headers: two seconds apart, years 1980 to 2107.
  /// </summary>
  internal struct DosDateTime
  {
    internal ushort Date;
    internal ushort Time;

    /// <summary>
    /// Years outside 1980-2107 are clamped to that range.
    /// </summary>
    internal DosDateTime(DateTime dateTime)
    {
      int year = Math.Min(Math.Max(dateTime.Year, 1980), 2107);
      Date = (ushort)(((year - 1980) << 9) | (dateTime.Month << 5) | dateTime.Day);
      Time = (ushort)((dateTime.Hour << 11) | (dateTime.Minute << 5) | (dateTime.Second / 2));
    }

    /// <summary>
    /// A zero or impossible date gives the first DOS date, 1980-01-01.
    /// </summary>
    internal static DateTime ToDateTime(ushort date, ushort time)
    {
      try
      {
        return new DateTime((date >> 9) + 1980, (date >> 5) & 0x0F, date & 0x1F,
          time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
      }
      catch (ArgumentOutOfRangeException)
      {
        return new DateTime(1980, 1, 1);
      }
    }
  }
}
