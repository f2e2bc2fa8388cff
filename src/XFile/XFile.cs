/*
 * COM-visible facade over UploadProcess. Its properties forward every setting to the wrapped
 * UploadProcess and to its ServerAccess and proxy, and most setters also write a trace line. Both
 * start methods first call Initialize, which hooks each UploadProcess event to a private relay
 * method; each relay re-raises the matching public event and catches and logs anything a
 * subscriber throws. Cancel, pause and resume are passed straight through. XFileException carries
 * an UploadError code and a server exception id, which UploadProcess.UploadThread reports through
 * OnUploadError.
 */
using System;
using System.Runtime.InteropServices;
using LanriVo;

[assembly: CLSCompliant(true)]

namespace XFile
{
	// events
	public delegate void UploadStartEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName);
	/// <summary>
	/// Parameters are marshalled to COM clients as BSTR strings and 32-bit integers, so the
	/// signatures must stay in step with the methods of IXFileEvents.
	/// </summary>
	public delegate void InitializationStartEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName);
	public delegate void InitializationProgressEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName, double progress);
	public delegate void InitializationCompleteEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName);
	public delegate void TransferStartEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName);
	public delegate void TransferProgressEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.I4)] int transferredKB,
		[MarshalAs(UnmanagedType.I4)] int fileSizeKB, double transferSpeedKbs);
	public delegate void TransferCompleteEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName);
	/// <summary>
	/// UploadResult is an enum, but it crosses to COM as a plain 32-bit integer.
	/// </summary>
	public delegate void UploadCompleteEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.I4)] UploadResult result);
	public delegate void UploadReconnectEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.I4)] int reconnectAttempt, [MarshalAs(UnmanagedType.I4)] int sleepInterval);
	/// <summary>
	/// serverExceptionId is XFileException.ExceptionId when the failure came from one; every other
	/// error path passes 0.
	/// </summary>
	public delegate void UploadErrorEventHandler([MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.I4)] UploadError errorCode,
		[MarshalAs(UnmanagedType.I4)] int serverExceptionId, [MarshalAs(UnmanagedType.BStr)] string message);

	/// <summary>
	/// The fixed Guid keeps the COM class identity stable. ClassInterfaceType.None exposes only
	/// IXFile to COM. ComSourceInterfaces lets COM clients sink the public events through
	/// IXFileEvents, whose methods are bound to these events by name.
	/// </summary>
	[
	Guid("5BA7B1BB-58AA-4580-BF53-46AF2D2D910D"),
	ClassInterface(ClassInterfaceType.None),
	ComSourceInterfaces(typeof(IXFileEvents))
	]
	public class XFile : IXFile
	{
		// upload process
		private UploadProcess _uploadProcess = new UploadProcess();
		/// <summary>
		/// Guards Initialize so each relay is subscribed only once; without it, every start call
		/// would add another relay and each event would reach clients several times.
		/// </summary>
		private bool _initialized = false;

		/// <summary>
		/// Stored on the ServerAccess owned by the upload process, not on this object.
		/// </summary>
		public string UploadUrl
		{
			get
			{
				return _uploadProcess.Server.ServerUrl;
			}
			set
			{
				_uploadProcess.Server.ServerUrl = value;
				SysLog.Trace(SysLog.Type.XFile, "Upload URL was set to " + value);
			}
		}

		/// <summary>
		/// The proxy properties all read and write the same Proxy object of ServerAccess.
		/// </summary>
		public string ProxyServer
		{
			get
			{
				return _uploadProcess.Server.Proxy.Server;
			}
			set
			{
				_uploadProcess.Server.Proxy.Server = value;
				SysLog.Trace(SysLog.Type.XFile, "Proxy server was set to " + value);
			}
		}

		public string ProxyUser
		{
			get
			{
				return _uploadProcess.Server.Proxy.User;
			}
			set
			{
				_uploadProcess.Server.Proxy.User = value;
				SysLog.Trace(SysLog.Type.XFile, "Proxy user was set to " + value);
			}
		}

		public string ProxyPassword
		{
			get
			{
				return _uploadProcess.Server.Proxy.Password;
			}
			// Unlike the other proxy setters, this one writes no trace line with the value.
			set
			{
				_uploadProcess.Server.Proxy.Password = value;
			}
		}

		public int ProxyPort
		{
			get
			{
				return _uploadProcess.Server.Proxy.Port;
			}
			set
			{
				_uploadProcess.Server.Proxy.Port = value;
				SysLog.Trace(SysLog.Type.XFile, "Proxy port was set to " + value);
			}
		}

		public string UserName
		{
			get
			{
				return _uploadProcess.UserName;
			}
			set
			{
				_uploadProcess.UserName = value;
				SysLog.Trace(SysLog.Type.XFile, "User name was set to " + value);
			}
		}

		public string ServerPath
		{
			get
			{
				return _uploadProcess.ServerPath;
			}
			set
			{
				_uploadProcess.ServerPath = value;
				SysLog.Trace(SysLog.Type.XFile, "Server path was set to " + value);
			}
		}

		/// <summary>
		/// Passed through as UploadProcess.UploadLimitKbs.
		/// </summary>
		public int UploadLimit
		{
			get
			{
				return _uploadProcess.UploadLimitKbs;
			}
			set
			{
				_uploadProcess.UploadLimitKbs = value;
				SysLog.Trace(SysLog.Type.XFile, "Upload limit was set to " + value);
			}
		}

		/// <summary>
		/// True only while the upload thread exists and is alive; it becomes false once the loop
		/// over the file list ends, including after an error.
		/// </summary>
		public bool IsActive
		{
			get
			{
				return _uploadProcess.IsActive;
			}
		}

		/// <summary>
		/// ReconnectInterval and ReconnectAttempts default to 10 and 60 inside UploadProcess.
		/// </summary>
		public int ReconnectInterval
		{
			get
			{
				return _uploadProcess.ReconnectInterval;
			}
			set
			{
				_uploadProcess.ReconnectInterval = value;
			}
		}

		public int ReconnectAttempts
		{
			get
			{
				return _uploadProcess.ReconnectAttempts;
			}
			set
			{
				_uploadProcess.ReconnectAttempts = value;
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

		/// <summary>Initialization method - sets events' handlers.</summary>
		private void Initialize()
		{
			// Makes the check and the subscription atomic, so two threads starting an upload for
			// the first time at once cannot both subscribe.
			lock (this)
			{
				// check if already initialized
				if (_initialized)
					return;

				// subscribe all events
				_uploadProcess.OnUploadStart += new UploadStartEventHandler(OnUploadStartInternal);
				// The relays are attached to UploadProcess, and it copies its current delegates
				// onto each UploadFileProcess when a file is added to its list.
				_uploadProcess.OnInitializationStart += new InitializationStartEventHandler(OnInitializationStartInternal);
				_uploadProcess.OnInitializationProgress += new InitializationProgressEventHandler(OnInitializationProgressInternal);
				_uploadProcess.OnInitializationComplete += new InitializationCompleteEventHandler(OnInitializationCompleteInternal);
				_uploadProcess.OnTransferStart += new TransferStartEventHandler(OnTransferStartInternal);
				_uploadProcess.OnTransferProgress += new TransferProgressEventHandler(OnTransferProgressInternal);
				_uploadProcess.OnTransferComplete += new TransferCompleteEventHandler(OnTransferCompleteInternal);
				_uploadProcess.OnFinalizationStart += new FinalizationStartEventHandler(OnFinalizationStartInternal);
				_uploadProcess.OnFinalizationProgress += new FinalizationProgressEventHandler(OnFinalizationProgressInternal);
				_uploadProcess.OnFinalizationComplete += new FinalizationCompleteEventHandler(OnFinalizationCompleteInternal);
				_uploadProcess.OnUploadComplete += new UploadCompleteEventHandler(OnUploadCompleteInternal);
				_uploadProcess.OnUploadReconnect += new UploadReconnectEventHandler(OnUploadReconnectInternal);
				_uploadProcess.OnUploadError += new UploadErrorEventHandler(OnUploadErrorInternal);

				// indicate that initialization was done
				_initialized = true;
			} // lock
		}

		public void StartUploadFile(string fileName, int portionSizeKB)
		{
			// Must run before Start: UploadProcess copies its event delegates onto each file
			// process when the file is added, so handlers subscribed later would not reach files
			// already in the list.
			Initialize();
			// If an upload is already running, this reports IncorrectUsage through OnUploadError
			// and returns without queuing the file.
			_uploadProcess.Start(fileName, portionSizeKB);
		}

		public void StartUploadFiles(string[] fileNames, int[] portionSizesKB)
		{
			Initialize();
			// Files beyond the end of portionSizesKB get a portion size of 0, and a repeated file
			// name is added only once.
			_uploadProcess.Start(fileNames, portionSizesKB);
		}

		public void CancelUpload()
		{
			// Does nothing unless an upload is active; otherwise it cancels only the file process
			// that is current at that moment.
			_uploadProcess.Cancel();
		}

		public void PauseUpload()
		{
			// Suspends the upload thread until ResumeUpload is called; until then no events are
			// raised for the paused upload.
			_uploadProcess.Pause();
		}

		public void ResumeUpload()
		{
			_uploadProcess.Resume();
		}

		/// <summary>
		/// The relays run on the upload thread. An exception that escaped here would land in
		/// UploadThread's catch, end the whole file loop and be reported as an upload error, so it
		/// is only logged.
		/// </summary>
		private void OnUploadStartInternal(string fileName)
		{
			try
			{
				if (OnUploadStart != null)
					OnUploadStart(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnUploadStartInternal exception.");
			}
		}

		private void OnInitializationStartInternal(string fileName)
		{
			try
			{
				if (OnInitializationStart != null)
					OnInitializationStart(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnInitializationStartInternal exception.");
			}
		}

		private void OnInitializationProgressInternal(string fileName, double progress)
		{
			try
			{
				if (OnInitializationProgress != null)
					OnInitializationProgress(fileName, progress);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnInitializationProgressInternal exception.");
			}
		}

		private void OnInitializationCompleteInternal(string fileName)
		{
			try
			{
				if (OnInitializationComplete != null)
					OnInitializationComplete(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnInitializationCompleteInternal exception.");
			}
		}

		private void OnTransferStartInternal(string fileName)
		{
			try
			{
				if (OnTransferStart != null)
					OnTransferStart(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnTransferStartInternal exception.");
			}
		}

		/// <summary>
		/// transferredKB and fileSizeKB are passed through unchanged, in whole kilobytes.
		/// </summary>
		private void OnTransferProgressInternal(string fileName, int transferredKB, int fileSizeKB, double transferSpeedKbs)
		{
			try
			{
				if (OnTransferProgress != null)
					OnTransferProgress(fileName, transferredKB, fileSizeKB, transferSpeedKbs);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnTransferProgressInternal exception.");
			}
		}

		private void OnTransferCompleteInternal(string fileName)
		{
			try
			{
				if (OnTransferComplete != null)
					OnTransferComplete(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnTransferCompleteInternal exception.");
			}
		}

		private void OnFinalizationStartInternal(string fileName)
		{
			try
			{
				if (OnFinalizationStart != null)
					OnFinalizationStart(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnFinalizationStartInternal exception.");
			}
		}

		private void OnFinalizationProgressInternal(string fileName, double progress)
		{
			try
			{
				if (OnFinalizationProgress != null)
					OnFinalizationProgress(fileName, progress);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnFinalizationProgressInternal exception.");
			}
		}

		private void OnFinalizationCompleteInternal(string fileName)
		{
			try
			{
				if (OnFinalizationComplete != null)
					OnFinalizationComplete(fileName);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnFinalizationCompleteInternal exception.");
			}
		}

		private void OnUploadCompleteInternal(string fileName, UploadResult result)
		{
			try
			{
				if (OnUploadComplete != null)
					OnUploadComplete(fileName, result);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnUploadCompleteInternal exception.");
			}
		}

		private void OnUploadReconnectInternal(string fileName, int reconnectAttempt, int sleepInterval)
		{
			try
			{
				if (OnUploadReconnect != null)
					OnUploadReconnect(fileName, reconnectAttempt, sleepInterval);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnUploadReconnectInternal exception.");
			}
		}
		
		/// <summary>
		/// An exception from a subscriber here is logged only, not raised again as another error
		/// event, so a failing error handler cannot call itself over and over.
		/// </summary>
		private void OnUploadErrorInternal(string fileName, UploadError errorCode, int serverExceptionId, string message)
		{
			try
			{
				if (OnUploadError != null)
					OnUploadError(fileName, errorCode, serverExceptionId, message);
			}
			catch (Exception e)
			{
				SysLog.LogError(e, "OnUploadErrorInternal exception.");
			}
		}
	}

	/// <summary>Exception class for upload process.</summary>
	public class XFileException : ApplicationException
	{
		/// <summary>
		/// Defaults to General, but both constructors overwrite it with the code they are given.
		/// </summary>
		public UploadError ErrorCode = UploadError.General;
		/// <summary>Additional exception id.
		/// This will be sent from server.</summary>
		public int ExceptionId = 0;

		/// <summary>
		/// UploadThread catches this type separately and reports ErrorCode and ExceptionId instead
		/// of General and 0.
		/// </summary>
		public XFileException(string message, UploadError code, int excId) : base(message) 
		{
			ErrorCode = code;
			ExceptionId = excId;
		}
		
		/// <summary>Constructor. {params see Exception class}</summary>
		public XFileException(string message, Exception ex, UploadError code, int excId) : base(message, ex)
		{
			// Same as the other constructor, but the cause is also kept as the base exception's
			// InnerException.
			ErrorCode = code;
			ExceptionId = excId;
		}
	}
}
