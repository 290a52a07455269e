using System;
using System.IO;

namespace MivoTix.Compression
{
    /// <summary>
    /// Represents an entry belonging to a Zip archive.
    /// </summary>
    public partial class ZipEntry
    {
        /// <summary>
        /// The file name of the entry.
        /// </summary>
        string _fileName;

        /// <summary>
        /// The file attributes of the entry.
        /// </summary>
        FileAttributes _fileAttributes;

        /// <summary>
        /// The fully qualified path of the entry.
        /// </summary>
        string _fullPath;

        /// <summary>
        /// The file comments of the entry.
        /// </summary>
        string _comment;

        /// <summary>
        /// The archive initialization flags.
        /// </summary>
        short _flags;

        /// <summary>
        /// The cyclical redundancy check checksum.
        /// </summary>
        uint _crc32;

        /// <summary>
        /// The disk number of the entry.
        /// </summary>
        int _diskNumber;

        /// <summary>
        /// The version needed to extract.
        /// </summary>
        short _versionNeeded;

        /// <summary>
        /// The uncompressed size of the entry.
        /// </summary>
        long _uncompressedSize;

        /// <summary>
        /// The compressed size of the entry.
        /// </summary>
        long _compressedSize;

        /// <summary>
        /// The offset of the local header.
        /// </summary>
        long _offsetLocalHeader;

        /// <summary>
        /// The entry last modified date and time.
        /// </summary>
        System.DateTime _lastModifiedDateTime;

        /// <summary>
        /// The header compression level.
        /// </summary>
        CompressionLevel _compressionLevel;

        /// <summary>
        /// The header compression method.
        /// </summary>
        ZipCompressionMethod _compressionMethod;

        /// <summary>
        /// The header encryption level.
        /// </summary>
        ZipFileEncryption _fileEncryption;

        /// <summary>
        /// The local header extra field contents.
        /// </summary>
        byte[] _extraField;

        /// <summary>
        /// The parent archive.
        /// </summary>
        ZipArchive _archive;

        /// <summary>
        /// The local file header.
        /// </summary>
        LocalFileHeader _localFileHeader;

        /// <summary>
        /// The data descriptor.
        /// </summary>
        DataDescriptor _dataDescriptor;

        /// <summary>
        /// Create a new instance of the ZipEntry class, using the information from
        /// a local file header.
        /// </summary>
        /// <param name="archive">Parent archive for this archive entry.</param>
        /// <param name="localHeader">Local header for this archive entry.</param>
        internal ZipEntry(ZipArchive archive, LocalFileHeader localHeader)
        {
            _archive = archive;
            _localFileHeader = localHeader;

            // Local header fields are copied first; the size and checksum they hold are zero when
            // bit 3 is set, and only the stream constructor replaces them from the data
            // descriptor.
            Initialize(_localFileHeader);
        }

        /// <summary>
        /// Create a new instance of the ZipEntry class, using the information from
        /// a central header.
        /// </summary>
        /// <param name="archive">Parent archive for this archive entry.</param>
        /// <param name="centralHeader">Central header for this archive entry.</param>
        internal ZipEntry(ZipArchive archive, CentralFileHeader centralHeader)
        {
            _archive = archive;
            Initialize(centralHeader);

            // The local header is rebuilt from the central header fields, so its length matches
            // what WriteLocalFileHeader would produce from this entry.
            _localFileHeader = this.GetLocalFileHeader();
        }

        /// <summary>
        /// Create a new instance of the ZipEntry class, using the the full path to the file.
        /// </summary>
        /// <param name="archive">An existing archive to update.</param>
        /// <param name="file">Fully qualified path of the file.</param>
        internal ZipEntry(ZipArchive archive, string file, CompressionLevel level)
        {
            _compressionLevel = level;
            _archive = archive;
            Initialize(file);

            Stream archiveStream = _archive.GetArchiveStream();
            if (null != archiveStream)
            {
                // A stream that cannot seek does not allow the local header to be rewritten after
                // compression, so bit 3 is set and the sizes and checksum go in a trailing data
                // descriptor.
                this.HasDataDescriptor = (archiveStream.CanSeek == false);
            }
        }

