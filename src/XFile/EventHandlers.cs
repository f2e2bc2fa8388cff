namespace XFile
{
	/// <summary>Handles finalization start event.</summary>
	public delegate void FinalizationStartEventHandler(string fileName);
	/// <summary>Handles finalization progress event.</summary>
	public delegate void FinalizationProgressEventHandler(string fileName, double progress);
	/// <summary>Handles finalization complete event.</summary>
	public delegate void FinalizationCompleteEventHandler(string fileName);
}
