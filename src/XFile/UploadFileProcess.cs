/*
 * Uploads one local file to a server in portions, resumes from the size the server already has,
 * and checks the result by checksum. Upload runs three stages in order: Initialize compares the
 * server copy with the local file, Transfer sends the missing bytes, and Finalize compares
 * whole-file checksums. Each stage raises start and complete events around its work. A timer
 * thread reports extrapolated progress between portions, and it shares the speed and size fields
 * with Transfer under lock(this). Network failures are retried by Upload calling itself again;
 * other failures surface as ApplicationException.
 */
using System;
using System.Timers;

using LanriVo;

namespace XFile
{
	public class UploadFileProcess
    {
        public string FileName 
        {
            get 
            { 
                return _clientFileInfo.FileName; 
            } 
        }

        public event InitializationStartEventHandler       OnInitializationStart; 
        public event InitializationProgressEventHandler    OnInitializationProgress;
        public event InitializationCompleteEventHandler    OnInitializationComplete;
        public event TransferStartEventHandler             OnTransferStart;           
        public event TransferProgressEventHandler          OnTransferProgress;
        public event TransferCompleteEventHandler          OnTransferComplete;
        public event FinalizationStartEventHandler         OnFinalizationStart;
        public event FinalizationProgressEventHandler      OnFinalizationProgress;
        public event FinalizationCompleteEventHandler      OnFinalizationComplete;
        public event UploadReconnectEventHandler           OnUploadReconnect;

        #region Private members

        private UploadProcess _uploadProcess           = null;
        /// <summary>
        /// Bytes sent per UploadFilePart call, fixed in the constructor.
        /// </summary>
        private int           _portionSizeB            = 0;

        /// <summary>
        /// Transfer checks this flag before each portion. CancelUpload clears it, and Upload sets
        /// it again before each transfer.
        /// </summary>
        private bool           _doUpload               = false;

        private UploadFileInfo    _clientFileInfo      = new UploadFileInfo();
        /// <summary>
        /// Stays null until Initialize asks the server. Transfer reads its Size as the resume
        /// point, and Finalize replaces it with a fresh copy.
        /// </summary>
        private UploadFileInfo    _serverFileInfo      = null;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler reads the
        /// fields below under the same lock that Transfer uses.
        /// </summary>
        private Timer          _progressTimer          = new Timer();

        // upload speed calculation
        private long              _uploadStartSizeB    = 0;   //get from server on initialization
        /// <summary>
        /// Transfer resets this and _uploadStartSizeB at its start, so speed and throttling count
        /// only the bytes and time of the current attempt.
        /// </summary>
        private DateTime          _uploadStartTime     = DateTime.Now;

        /// <summary>
        /// This field, the time and the speed after it form the last confirmed point. Transfer
        /// writes them and the timer handler reads them, always under lock(this).
        /// </summary>
        private long              _lastCalculatedSizeB = 0;
        private DateTime          _lastCalculatedTime  = DateTime.Now;
        private double            _lastCalculatedSpeed = 0.0;

        // upload checksum calculator
        ChecksumAsynchCalculator  _clientFileChecksumCalculator = null;

        #endregion

		#region Construction