        /// <summary>
        /// Create a new instance of the ZipEntry class from a FileStream object.
        /// </summary>
        /// <param name="stream">An opened FileStream object.</param>
        public ZipEntry(Stream stream)
        {
            _archive = null;

            if (null == stream)
            {
                throw new ArgumentNullException("stream");
            }

            long position = stream.Position;
            LocalFileHeader localHeader = ReadLocalFileHeader(stream);
            // The header start is taken before the read, because reading the header moves the
            // stream past it.
            this._offsetLocalHeader = position;
            this._localFileHeader = localHeader;
            this.Initialize(localHeader);
            // The descriptor follows the compressed data, whose end the inflater finds. Stored data
            // marks no end, so there the descriptor is read right after the header, as for an
            // empty entry.
            if (true == this.HasDataDescriptor)
            {
                if (ZipCompressionMethod.Deflate == this._compressionMethod)
                {
                    ZStream inflater = new ZStream(stream, CompressionMode.Decompress, this._compressionLevel, CompressionStrategy.DefaultStrategy, -15);
                    inflater.CopyTo(Stream.Null);
                    stream.Seek(inflater.Position, SeekOrigin.Begin);
                    inflater.Close();
                }
                DataDescriptor dataDescriptor = ReadDataDescriptor(stream);
                this._crc32 = dataDescriptor.CRC32;
                this._compressedSize = dataDescriptor.CompressedSize;
                this._uncompressedSize = dataDescriptor.UncompressedSize;
            }
        }

        /// <summary>
        /// Create a new instance of the ZipEntry class, given the full path to the file.
        /// </summary>
        /// <param name="file">Fully qualified path of the file.</param>
        public ZipEntry(string file, CompressionLevel level)
        {
            _compressionLevel = level;
            _archive = null;
            Initialize(file);
        }

        /// <summary>
        /// Create a new instance of the ZipEntry class, given the full path to the file.
        /// </summary>
        /// <param name="file">Fully qualified path of the file.</param>
        public ZipEntry(string file)
        {
            _compressionLevel = CompressionLevel.Normal;
            _archive = null;
            Initialize(file);
        }

        /// <summary>
        /// Read the next local file header in an opened stream.
        /// </summary>
        /// <param name="stream">An opened stream.</param>
        /// <returns>A LocalFileHeader object.</returns>
        internal static LocalFileHeader ReadLocalFileHeader(Stream stream)
        {
            LocalFileHeader header = new LocalFileHeader();
            header.Read(stream);
            return header;
        }

        /// <summary>
        /// Read the next data descriptor in an opened stream.
        /// </summary>
        /// <param name="stream">An opened stream.</param>
        /// <returns>A DataDescriptor object.</returns>
        internal static DataDescriptor ReadDataDescriptor(Stream stream)
        {
            DataDescriptor dataDescriptor = new DataDescriptor();
            dataDescriptor.Read(stream);
            return dataDescriptor;
        }

        /// <summary>
        /// Set the parent archive associated with an archive entry.
        /// </summary>
        /// <param name="value">The new value for the parent archive.</param>
        internal void SetArchive(ZipArchive value)
        {
            _archive = value;
        }

        internal void SetArchiveFileOffset(long value)
        {
            _offsetLocalHeader = value;
        }

        /// <summary>
        /// Gets or sets the file name stored in the entry.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        /// <summary>
        /// Gets or sets the extra field data stored in the entry.
        /// </summary>
        public byte[] ExtraField
        {
            get { return _extraField; }
            set { _extraField = value; }
        }

