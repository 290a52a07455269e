using System;
using System.IO;

namespace MivoTix.Compression
{
    public partial class ZipEntry
    {
        /// <summary>
        /// Gets a value indicating whether the entry is a folder: its attributes say so, or its
        /// name ends with '/'.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return ((_fileAttributes & FileAttributes.Directory) != 0)
                    || ((null != _fileName) && _fileName.EndsWith("/"));
            }
        }

        /// <summary>
        /// Get the compression method from its zip method code.
        /// </summary>
        /// <param name="method">The method code of an entry header.</param>
        /// <returns>A ZipCompressionMethod value.</returns>
        static ZipCompressionMethod GetCompressionMethod(ushort method)
        {
            return ((ZipCompressionMethod)method);
        }

        /// <summary>
        /// Initialize the instance of the ZipEntry class from a file or folder on disk. The
        /// compression level is the one the constructor was given.
        /// </summary>
        /// <param name="file">Path of the file or folder.</param>
        void Initialize(string file)
        {
            _fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(file));
            _fileName = _fullPath;
            _fileAttributes = File.GetAttributes(_fullPath);
            _lastModifiedDateTime = File.GetLastWriteTime(_fullPath);
            _uncompressedSize = this.IsDirectory ? 0 : new FileInfo(_fullPath).Length;
            _versionNeeded = 20;
            _comment = "";

            // Folders and empty files have no data, and are stored like level None.
            if ((CompressionLevel.None == _compressionLevel) || (0 == _uncompressedSize))
            {
                _compressionMethod = ZipCompressionMethod.Store;
                _flags = 0;
            }
            else
            {
                // Bits 1 and 2 as GetCompressionLevel reads them back.
                _compressionMethod = ZipCompressionMethod.Deflate;
                switch (_compressionLevel)
                {
                    case CompressionLevel.Best:
                        _flags = 1 << 1;
                        break;
                    case CompressionLevel.Low:
                        _flags = 2 << 1;
                        break;
                    case CompressionLevel.Lowest:
                        _flags = 3 << 1;
                        break;
                    default:
                        _flags = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Initialize the instance of the ZipEntry class using the information in a
        /// CentralFileHeader object stored in an archive. The extra field is the one of the
        /// entry's own local header, read at its offset.
        /// </summary>
        /// <param name="fh">The central file header structure.</param>
        void Initialize(CentralFileHeader fh)
        {
            Stream stream = _archive.GetArchiveStream();
            stream.Seek(fh.OffsetLocalHeader, SeekOrigin.Begin);
            LocalFileHeader localHeader = ReadLocalFileHeader(stream);

            localHeader.VersionNeeded = fh.VersionNeeded;
            localHeader.Flags = fh.Flags;
            localHeader.CompressionMethod = fh.CompressionMethod;
            localHeader.LastModFileTime = fh.LastModFileTime;
            localHeader.LastModFileDate = fh.LastModFileDate;
            localHeader.CRC32 = fh.CRC32;
            localHeader.CompressedSize = fh.CompressedSize;
            localHeader.UncompressedSize = fh.UncompressedSize;
            localHeader.FileName = fh.FileName;
            Initialize(localHeader);

            _comment = fh.FileComment;
            _offsetLocalHeader = fh.OffsetLocalHeader;
            _diskNumber = fh.DiskNumberStart;
            // Tools on Unix keep the file mode in the high 16 bits.
            _fileAttributes = (FileAttributes)(fh.ExternalFileAttributes & 0xFFFF);
        }
    }
}
