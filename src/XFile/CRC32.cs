using System;
using System.IO;
using LanriVo;

namespace XFile
{
    /// <summary>
    /// Cyclic Redundancy Code (CRC) Class
    /// </summary>
    public sealed class CRC32
    {
        /// <summary>
        /// Table of precalculated polynomials of CRC.
        /// </summary>
        private static UInt32[] _crcTable;

        /// <summary>
        /// Mask to be used in for calculation needs.
        /// </summary>
        static private uint _highBitMask = 0xffffffff;

        /// <summary>
        /// XORed with each result and then reset at once, so it always ends up 0.
        /// </summary>
        private uint _lifetimeCrc = 0;

        private static bool _isCrcTableInitialized = false;

        /// <summary>
        /// Initialization of CRC class.
        /// </summary>
        public CRC32()
        {
            try
            {
                // The lookup table is static and built once per process. The check is not locked,
                // so two threads constructing at the same time may both build it; each fills its
                // own array before publishing it, which only repeats the work.
                if( !_isCrcTableInitialized )
                {
                    // Reflected standard CRC-32 polynomial. Each table entry is its byte index
                    // shifted right through eight steps, XORing the polynomial whenever a 1 bit
                    // falls out.
                    UInt32 Polynomial = 0xEDB88320;
                    UInt32[] crcTable = new UInt32[256];
                    for (UInt32 key = 0; key < 256; key++)
                    {
                        UInt32 value = key;
                        for( UInt32 bit = 8; bit > 0; bit-- )
                        {
                            if( (value & 1) == 1 )
                            {
                                value = (value >> 1) ^ Polynomial;
                            }
                            else
                            {
                                value >>= 1;
                            }
                        }
                        crcTable[key] = value;
                    }
                    _crcTable = crcTable;
                    _isCrcTableInitialized = true;
                }

                _lifetimeCrc = 0;
            }
            catch(Exception ex)
            {
                string message = "CRC32 initialization failed";
                SysLog.LogError( ex, message );
                throw new ApplicationException( message, ex );
            }
        }

        /// <summary>
        /// Calculates CRC for a part of some robust stream (file, network data etc.).
        /// </summary>
        /// <param name="file">File stream for which CRC must be calculated.</param>
        /// <param name="filePartSize">Size of part of file in bytes.</param>
        /// <returns>Calculated CRC.</returns>
        public string Update(FileStream file, long filePartSize)
        {
            try
            {
                // Buffer size is about 1% of the part, so progress fires about a hundred times,
                // clamped to 1 KB to 1 MB. E.g. a 50 MB part gives 524,288 bytes, and a 10 KB part
                // gives 1024.
                long progressPortion = filePartSize / 100;

                int minBufferSize = 1024;
                int maxBufferSize = 1024 * 1024;
                int bufferSize = ( progressPortion < minBufferSize ) ? minBufferSize :
                    ( progressPortion > maxBufferSize ) ? maxBufferSize : (int)progressPortion;

                byte[] buffer = new byte[ bufferSize ];

                // Starts from all ones and is inverted at the end, as standard CRC-32 requires.
                UInt32 crc = _highBitMask;

                long totalProcessedData = 0;
                while( true )
                {
                    try
                    {
                        // Fires before each block and once more when the count reaches
                        // filePartSize, so listeners see the total at the end unless the file is
                        // shorter; a part size of 0 fires once with (0, 0).
                        if( OnProgress != null ) OnProgress( totalProcessedData, filePartSize );

                        if( totalProcessedData >= filePartSize ) break;

                        int currentProcessedData = (bufferSize < filePartSize - totalProcessedData ) ? bufferSize : (int)(filePartSize - totalProcessedData);

                        // Only the bytes actually read are hashed. If the file is shorter than
                        // filePartSize, the loop ends at end of file with the CRC of the whole file.
                        currentProcessedData = file.Read( buffer, 0, currentProcessedData );
                        if( currentProcessedData == 0 ) break;

                        for( int i = 0; i < currentProcessedData; ++i )
                        {
                            // Table-driven step that takes one byte per lookup, using the low byte
                            // of the running CRC.
                            crc = (crc >> 8) ^ _crcTable[ buffer[i] ^ (crc & 0x000000FF)];
                        }

                        totalProcessedData += currentProcessedData;
                    }
                    catch( Exception ex )
                    {
                        throw ex;
                    }
                }

                crc = ~crc;
                _lifetimeCrc ^= crc;
                _lifetimeCrc = 0;

                // Lowercase hex without leading zeros, e.g. 0x0000abcd gives "abcd". Compare
                // results as text in this same format.
                return crc.ToString( "x" );
            }
            catch (Exception ex)
            {
                string message = "CRC32 calculation failed";
                SysLog.LogError(ex, message);
                throw new ApplicationException(message, ex);
            }
        }


        public string GetCheckSum( string filePath, long filePartSize )
        {
            try
            {
                string result = "";

                FileInfo file = new FileInfo( filePath );
                // A missing file gives an empty string, not an exception.
                if( !file.Exists )
                {
                    return result;
                }

                using( FileStream fileStream = File.OpenRead( filePath ) )
                    result = Update( fileStream, filePartSize );

                return result;
            }
            catch( Exception ex )
            {
                string message = "Check sum calculation failed for file " + filePath + ", file part " + filePartSize;
                SysLog.LogError(ex, message);
                throw new ApplicationException(message, ex);
            }
        }

        public event ChecksumProgressEventHandler OnProgress;
    }
}
