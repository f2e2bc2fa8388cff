using System;
using LanriVo;

namespace XFile
{
	/// <summary>
	/// This class encaptulates all logic of checksum calculation.
	/// </summary>
	public class ChecksumAsynchCalculator
	{
        /// <summary>
        /// Forwarded to the shared CRC32 instance only while a calculation is running and
        /// StartHandleProgressEvent has been called.
        /// </summary>
        public event ChecksumProgressEventHandler OnProgress;

        /// <summary>
        /// Implements starting of async calculation of checksum.
        /// </summary>
        /// <param name="fileName">File checksum needs to be calculated for.</param>
        /// <param name="partSize">Size of part of file in bytes checksum needs to be calculated for.</param>
        public void StartCalculateChecksum( string fileName, long partSize )
        {
            _fileName = fileName;
            _partSize = partSize;
            SysLog.Trace(SysLog.Type.XFile, "Start to calculate chacksum: FileName: " + _fileName + ", Part to calculate: " + _partSize );
            _checksumCalculatorDelegate = new ChecksumCalculatorDelegate( _crc32.GetCheckSum );
            _asyncResult = _checksumCalculatorDelegate.BeginInvoke( fileName, partSize, null, null );
        }

        /// <summary>
        /// Starts handling events of progress on calculation of checksum.
        /// </summary>
        public void StartHandleProgressEvent()
        {
            // Subscribes a new delegate wrapping the current handler; it must come after
            // StartCalculateChecksum, and GetChecksum removes it by delegate equality.
            if( OnProgress != null ) _crc32.OnProgress += new ChecksumProgressEventHandler( OnProgress );
        }       

        /// <summary>
        /// Returns value of calculated checksum.
        /// </summary>
        public string GetChecksum()
        {
            // After a finished run, repeated calls return the cached result without blocking.
            if( _checksumCalculatorDelegate == null )
            {
                return _result;
            }
            else
            {
                SysLog.Trace(SysLog.Type.XFile, "Start to get result of chacksum calculation: FileName: " + _fileName + ", Part to calculate: " + _partSize );
                // Blocks until the background calculation ends, and throws any exception the
                // calculation raised.
                _result = _checksumCalculatorDelegate.EndInvoke( _asyncResult );
                // Unsubscribes the handler that StartHandleProgressEvent added; if OnProgress
                // changed in between, the removal does not match.
                if( OnProgress != null ) _crc32.OnProgress -= new ChecksumProgressEventHandler( OnProgress );
                // Clearing the delegate marks the run as consumed, so later calls return the
                // cached value.
                _checksumCalculatorDelegate = null;
                _asyncResult = null;

                SysLog.Trace(SysLog.Type.XFile, "Finish chacksum calculation: FileName: " + _fileName + ", Part to calculate: " + _partSize + ", CheckSum: " + _result );
                return _result;
            }
        }

        /// <summary>
        /// Instance of Cyclic Redundancy Code Calculator.
        /// </summary>
        private CRC32 _crc32 = new CRC32();

        /// <summary>
        /// Name of a file checksum needs to be calculated for.
        /// </summary>
        private string _fileName = string.Empty;

        /// <summary>
        /// Size of part of file in bytes checksum needs to be calculated for.
        /// </summary>
        private long _partSize = 0;

        /// <summary>
        /// Delegate that invokes async calculation of checksum.
        /// </summary>
        private ChecksumCalculatorDelegate _checksumCalculatorDelegate = null;

        /// <summary>
        /// Result of async calculation of checksum.
        /// </summary>
        private IAsyncResult _asyncResult = null;

        /// <summary>
        /// Value of calculated checksum.
        /// </summary>
        private string _result = string.Empty;
    }
}