        /// <summary>
        /// Captures the local file's size once, here. A file that grows later is not seen by the
        /// transfer or checksum logic.
        /// </summary>
        public UploadFileProcess(UploadProcess uploadProcess, string fileName, int portionSizeKB)
        {
            try
            {
                _uploadProcess         = uploadProcess;
 
                _clientFileInfo.FileName       = fileName;
                _clientFileInfo.UserName       = uploadProcess.UserName;
                _clientFileInfo.GUID           = GUIDManager.GetGUID();
                _clientFileInfo.ServerDirPath  = uploadProcess.ServerPath;
                _clientFileInfo.Size           = _clientFileInfo.GetLocalSize();

                // A zero or negative size falls back to 1 MB. For example, 64 KB gives 65536
                // bytes.
                _portionSizeB =  (portionSizeKB > 0) ? portionSizeKB * 1024 : 1024 * 1024;

                SysLog.Trace(SysLog.Type.XFile, "Create file upload process: ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + ".PortionSize=" + _portionSizeB + " bytes");

                // Only wired and configured here. Transfer starts and stops the timer.
                _progressTimer.Elapsed  += new ElapsedEventHandler(OnProgressTimerElapsed);
                _progressTimer.Interval = 500; //milliseconds
            }
            catch (Exception ex)
            {
                string errMessage = "Can't create UploadFileProcess object. ClientFileInfo: " + _clientFileInfo.ToString();
                SysLog.LogError(ex, errMessage);
                // Any failure, including a null uploadProcess, becomes an ApplicationException
                // that holds the partly filled client info.
                throw new ApplicationException(errMessage, ex);
            }
        }

		#endregion

        #region Upload

        /// <summary>
        /// Returns Exists when the server already holds an identical file, Success after a verified
        /// transfer, and Cancelled when CancelUpload stopped the transfer loop.
        /// </summary>
        public UploadResult Upload(int reconnectAttempt)
        {
            try
            {
                UploadResult initResult = Initialize();

                // Initialize returns Cancelled to mean the transfer should go ahead. Any other
                // value ends the upload here.
                if (initResult != UploadResult.Cancelled)
                    return initResult;

                // The reconnect count starts again only if the server's copy grew since the last
                // transfer began, so the attempt limit counts failures in a row without progress.
                if (_serverFileInfo.Size > _uploadStartSizeB)
                    reconnectAttempt = 0;

                // The whole-file checksum is started once, in the background, so that it runs
                // alongside the transfer. A retry after a network error reuses the running
                // calculator instead of starting a second one.
                if (_clientFileChecksumCalculator == null)
                {
                    _clientFileChecksumCalculator = new ChecksumAsynchCalculator();
                    _clientFileChecksumCalculator.StartCalculateChecksum(_clientFileInfo.FileName, _clientFileInfo.Size);
                }
            
                // Setting the flag here overrides a CancelUpload made before this point.
                _doUpload = true;
            
                Transfer();
                
                // Transfer leaves the loop on cancel without throwing, so the flag is the only way
                // to tell a cancel from a completed transfer.
                if (_doUpload == false) 
                {
                    _doUpload = false;
                   
                    return UploadResult.Cancelled;
                }
            
                // Reached only when the loop ended with the server size at least the client size.
                return Finalize();
            }
            catch (System.Net.WebException webException)
            {
                string errMessage =
                    "Upload file failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + "." +
                    "Reconnect attempt: " + reconnectAttempt.ToString();

                SysLog.LogError(webException, errMessage);

                // Only network failures are retried. ApplicationExceptions from checksum or size
                // mismatches are thrown straight to the caller. Each retry blocks the thread for
                // ReconnectInterval seconds and recurses, so ReconnectAttempts bounds the retries
                // in a row without progress.
                if (reconnectAttempt < _uploadProcess.ReconnectAttempts)
                {
                    int reconnectInterval = _uploadProcess.ReconnectInterval;
                
                    if (OnUploadReconnect != null)
                        OnUploadReconnect(_clientFileInfo.FileName, reconnectAttempt, reconnectInterval);
                    
                    System.Threading.Thread.Sleep(reconnectInterval * 1000);
                
                    // The recursion starts again from Initialize, which reloads the server size
                    // and so resumes after the bytes the server already holds.
                    return Upload(reconnectAttempt + 1);
                }

                throw new ApplicationException(errMessage, webException);
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Throws if the server copy cannot be a prefix of the local file. A server copy that is
        /// missing, or that is shorter with a matching checksum, yields Cancelled, which tells the
        /// caller to transfer.
        /// </summary>
        UploadResult Initialize()
        {
            try
            {
                if (OnInitializationStart != null)
                    OnInitializationStart(_clientFileInfo.FileName);

                SysLog.Trace(SysLog.Type.XFile, "Start to get server file info: ClientFileInfo: " + _clientFileInfo.ToString());
                _serverFileInfo = _uploadProcess.Server.GetServerFileInfo(this._clientFileInfo);
                SysLog.Trace(SysLog.Type.XFile, "Finish to get server file info: ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + ". ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()));

                // When the server has no copy, _serverFileInfo.Size is used as is as the resume
                // point in Transfer.
                if (_serverFileInfo.Exists)
                {
                    long serverSizeB = _serverFileInfo.Size;            
                    
                    if (serverSizeB > _clientFileInfo.Size)
                    {
                        throw new ApplicationException("The same file already exists on server, but server file's size is greater");
                    }
                    
                    // With equal sizes, the whole local file is hashed here and execution waits
                    // for the result. This calculator is never reused, because this branch always
                    // returns or throws.
                    if (serverSizeB == _clientFileInfo.Size)
                    {
                        _clientFileChecksumCalculator = new ChecksumAsynchCalculator();
                        _clientFileChecksumCalculator.StartCalculateChecksum(_clientFileInfo.FileName, _clientFileInfo.Size);
                        _clientFileChecksumCalculator.OnProgress += new ChecksumProgressEventHandler(OnInitChecksumProgress);                        
                        _clientFileChecksumCalculator.StartHandleProgressEvent();
                        // Removing a new delegate for the same method and target works, because
                        // delegate equality compares those two things.
                        _clientFileInfo.CheckSum = _clientFileChecksumCalculator.GetChecksum();
                        _clientFileChecksumCalculator.OnProgress -= new ChecksumProgressEventHandler(OnInitChecksumProgress);

                        if (_clientFileInfo.CheckSum == _serverFileInfo.CheckSum)
                        {
                            return UploadResult.Exists;
                        }
                        else
                        {
                            throw new ApplicationException("Equal file already exists on server, but checksums are different");
                        }
                    }

                    //calculate server file part checksum
                    ChecksumAsynchCalculator checksumCalculator = new ChecksumAsynchCalculator();
                    // Hashes only the first server-size bytes of the local file, so the server
                    // copy must be an exact prefix before appending to it. For example, a 3 MB
                    // server copy of a 5 MB file compares the checksums of the first 3 MB.
                    checksumCalculator.StartCalculateChecksum(_clientFileInfo.FileName, _serverFileInfo.Size);
                    checksumCalculator.OnProgress += new ChecksumProgressEventHandler(OnInitChecksumProgress);                        
                    checksumCalculator.StartHandleProgressEvent();
                    string clientPartChecksum = checksumCalculator.GetChecksum();
                    checksumCalculator.OnProgress -= new ChecksumProgressEventHandler(OnInitChecksumProgress);

                    if (clientPartChecksum != _serverFileInfo.CheckSum)
                    {
                        throw new ApplicationException("The same file already exists on server with less size, but server file's checksum is not equal to client file corresponding part's checksum");
                    }
                }

                return UploadResult.Cancelled;
            }
            catch (ApplicationException)
            {
                // Checksum and size mismatches pass through unchanged, so Upload does not treat
                // them as retryable.
                throw;
            }
            catch (System.Net.WebException webException)
            {
                string errMessage =
                    "Initialization failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ".";
                SysLog.LogError(webException, errMessage);
                // Rethrown unwrapped so that Upload's WebException handler can retry.
                throw;
            }
            catch (Exception ex)
            {
                string errMessage =
                    "Upload file comparison failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ".";
                SysLog.LogError(ex, errMessage);
                // Other errors are wrapped and so are not retried.
                throw new ApplicationException(errMessage, ex);
            }
            finally
            {
                // Raised on every exit, including exceptions.
                if (OnInitializationComplete != null)
                    OnInitializationComplete(_clientFileInfo.FileName);
            }
        }

        #endregion

        #region Transfer

        /// <summary>
        /// Sends portions until the server size reaches the client size or the upload is cancelled.
        /// A cancel takes effect only between portions, so the portion in flight finishes first.
        /// </summary>
        void Transfer()
        {
            try
            {
                if (OnTransferStart != null)
                    OnTransferStart(_clientFileInfo.FileName);

                lock (this)
                {
                    // Sets a new baseline from the server's current size. _lastCalculatedSpeed is
                    // not reset, so the first progress event reports the previous attempt's speed,
                    // or 0.
                    _lastCalculatedSizeB = _uploadStartSizeB = _serverFileInfo.Size;
                    _lastCalculatedTime = _uploadStartTime = DateTime.Now;
                }
                
                if (OnTransferProgress != null)
                    OnTransferProgress(_clientFileInfo.FileName, (int)(_uploadStartSizeB / 1024), (int)(_clientFileInfo.Size / 1024), _lastCalculatedSpeed);

                // The timer fills the gaps between portion completions with estimated progress.
                _progressTimer.Start();

                // The loop advances only through _serverFileInfo.Size, which is passed to
                // UploadFilePart. Nothing else in this method changes it.
                while (_doUpload == true && _serverFileInfo.Size < _clientFileInfo.Size)
                {
                    // Uses the last, shorter portion when less than one full portion remains. For
                    // example, client 2,500,000 B, server 2,000,000 B and portion 1,048,576 B give
                    // 500,000 B.
                    int portionSize = (_clientFileInfo.Size - _serverFileInfo.Size > _portionSizeB) ? _portionSizeB : (int)(_clientFileInfo.Size - _serverFileInfo.Size);
                
                    SysLog.Trace(SysLog.Type.XFile, "UploadFilePart. Upload portion size calculated: ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + ". ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ". FilePartSize: " + portionSize.ToString());
                    _uploadProcess.Server.UploadFilePart(this._clientFileInfo, _serverFileInfo, portionSize);
                  
                    double uploadSpeed  = GetUploadSpeed(_serverFileInfo.Size);

                    int advance = GetUploadAdvance(_serverFileInfo.Size);
                    // A positive advance means this attempt ran ahead of the speed limit. Sleeping
                    // that long brings the average down to the limit, which is then reported as
                    // the speed.
                    if (advance > 0)
                    {
                        SysLog.Trace(
                            SysLog.Type.XFile, 
                            "Sleep for " + advance.ToString() + " milliseconds to decrease upload speed: ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + ". ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ". UploadSpeedLimit: " + _uploadProcess.UploadLimitKbs.ToString());
                        
                        System.Threading.Thread.Sleep(advance);

                        uploadSpeed = _uploadProcess.UploadLimitKbs;
                    }
                    
                    // Updates the confirmed point that the timer extrapolates from.
                    lock (this)
                    {
                        _lastCalculatedTime = DateTime.Now;
                        _lastCalculatedSizeB = _serverFileInfo.Size;
                        _lastCalculatedSpeed = uploadSpeed; 
                    }

                    if (OnTransferProgress != null)
                        OnTransferProgress(
                            this._clientFileInfo.FileName, 
                            (int)(_lastCalculatedSizeB / 1024),
                            (int)(this._clientFileInfo.Size / 1024), 
                            _lastCalculatedSpeed);
                }
            }
            catch (System.Net.WebException webException)
            {
                string errMessage =
                    "Transfer failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ".";
                SysLog.LogError(webException, errMessage);
                // Left unwrapped for Upload's retry logic. Other exceptions are wrapped below and
                // are not retried.
                throw;
            }
            catch (Exception ex)
            {
                string errMessage =
                    "Transfer failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ".";
                SysLog.LogError(ex, errMessage);
                throw new ApplicationException(errMessage, ex);
            }
            finally
            {
                // Stopped on success, cancel and failure alike, so no estimates arrive after
                // OnTransferComplete.
                _progressTimer.Stop();

                if (OnTransferComplete != null)
                    OnTransferComplete(_clientFileInfo.FileName);
            }
        }

        #endregion

        #region Finalization

        /// <summary>
        /// Throws an ApplicationException if the server's final checksum differs from that of the
        /// whole local file.
        /// </summary>
        UploadResult Finalize()
        {
            try
            {
                if (OnFinalizationStart != null)
                    OnFinalizationStart(_clientFileInfo.FileName);

                // Attaches progress reporting to the calculator that Upload started before the
                // transfer, which may still be running.
                _clientFileChecksumCalculator.OnProgress += new ChecksumProgressEventHandler(OnFinalChecksumProgress);
                _clientFileChecksumCalculator.StartHandleProgressEvent();

                //get server file info
                _serverFileInfo = _uploadProcess.Server.GetServerFileInfo(this._clientFileInfo);

                // The checksum is read only after fresh server info is fetched, so both sides
                // describe the finished state.
                _clientFileInfo.CheckSum = _clientFileChecksumCalculator.GetChecksum();
            
                _clientFileChecksumCalculator.OnProgress -= new ChecksumProgressEventHandler(OnFinalChecksumProgress);

                if (_clientFileInfo.CheckSum != _serverFileInfo.CheckSum)
                {
                    throw new ApplicationException("Checksums on server and on client are different!");
                }

                return UploadResult.Success;
            }
            catch (ApplicationException)
            {
                throw;
            }
            catch (System.Net.WebException webException)
            {
                string errMessage =
                    "Finalization failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ".";
                SysLog.LogError(webException, errMessage);
                throw;
            }
            catch (Exception ex)
            {
                string errMessage =
                    "Upload result detection failed." + Environment.NewLine +
                    "ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + "." + Environment.NewLine +
                    "ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ".";
                SysLog.LogError(ex, errMessage);
                throw new ApplicationException(errMessage, ex);
            }
            finally
            {
                if (OnFinalizationComplete != null)
                    OnFinalizationComplete(_clientFileInfo.FileName);
            }
        }

        #endregion

		#region Public methods

        /// <summary>
        /// Only clears the flag. Transfer notices it at the next loop check, and Upload then
        /// returns Cancelled.
        /// </summary>
        public void CancelUpload()
        {
            _doUpload = false;
        }

        /// <summary>
        /// Stops only the progress timer. The transfer loop keeps sending portions.
        /// </summary>
        public void Pause()
        {
            if (_progressTimer != null)
            {
                _progressTimer.Stop();
            }
        }

        /// <summary>
        /// Restarts only the progress timer, even if no transfer is running.
        /// </summary>
        public void Resume()
        {
            if (_progressTimer != null)
            {
                _progressTimer.Start();
            }
        }

		#endregion
        
        #region Private methods

        /// <summary>
        /// Runs on a timer thread every 500 ms while Transfer is active. It copies the shared
        /// values under the lock and raises the event outside it.
        /// </summary>
        private void OnProgressTimerElapsed(object sender, ElapsedEventArgs args)
        {
            long progressValueB;
            double progressSpeed;

            lock (this)
            {
                TimeSpan timeFromLastCalc = DateTime.Now - this._lastCalculatedTime;

                // Estimates bytes sent since the last completed part by extrapolating at half the
                // last speed: kbit/s / 8 gives bytes per millisecond at 1024-byte KB, and the
                // divide by 2 undercounts. For example, 800 kbit/s over 500 ms gives 800 / 2 * 500
                // / 8 = 25000 bytes, divided by 1024 only when reported.
                progressValueB = _lastCalculatedSizeB + (long)(_lastCalculatedSpeed / 2.0 * timeFromLastCalc.TotalMilliseconds / 8.0);
                // Caps the estimate at one portion beyond the last confirmed size. For example,
                // with 2,000,000 B confirmed and 1,048,576 B portions, no report exceeds 3,048,576
                // B.
                long maxNotExistSizeB = _lastCalculatedSizeB + _portionSizeB;
                if (progressValueB > maxNotExistSizeB)
                {
                    progressValueB = maxNotExistSizeB;
                }

                progressSpeed = _lastCalculatedSpeed;
            }

            if (OnTransferProgress != null)
                OnTransferProgress(this._clientFileInfo.FileName, (int)(progressValueB / 1024), (int)(this._clientFileInfo.Size / 1024), progressSpeed);
        }

        /// <summary>
        /// Average speed in kbit/s since this attempt began: bytes × 8 × 1000 / (ms × 1024). For
        /// example, 1,048,576 B in 8000 ms gives 1024 kbit/s.
        /// </summary>
        private double GetUploadSpeed(long actualSize)
        {
            long sizeB = actualSize - this._uploadStartSizeB;
            TimeSpan timeSpan = DateTime.Now - _uploadStartTime;

            double speed = sizeB * 8.0 * 1000.0 / (timeSpan.TotalMilliseconds * 1024); 

            SysLog.Trace(SysLog.Type.XFile, "Upload speed calculated: ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + ". ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ". UploadSpeed: " + speed);

            return speed;
        }

        /// <summary>
        /// Returns how many milliseconds this attempt is ahead of UploadLimitKbs, or 0 when there
        /// is no limit.
        /// </summary>
        private int GetUploadAdvance(long actualSize)
        {
            if (_uploadProcess.UploadLimitKbs <= 0) 
            {
                return 0;
            }

            long sizeB = actualSize - _uploadStartSizeB;

            TimeSpan timeSpan = DateTime.Now - _uploadStartTime;

            // Time in milliseconds that the bytes sent so far should take at the limit. For
            // example, 1,048,576 B at 512 kbit/s gives 16000 ms. After 10000 ms of real time the
            // advance is 6000 ms.
            double transferTime = sizeB * 8.0 * 1000.0 / (_uploadProcess.UploadLimitKbs * 1024.0); 
            
            // Negative when the upload is slower than the limit, and Transfer then skips the
            // sleep.
            int advanceTimeMilliSec = (int)(transferTime - timeSpan.TotalMilliseconds);

            SysLog.Trace(SysLog.Type.XFile, "Advance time calculated: ClientFileInfo: " + ((_clientFileInfo == null) ? "null" : _clientFileInfo.ToString()) + ". ServerFileInfo: " + ((_serverFileInfo == null) ? "null" : _serverFileInfo.ToString()) + ". Advance time: " + advanceTimeMilliSec.ToString());

            return advanceTimeMilliSec;
        }

        /// <summary>
        /// Converts checksum progress into a fraction from 0 to 1 for the initialization event.
        /// </summary>
        private void OnInitChecksumProgress(long calculatedSize, long fullSize)
        {
            if (OnInitializationProgress != null)
                OnInitializationProgress(this.FileName, (double)calculatedSize / (double)fullSize);
        }

        /// <summary>
        /// Same conversion as above, for finalization progress events.
        /// </summary>
        private void OnFinalChecksumProgress(long calculatedSize, long fullSize)
        {
            if (OnFinalizationProgress != null)
                OnFinalizationProgress(this.FileName, (double)calculatedSize / (double)fullSize);
        }

        #endregion
    }
}