        /// <summary>
        /// Gets or sets the comments stored in the entry.
        /// </summary>
        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                if (null != _archive)
                {
                    // A comment change rewrites the archive only when the entry belongs to one; a
                    // standalone entry just keeps the new value.
                    _archive.Update();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if the entry has a data descriptor, used for an archive
        /// stream that does not support seeking.
        /// </summary>
        public bool HasDataDescriptor
        {
            get
            {
                // Bit 3 of the general purpose flags marks the use of a data descriptor. For
                // example, flags 0x0008 return true and 0x0006 return false.
                return ((_flags >> 3) & 0x1) != 0;
            }
            set
            {
                if (value == true)
                {
                    _flags |= (0x1 << 3);
                }
                else
                {
                    _flags &= ~(0x1 << 3);
                }
            }
        }

        /// <summary>
        /// Gets the archive associated with this entry.
        /// </summary>
        public ZipArchive Archive
        {
            get { return (_archive); }
        }

        /// <summary>
        /// Gets the file attributes.
        /// </summary>
        public FileAttributes Attributes
        {
            get { return (_fileAttributes); }
        }

        /// <summary>
        /// Gets the cyclical redundancy check checksum of the file.
        /// </summary>
        public uint CRC32
        {
            get { return (_crc32); }
        }

        /// <summary>
        /// Gets the compressed size in bytes of the data stored in the entry.
        /// </summary>
        public long CompressedSize
        {
            get { return (_compressedSize); }
        }

        /// <summary>
        /// Gets the uncompressed size in bytes of the data associated with the entry.
        /// </summary>
        public long UncompressedSize
        {
            get { return (_uncompressedSize); }
        }

        /// <summary>
        /// Gets the initialization flags for the archive entry.
        /// </summary>
        public int Flags
        {
            get { return (_flags); }
        }

        /// <summary>
        /// Gets the disk number of the archive on which the entry is contained.
        /// </summary>
        public int DiskNumber
        {
            get { return (_diskNumber); }
        }

        /// <summary>
        /// Gets the offset of the local file header in bytes.
        /// </summary>
        public long ArchiveFileOffset
        {
            get { return (_offsetLocalHeader); }
        }

        /// <summary>
        /// Gets the total file size of the entry header and data within the archive.
        /// </summary>
        public long ArchiveFileSize
        {
            get
            {
                int dataDescriptorSize;
                if (this.HasDataDescriptor == true)
                {
                    dataDescriptorSize = DataDescriptor.DataDescriptorSize;
                }
                else
                {
                    dataDescriptorSize = 0;
                }
                // This is the byte span from the local header offset to the next entry. For
                // example, a 50 byte header, 1000 compressed bytes and a descriptor of 16 bytes
                // give 1066.
                return (_localFileHeader.LocalHeaderSize + this.CompressedSize + dataDescriptorSize);
            }
        }

        /// <summary>
        /// The compression level associated with an entry.
        /// </summary>
        public CompressionLevel CompressionLevel
        {
            get { return (_compressionLevel); }
        }

        /// <summary>
        /// The compression method associated with an entry.
        /// </summary>
        public ZipCompressionMethod CompressionMethod
        {
            get { return (_compressionMethod); }
        }

        /// <summary>
        /// The encryption method associated with an entry.
        /// </summary>
        public ZipFileEncryption Encryption
        {
            get { return (_fileEncryption); }
        }

        /// <summary>
        /// Gets the last modified date and time of the entry in the archive.
        /// </summary>
        public DateTime LastModifiedDateTime
        {
            get { return (_lastModifiedDateTime); }
        }

        /// <summary>
        /// The compression ratio (percentage difference in size between the uncompressed
        /// and compressed bytes).
        /// </summary>
        public float CompressRatio
        {
            get
            {
                // An empty entry returns 0 instead of dividing by zero. For example, 1000
                // uncompressed bytes stored as 250 give 75.
                if (_uncompressedSize > 0)
                {
                    // The result is negative when compressed data is larger than the input.
                    return (((_uncompressedSize - _compressedSize) * 100f) / _uncompressedSize);
                }
                return 0f;
            }
        }

        /// <summary>
        /// The fully qualified path of the entry.
        /// </summary>
        internal string FullPath
        {
            get { return (_fullPath); }
        }

        /// <summary>
        /// Get the header that is stored with the compressed bytes in the Zip file.
        /// </summary>
        /// <returns>A LocalFileHeader object.</returns>
        internal LocalFileHeader GetLocalFileHeader()
        {
            LocalFileHeader localHeader = new LocalFileHeader();

            DosDateTime dosDateTime;

            localHeader.VersionNeeded = (ushort)_versionNeeded;
            localHeader.Flags = (ushort)_flags;
            localHeader.CompressionMethod = (ushort)_compressionMethod;
            dosDateTime = new DosDateTime(_lastModifiedDateTime);
            localHeader.LastModFileTime = dosDateTime.Time;
            localHeader.LastModFileDate = dosDateTime.Date;
            // When a data descriptor is used, the checksum and sizes stay zero in the local
            // header, because they are not known until compression ends.
            localHeader.CRC32 = 0;
            localHeader.CompressedSize = 0;
            localHeader.UncompressedSize = 0;
            if (false == this.HasDataDescriptor)
            {
                localHeader.CRC32 = _crc32;
                // The casts to uint keep only the low 32 bits of sizes above 4 GB.
                localHeader.CompressedSize = (uint)_compressedSize;
                localHeader.UncompressedSize = (uint)_uncompressedSize;
            }
            localHeader.FileName = _fileName;
            localHeader.ExtraField = _extraField;

            return (localHeader);
        }

        /// <summary>
        /// Write the local member header.
        /// </summary>
        /// <param name="stream">Open output stream.</param>
        internal void WriteLocalFileHeader(Stream stream)
        {
            _localFileHeader = GetLocalFileHeader();
            _localFileHeader.Write(stream);
        }

        /// <summary>
        /// Get the data descriptor that follows the compressed bytes in the Zip file.
        /// </summary>
        /// <returns>A DataDescriptor object.</returns>
        internal DataDescriptor GetDataDescriptor()
        {
            DataDescriptor dataDescriptor = new DataDescriptor();
            dataDescriptor.CompressedSize = (uint)_compressedSize;
            dataDescriptor.UncompressedSize = (uint)_uncompressedSize;
            dataDescriptor.CRC32 = _crc32;
            return (dataDescriptor);
        }

        /// <summary>
        /// Write the data descriptor.
        /// </summary>
        /// <param name="stream">Open output stream.</param>
        internal void WriteDataDescriptor(Stream stream)
        {
            _dataDescriptor = GetDataDescriptor();
            _dataDescriptor.Write(stream);
        }

        /// <summary>
        /// Write the local member header, compressed byte stream and data descriptor
        /// (if applicable) to an output stream.
        /// </summary>
        /// <param name="outStream">Output stream for data.</param>
        internal void WriteTo(Stream outStream)
        {
            FileStream compressFile = null;
            ZStream zstreamCompress;
            CRC32 crc32Check;

            long startPosition = 0;
            // The start position is only read when the stream can seek; otherwise it stays 0 and
            // is never used.
            if (outStream.CanSeek == true)
            {
                startPosition = outStream.Position;
            }

            this.WriteLocalFileHeader(outStream);

            // Directories and empty files write only a header, so their size and checksum stay as
            // set before this call.
            if ((this.IsDirectory == false) && (this._uncompressedSize > 0))
            {
                try
                {
                    compressFile = new FileStream(this.FullPath, FileMode.Open, FileAccess.Read);
                    crc32Check = new CRC32();
                    zstreamCompress = new ZStream(outStream, CompressionMode.Compress, this.CompressionLevel,
                        CompressionStrategy.Filtered, -15, crc32Check);
                    // Exactly UncompressedSize bytes are copied, so that value must match the file
                    // length when the entry is written.
                    StreamUtilities.StreamCopy(compressFile, zstreamCompress, this.UncompressedSize);
                    // The compressor must be closed before CompressedLength and the checksum are
                    // read, so the final compressed bytes are counted.
                    zstreamCompress.Close();
                    this._compressedSize = zstreamCompress.CompressedLength;
                    this._crc32 = crc32Check.Checksum;
                }
                finally
                {
                    if (null != compressFile)
                    {
                        compressFile.Close();
                    }
                }
            }

            if (true == this.HasDataDescriptor)
            {
                this.WriteDataDescriptor(outStream);
            }
            else if (outStream.CanSeek == true)
            {
                // The header is written again in place with the real sizes and checksum. It has
                // the same length as the first header, so the data after it is not overwritten.
                // The stream is then put back at the end of the data.
                long endPosition = outStream.Position;
                outStream.Seek(startPosition, SeekOrigin.Begin);
                this.WriteLocalFileHeader(outStream);
                outStream.Seek(endPosition, SeekOrigin.Begin);
            }
            else
            {
                // A header without a descriptor cannot be fixed up on a stream that cannot seek,
                // so the write fails here.
                throw new ZipException(RS.GetResourceString("Zip NoSeek"));
            }
        }

        /// <summary>
        /// Initialize the instance of the ZipEntry class using the information
        /// in a LocalFileHeader object stored in an archive.
        /// </summary>
        /// <param name="fh">The local file header structure.</param>
        void Initialize(LocalFileHeader fh)
        {
            _fileName = fh.FileName;
            _extraField = fh.ExtraField;
            _fullPath = _fileName;
            _comment = "";
            _versionNeeded = (short)fh.VersionNeeded;
            _flags = (short)fh.Flags;
            _crc32 = fh.CRC32;
            _uncompressedSize = fh.UncompressedSize;
            _compressedSize = fh.CompressedSize;
            _diskNumber = 0;
            _lastModifiedDateTime = DosDateTime.ToDateTime(fh.LastModFileDate, fh.LastModFileTime);

            _fileEncryption = GetFileEncryption(fh.Flags);
            // Any encrypted entry is rejected here, after its name and sizes have already been
            // assigned.
            if (ZipFileEncryption.None != _fileEncryption)
            {
                throw new ZipException(RS.GetResourceString("Zip NoEncryption"));
            }

            _compressionMethod = GetCompressionMethod(fh.CompressionMethod);

            // Bits 1 and 2 of the flags are only read as a level for non-stored entries; stored
            // entries always report None.
            if (ZipCompressionMethod.Store == _compressionMethod)
            {
                _compressionLevel = CompressionLevel.None;
            }
            else
            {
                // derive compression level from flags
                _compressionLevel = GetCompressionLevel(fh.Flags);
            }
        }

        /// <summary>
        /// Get the compression level from the compression flags.
        /// </summary>
        /// <param name="flags">The flags setting for an entry.</param>
        /// <returns>A CompressionLevel value.</returns>
        static CompressionLevel GetCompressionLevel(ushort flags)
        {
            CompressionLevel level = CompressionLevel.None;
            // Bits 1 and 2 select the level. For example, flags 0x0002 give 1 (Best), and flags
            // 0x0006 give 3 (Lowest).
            switch ((flags >> 1) & 0x03)
            {
                case 0:
                    level = CompressionLevel.Normal;
                    break;
                case 1:
                    level = CompressionLevel.Best;
                    break;
                case 2:
                    level = CompressionLevel.Low;
                    break;
                case 3:
                    level = CompressionLevel.Lowest;
                    break;
            }
            return (level);
        }

        /// <summary>
        /// Get the file encryption from the compression flags.
        /// </summary>
        /// <param name="flags">The flags setting for an entry.</param>
        /// <returns>A ZipFileEncryption value.</returns>
        static ZipFileEncryption GetFileEncryption(ushort flags)
        {
            // Bit 0 marks encryption, and bit 6 then selects strong over weak. For example, 0x41
            // is Strong and 0x01 is Weak.
            return (((flags & 0x01) == 0) ? ZipFileEncryption.None :
                (((flags & 0x40) != 0) ? ZipFileEncryption.Strong : ZipFileEncryption.Weak));
        }
    }
}
