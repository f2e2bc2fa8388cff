/*
 * Declares the COM contract for a file uploader: IXFile holds connection, proxy and retry settings
 * and commands to start, pause, resume or cancel uploads, and IXFileEvents is the callback
 * interface a client implements to receive each upload's stages, progress, reconnects, errors and
 * result.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace XFile
{
	#region Interfaces

	/// <summary>
	/// The fixed GUID is the identity COM clients bind to, and this interface is IUnknown-based, so
	/// reordering its members changes the vtable layout that compiled clients depend on.
	/// </summary>
	[Guid("C9D8E441-E29A-4c87-880F-77878C6116DA")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IXFile
	{
		string UploadUrl { get; set; }
		string ProxyServer { get; set; }
		string ProxyUser { get; set; }
		string ProxyPassword { get; set; }
		int ProxyPort { get; set; }
		string UserName {get; set;}
		string ServerPath {get; set;}
		int UploadLimit { get; set; }
		bool IsActive { get; }
		int ReconnectInterval { get; set; }
		int ReconnectAttempts { get; set; }

		void StartUploadFile(string fileName, int portionSizeKB);
		void StartUploadFiles(string[] fileNames, int[] portionSizesKB);
		void CancelUpload();
		void PauseUpload();
		void ResumeUpload();
	}

	/// <summary>
	/// Being dispatch-based, these callbacks are invoked by name through IDispatch, which suits
	/// late-bound and scripting clients.
	/// </summary>
	[Guid("31F74E78-56A8-434d-93CF-17D28D933BCE")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IXFileEvents
	{
		void OnUploadStart(string fileName);
		void OnInitializationStart(string fileName);
		void OnInitializationProgress(string fileName, double progress);
		void OnInitializationComplete(string fileName);

		void OnTransferStart(string fileName);
		void OnTransferProgress(string fileName, int transferredKB, int fileSizeKB, double transferSpeedKbs);
		void OnTransferComplete(string fileName);

		void OnFinalizationStart(string fileName);
		void OnFinalizationProgress(string fileName, double progress);
		void OnFinalizationComplete(string fileName);

		void OnUploadComplete(string fileNmae, UploadResult result);
		void OnUploadReconnect(string fileName, int reconnectAttempt, int sleepInterval);
		void OnUploadError(string fileName, UploadError errorCode, int serverExceptionId, string message);
	}

	#endregion

	#region Enums

	/// <summary>
	/// Across COM these values travel as plain integers, so reordering or inserting members changes
	/// what clients receive.
	/// </summary>
	public enum UploadResult
	{
		Cancelled, Success, Exists
	}

	public enum UploadError
	{
		General, IncorrectUsage, Server
	}

	#endregion
}
