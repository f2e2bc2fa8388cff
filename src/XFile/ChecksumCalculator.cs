using System;
using System.Security.Cryptography;

namespace XFile
{
	/// <summary>Delegate of checksum progress event</summary>
	public delegate void ChecksumProgressEventHandler(long calculatedSize, long fullSize);

	/// <summary>Delegate of checksum calculator method</summary>
	internal delegate string ChecksumCalculatorDelegate(string fileName, long partSize);
}
