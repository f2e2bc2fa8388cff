using System;
using System.Collections;
using System.Threading;
using LanriVo;

namespace XFile
{
	/// <summary>
	/// Uploads a list of files one after another on a single background thread and passes each
	/// file's stage events on to its own subscribers. At most one upload run exists at a time.
	/// </summary>
	public class UploadProcess
	{
		private ServerAccess _serverAccess = new ServerAccess();
		private string _userName = string.Empty;
		private string _serverPath = string.Empty;
		private int _uploadLimitKbs = 0;
		private int _reconnectInterval = 10; //seconds
		private int _reconnectAttempts = 60; //attempts

		// key - file name, value - UploadFileProcess
		private Hashtable _fileUploads = new Hashtable();
		// thread which contains upload loop
		private Thread _uploadThread = null;
		// uploading now
		private UploadFileProcess _currentFileProcess = null;

		public ServerAccess Server
		{
			get
			{
				return _serverAccess;
			}
		}

		public string UserName
		{
			get
			{
				return _userName;
			}
			set
			{
				_userName = value;
			}
		}

		public string ServerPath
		{
			get
			{
				return _serverPath;
			}
			set
			{
				_serverPath = value;
			}
		}

		public int UploadLimitKbs
		{
			get
			{
				return _uploadLimitKbs;
			}
			set
			{
				_uploadLimitKbs = value;
			}
		}

		/// <summary>
		/// True only while the upload thread is alive. Once the last file finishes or an error ends
		/// the loop, this turns false and a new Start is accepted.
		/// </summary>
		public bool IsActive
		{
			get
			{
				lock (this)
				{
					return _uploadThread != null &&
					       _uploadThread.IsAlive;
				}
			}
		}

		public int ReconnectInterval
		{
			get
			{
				return _reconnectInterval;
			}
			set
			{
				_reconnectInterval = value;
			}
		}

		public int ReconnectAttempts
		{
			get
			{
				return _reconnectAttempts;
			}
			set
			{
				_reconnectAttempts = value;
			}
		}

		/// <summary>Event fires when the file upload starts.</summary>
		public event UploadStartEventHandler OnUploadStart;
		/// <summary>Event fires when the file upload initialization starts.</summary>
		public event InitializationStartEventHandler OnInitializationStart;
		/// <summary>Event fires to inform initialization process.</summary>
		public event InitializationProgressEventHandler OnInitializationProgress;
		/// <summary>Event fires when the file upload initialization is completed.</summary>
		public event InitializationCompleteEventHandler OnInitializationComplete;
		/// <summary>Event fires when the file upload transfer is starts.</summary>
		public event TransferStartEventHandler OnTransferStart;
		/// <summary>Event fires to inform transfer process.</summary>
		public event TransferProgressEventHandler OnTransferProgress;
		/// <summary>Event fires when the file upload transfer is completed.</summary>
		public event TransferCompleteEventHandler OnTransferComplete;
		/// <summary>Event fires when the file upload finalization is starts.</summary>
		public event FinalizationStartEventHandler OnFinalizationStart;
		/// <summary>Event fires to inform finalization process.</summary>
		public event FinalizationProgressEventHandler OnFinalizationProgress;
		/// <summary>Event fires when the file upload finalization is completed.</summary>
		public event FinalizationCompleteEventHandler OnFinalizationComplete;
		/// <summary>Event fires when the file upload is completed.</summary>
		public event UploadCompleteEventHandler OnUploadComplete;
		/// <summary>Event fires when the reconnect process is started.</summary>
		public event UploadReconnectEventHandler OnUploadReconnect;
		/// <summary>Event fires to inform error process.</summary>
		public event UploadErrorEventHandler OnUploadError;

		/// <summary>Method starts upload one file. Returns if upload is already started.</summary>
		/// <param name="fileName">File name to upload.</param>
		/// <param name="portionSizeKB">Portion size to upload.</param>
		public void Start(string fileName, int portionSizeKB)
		{
			if (IsActive)
			{
				if (OnUploadError != null)
					OnUploadError(fileName, UploadError.IncorrectUsage, 0, "Upload is in process");
				return;
			}
			// Clears the previous run's list first, so its file processes lose their handlers and
			// cannot be uploaded again.
			ClearUploadList();
			AddFileToUploadList(fileName, portionSizeKB);
			Start();
		}

