/*
 * Static helpers for the logging code and the rest of the program: a random moment between two
 * times, the path and folder of the assembly holding this class, a call into msvcrt's _controlfp,
 * and the Version value read from the registry. SysLog builds its default log and trace file paths
 * from VALSAFENApplicationPath, and CurrentVersion reports its own failures through
 * SysLog.LogError, so the two classes depend on each other.
 */
using System;
using System.IO;
using System.Runtime.InteropServices; //for DllImport
using System.Reflection;
using System.Windows.Forms; //Application.ProductName
using Microsoft.Win32;

namespace LanriVo
{
	/// <summary>
	/// Общий класс, не знающий специфику проекта.
	/// Summary description for Services.
	/// </summary>
	public sealed class Services
	{
        /// <summary>
        /// Функция из стандартной библиотеки msvcrt
        /// </summary>
        /// <param name="controlword"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        [DllImport("msvcrt.dll")]		
		public static extern uint _controlfp(uint controlword, uint mask);

		/// <summary>
		/// Private constructor: the class has only static members and is never instantiated.
		/// </summary>
		private Services()
		{
		}

		#region Random time
		/// <summary>
		/// One Random, created with the class and shared by every GetRandomTime call.
		/// </summary>
		private static Random _randObj = new Random();

        public static DateTime GetRandomTime(DateTime leftBountTime, DateTime rightBountTime)
        {
            TimeSpan timeIntervalSpan = rightBountTime - leftBountTime;
            // NextDouble is in [0, 1), so the offset runs from zero up to, but not including, the
            // whole span. For example, 10:00 to 10:01 gives a span of 60 s, and NextDouble 0.25
            // gives 15 s, returning 10:00:15. If the right bound is earlier, the span is negative
            // and the result lies between the two bounds, below the left one.
            double interval = _randObj.NextDouble() * timeIntervalSpan.TotalSeconds;
            return leftBountTime.AddSeconds(interval);
        }
        #endregion

        public static string AssemblyParh
        {
            get
            {
                // Full path of the file that holds the assembly defining Services, not of the
                // entry executable.
                return Assembly.GetAssembly(typeof(Services)).Location;
            }
        }

        public static string VALSAFENApplicationPath
        {
            get
            {
                // Folder of that file with no trailing separator; callers append a backslash
                // themselves.
                return new FileInfo(AssemblyParh).DirectoryName;
            }
        }

        /// <summary>
        /// Устанавливает управляющее слово FPU
        /// </summary>
        public static void FW11_GDI_BugFix()
        {
            // Passes a fixed control word and mask to _controlfp; the value it returns is
            // discarded.
            _controlfp( 0x0008001f, 0x00000010 );
        }
        
        /// <summary>
        /// Получаем номер текущей версии
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                try
                {
                    RegistryKey valsafenKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\VALSAFEN");
                    // A missing SOFTWARE\VALSAFEN key makes OpenSubKey return null, so this line
                    // throws NullReferenceException, which the last catch turns into an empty
                    // string.
                    object version = valsafenKey.GetValue("Version");
                    valsafenKey.Close();
                    // If the Version value is absent, GetValue returns null and the cast passes it
                    // through, so the caller gets null rather than an empty string.
                    return (string)version;
                }
                catch (System.Security.SecurityException ex)
                {
                    SysLog.LogError(ex, "You don't have permissions to access version registry key");
                    return string.Empty;
                }
                catch (System.ObjectDisposedException ex)
                {
                    SysLog.LogError(ex, "Registry key containing version number is closed.");
                    return string.Empty;
                }
                catch (System.ArgumentNullException ex)
                {
					SysLog.LogError(ex, "Cannot obtain version number. Registry key entry is empty");
                    return string.Empty;
                }
                catch (System.UnauthorizedAccessException ex)
                {
					SysLog.LogError(ex, "You don't have permissions to access version registry key");
                    return string.Empty;
                }
                catch(System.NullReferenceException ex)
                {
                    SysLog.LogError(ex, "Version registry key not found");
                    return string.Empty;
                }
            }
        }
    }
}