		/// <summary>Method starts upload list of files. Returns if upload is already started.</summary>
		/// <param name="fileNames">Files' list to upload.</param>
		/// <param name="portionSizesKB">Portion sizes to upload.</param>
		public void Start(string[] fileNames, int[] portionSizesKB)
		{
			if (IsActive)
			{
				if (OnUploadError != null)
					OnUploadError("", UploadError.IncorrectUsage, 0, "Upload is in process");
				return;
			}

			try
			{
				ClearUploadList();
				for (int i = 0; i < fileNames.Length; i++)
				{
					string fileName = fileNames[i];
					// Missing portion sizes default to 0 and extra sizes are ignored. For example,
					// three files with two sizes give the third file a size of 0.
					int portionSizeKB = i < portionSizesKB.Length ? portionSizesKB[i] : 0;
					AddFileToUploadList(fileName, portionSizeKB);
				}
			}
			catch (Exception e)
			{
				string message = "Can't add files to upload list.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError("", UploadError.General, 0, message + " " + e.Message);
			}
			// Runs even if adding stopped partway, so the files added before the failure are still
			// uploaded.
			Start();
		}

		private void AddFileToUploadList(string fileName, int portionSizeKB)
		{
			try
			{
				SysLog.Trace(SysLog.Type.XFile, "Start to add file to upload list: fileName=" + fileName +
					", portionSize=" + portionSizeKB);
				lock (_fileUploads)
				{
					// A duplicate file name is skipped, so the portion size given with its first
					// occurrence is kept.
					if (_fileUploads.ContainsKey(fileName))
						return;
					// Each += copies this object's current handler list for that event. Handlers
					// attached to this object later never reach file processes that were added
					// earlier.
					UploadFileProcess upl = new UploadFileProcess(this, fileName, portionSizeKB);
					// subscribe the upload events
					upl.OnInitializationStart += OnInitializationStart;
					upl.OnInitializationProgress += OnInitializationProgress;
					upl.OnInitializationComplete += OnInitializationComplete;
					upl.OnTransferStart += OnTransferStart;
					upl.OnTransferProgress += OnTransferProgress;
					upl.OnTransferComplete += OnTransferComplete;
					upl.OnFinalizationStart += OnFinalizationStart;
					upl.OnFinalizationProgress += OnFinalizationProgress;
					upl.OnFinalizationComplete += OnFinalizationComplete;
					upl.OnUploadReconnect += OnUploadReconnect;
					_fileUploads.Add(fileName, upl);
				}
				SysLog.Trace(SysLog.Type.XFile, "Finish to add file to upload list: fileName=" + fileName +
					", portionSize=" + portionSizeKB + " KB");
			}
			catch (Exception e)
			{
				string message = "Can't add file " + fileName + " to upload list.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError(fileName, UploadError.General, 0, message + " " + e.Message);
			}
		}

		private void ClearUploadList()
		{
			lock (_fileUploads)
			{
				// Removes the same delegates that were added, which only matches if this object's
				// handlers have not changed since the files were added.
				foreach (UploadFileProcess fileProcess in _fileUploads.Values)
				{
					// unsubscribe the upload events
					fileProcess.OnInitializationStart -= OnInitializationStart;
					fileProcess.OnInitializationProgress -= OnInitializationProgress;
					fileProcess.OnInitializationComplete -= OnInitializationComplete;
					fileProcess.OnTransferStart -= OnTransferStart;
					fileProcess.OnTransferProgress -= OnTransferProgress;
					fileProcess.OnTransferComplete -= OnTransferComplete;
					fileProcess.OnFinalizationStart -= OnFinalizationStart;
					fileProcess.OnFinalizationProgress -= OnFinalizationProgress;
					fileProcess.OnFinalizationComplete -= OnFinalizationComplete;
					fileProcess.OnUploadReconnect -= OnUploadReconnect;
				}
				_fileUploads.Clear();
			}
		}

		private void Start()
		{
			try
			{
				SysLog.Trace(SysLog.Type.XFile, "Start to start upload thread");
				// Shares its lock with IsActive, so a caller checking IsActive never sees a
				// half-assigned thread.
				lock (this)
				{
					// create upload thread
					_uploadThread = new Thread(new ThreadStart(UploadThread));
					// start uploading
					_uploadThread.Start();
				}
				SysLog.Trace(SysLog.Type.XFile, "Finish to start upload thread");
			}
			catch (Exception e)
			{
				string message = "Can't start upload thread.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError("", UploadError.General, 0, message + " " + e.Message);
			}
		}

		public void Cancel()
		{
			if (!IsActive)
				return;

			try
			{
				// Uses the same lock as the assignment in UploadThread, so the process being
				// cancelled is the one currently uploading.
				lock (_fileUploads)
				{
					if (_currentFileProcess != null)
						_currentFileProcess.CancelUpload();
				}
			}
			catch (Exception e)
			{
				string message = "Can't abort upload thread.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError("", UploadError.General, 0, message + " " + e.Message);
			}
		}

		/// <summary>Method stays upload to the Resume() method call. That is upload lock. Use it carefully.</summary>
		public void Pause()
		{
			if (!IsActive)
				return;

			try
			{
				// cannot synchronize, otherwise deadlock possible: ConnectionStream.Write can wait because of no traffic
				_uploadThread.Suspend();
				// The thread is suspended before the file process is told to pause.
				if (_currentFileProcess != null)
					_currentFileProcess.Pause();
			}
			catch (Exception e)
			{
				string message = "Can't pause upload thread.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError("", UploadError.General, 0, message + " " + e.Message);
			}
		}

		/// <summary>Method starts uploads if it paused by Pause() method.</summary>
		public void Resume()
		{
			if (!IsActive)
				return;

			try
			{
				// cannot synchronize, otherwise deadlock possible
				_uploadThread.Resume();
				// The thread is resumed before the file process is told to resume, the reverse of
				// Pause.
				if (_currentFileProcess != null)
					_currentFileProcess.Resume();
			}
			catch (Exception e)
			{
				string message = "Can't resume upload thread.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError("", UploadError.General, 0, message + " " + e.Message);
			}
		}

		/// <summary>Method do the upload.</summary>
		private void UploadThread()
		{
			string curFileName = string.Empty;
			try
			{
				SysLog.Trace(SysLog.Type.XFile, "Start upload thread");

				// Hashtable enumeration order is not the order in which the caller passed the
				// files, so uploads may run in a different sequence.
				foreach (UploadFileProcess process in _fileUploads.Values)
				{
					lock (_fileUploads)
					{
						_currentFileProcess = process;
					}
					curFileName = process.FileName;
					// fire beginning event
					if (OnUploadStart != null)
						OnUploadStart(curFileName);
					// upload file
					UploadResult result = process.Upload(0);
					// fire completion event
					if (OnUploadComplete != null)
						OnUploadComplete(curFileName, result);
				}

				SysLog.Trace(SysLog.Type.XFile, "Finish upload thread");
			}
			catch (XFileException xe)
			{
				string message = "Error during " + curFileName + " file upload.";
				SysLog.LogError(xe, message);
				if (OnUploadError != null)
					OnUploadError(curFileName, xe.ErrorCode, xe.ExceptionId, xe.Message);
			}
			catch (Exception e)
			{
				string message = "Error during " + curFileName + " file upload.";
				SysLog.LogError(e, message);
				if (OnUploadError != null)
					OnUploadError(curFileName, UploadError.General, 0, e.Message);
			}
			finally
			{
				// Runs on both success and error, so the next Start begins with an empty list and
				// no leftover subscriptions.
				ClearUploadList();
			}
		}
	}
}
