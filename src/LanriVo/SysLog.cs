/*
 * Writes timestamped error records, traced messages and a system-information report to one
 * append-only log file whose path is set when the class first loads. The static constructor
 * derives the log and trace.config paths from the application folder and product name, and
 * SetPathToLogs can replace both later. Trace writes only when AppSettings.Debug is on and, if
 * trace.config exists, only for the types listed in it; LogError writes for any exception except
 * ThreadAbortException. Every write opens, appends to and closes the file under one shared lock.
 * Write failures end up in LogError or in a message box and are not thrown to the caller.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Reflection;
using Microsoft.Win32;

namespace LanriVo
{
	/// <summary>
	/// Класс системного лога.
	///  позволяет сохранить лог в log-файл для последующего анализа
	/// </summary>
	public sealed class SysLog
	{
        /// <summary>
        /// Path of the log file that every writer appends to; set by the static constructor,
        /// replaced by SetPathToLogs, and read without a lock.
        /// </summary>
        private static string _LogFileName = "";
        /// <summary>
        /// Path of the optional file that lists which trace types Trace writes.
        /// </summary>
        private static string _TraceConfigPath = "";
		
		/// <summary>
		/// Serializes reading of trace.config between threads calling Trace.
		/// </summary>
		private static Object _ReadTraceSection = new Object();
        /// <summary>
        /// Serializes every append to the log file, so records written from different threads do
        /// not overlap.
        /// </summary>
        private static Object _WriteTraceSection = new Object();
		
		private SysLog()
		{}

        public static string LogFileName
        {
            get { return _LogFileName; }
        }

        // тип логгируемой информации
        public enum Type
        {
            /// <summary>
            /// Starts at 1, so the later members take 2, 3 and so on. Trace matches a member's
            /// name, as given by LogTypeToString, against the lines of trace.config.
            /// </summary>
            Empty = 1,

            #region Backup,Restore,FileWathcer
            LoadRecoverData,
            FillRecoverdataFromDB,
            fmMessage,
            RecoverFilesFromServer,
            RecoveryProviders,
            LiveProtect,
            LocalBackup,
            #endregion

            #region Cleaner,XFile,VSBackup
            UnInstallCleaner,
            XFile,
            XFileClient,
            VSBackup,
            VSBackupClient,
            #endregion
            
            FileWatcher
        }

        static SysLog()
        {
            // Application folder plus a backslash; every path below is built on it.
            string partPath = Services.VALSAFENApplicationPath + "\\";

            // Генерим имя $AppName_yyyyMMdd_hh-mm-ss.log
            string appName = System.Windows.Forms.Application.ProductName;
            // Date as yyyy-MM-dd, then an underscore, then the culture's long time pattern with
            // colons turned into dashes so the result can be used in a file name.
            string date = System.DateTime.Now.ToString("yyyy-MM-dd") +
                "_" + System.DateTime.Now.ToString("T").Replace(":", "-");

            // Create Folder 'Logs' in root folder 
            try
            {
                DirectoryInfo logDir = new DirectoryInfo(partPath + "Logs");
                if (!logDir.Exists)
                    logDir.Create();
                // With the Logs folder in place, the prefix becomes the app folder, then Logs,
                // then the product name and an underscore. The trace file is then
                // <prefix>trace.config and the log is <prefix><date>.log.
                partPath = partPath + "Logs\\" + appName + "_";
            } 
            catch
            {
                // If checking or creating the folder throws, both files go straight into the
                // application folder with the same name prefix.
                partPath = partPath + appName + "_";
            }

            // Строим имя trace- файла $AppPath\$AppName.trace.config 
            _TraceConfigPath = partPath + "trace.config";
            
            // трэйсим пока в 1 файл, под именем : $AppName_yyyyMMdd_hh-mm-ss.log
            // в папке с приложением платформы ( по умолчанию )
            _LogFileName = partPath + date + ".log";
        }

        /// <summary>
        /// Устанавливает папку в которой логи. Если папки нет - она будет создана.
        /// </summary>
        /// <param name="logFileName">папка с логами</param>
        public static void SetPathToLogs(string logFileName)
        {
            // Keeps the default Logs folder under the application folder and changes only the
            // file-name prefix.
            SetPathToLogs(Services.VALSAFENApplicationPath + "\\Logs", logFileName);
        }

        /// <summary>
        /// Устанавливает папку в которой логи. Если папки нет - она будет создана.
        /// </summary>
        /// <param name="logFolder">папка с логами</param>
        /// <param name="logFileName">имя файла лога</param>
        public static void SetPathToLogs(string logFolder, string logFileName)
        {
            // Only rebuilds both paths, in the same shape as the static constructor. The folder is
            // not checked or created here, and the timestamp is taken at this call, so later
            // writes go to a file named for this moment.
            string partPath = logFolder + "\\" + logFileName + "_";

            // Строим имя trace- файла $AppPath\$AppName.trace.config 
            _TraceConfigPath = partPath + "trace.config";

            string date = System.DateTime.Now.ToString("yyyy-MM-dd") +
                "_" + System.DateTime.Now.ToString("T").Replace(":", "-");
            
            // трэйсим пока в 1 файл, под именем : $AppName_yyyyMMdd_hh-mm-ss.log
            // в папке с приложением платформы ( по умолчанию )
            _LogFileName = partPath + date + ".log";
            
        }

        /// <summary>
        /// Список версий для каждого дополнительного*.dll файла
        /// </summary>
        /// <param name="dirName"></param>
        /// <returns></returns>
        private static StringCollection GetDllVersions(string dirName)
        {
            StringCollection result = new StringCollection();
            DirectoryInfo dir = new DirectoryInfo( dirName);
            // A missing folder gives an empty list rather than an exception.
            if (!dir.Exists)
                return result;
            // Only files directly in the folder are listed; subfolders are not searched.
            foreach (FileInfo file in dir.GetFiles())
            {
                // The extension match ignores case through ToLower, so .DLL and .Exe count too.
                if (file.Extension.ToLower() == ".dll" || file.Extension.ToLower() == ".ocx" || 
                    file.Extension.ToLower() == ".exe")
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(file.FullName);
                    // One line per file, "<full path> v.<FileVersion>"; a null FileVersion formats
                    // as empty text after "v.".
                    result.Add(String.Format("{0} v.{1}", file.FullName, fvi.FileVersion));
                }
            }
            return result;
        }

        /// <summary>
        /// Строка информации для COM класса
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private static string GetCOMInfo(Guid guid)
        {
            string strError = string.Format("COM Server {0} error. ", guid);

            // Guid.ToString() gives the digits without braces, so the braces are added to match
            // the CLSID key name.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + guid.ToString() + "}"))
            {
                // Each lookup step that fails returns the shared prefix plus a reason instead of
                // throwing.
                if (key == null)
                {
                    return strError + "Guid Not find in register.";
                }

                using (RegistryKey serverKey = key.OpenSubKey(@"InprocServer32"))
                {
                    if (serverKey == null)
                    {
                        return strError + "InprocServer32 Not find in register.";
                    }

                    // An empty name reads the key's (default) value; anything other than a string
                    // counts as missing.
                    string filePath = serverKey.GetValue("") as string;
                    if (filePath == null)
                    {
                        return strError + "Not (default) find InprocServer32 key.";
                    }

                    FileInfo fi = new FileInfo(filePath);
                    if (!fi.Exists)
                    {
                        return string.Format("{0}File {1} not exist.", strError, fi.FullName);
                    }

                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fi.FullName);
                    // The CLSID key's own default value is added when it is a string, as "<guid>
                    // <name> <path> <version>"; otherwise the line is "<guid> <path> <version>".
                    string coreName = key.GetValue("") as string;
                    if (coreName != null)
                    {
                        return string.Format("{0} {1} {2} {3}", guid, coreName, filePath, fvi.FileVersion);
                    }

                    return string.Format("{0} {1} {2}", guid, filePath, fvi.FileVersion);
                }
            }
        }
        
        /// <summary>
		/// Логирует системную информацию
		/// </summary>
		public static void LogSystemInfo()
        {
            // The report is built first and written in one piece afterwards. If building throws,
            // the error is logged and whatever was gathered so far is still written.
            StringBuilder sb = new StringBuilder();
            try
            {
                DateTime now = DateTime.Now;
                sb.Append(now.ToString());
                sb.Append("  Start Log.");
                sb.Append(Environment.NewLine);
                sb.Append("OSVersion : ");
                sb.Append(Environment.OSVersion.ToString());
                sb.Append(Environment.NewLine);
                sb.Append("FWVersion : ");
                sb.Append(Environment.Version.ToString());
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);

                sb.Append("-------------- Loaded Assemblies ---------------------");
                sb.Append(Environment.NewLine);

                foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Assemblies from the global assembly cache get a GAC marker before their
                    // location.
                    if (item.GlobalAssemblyCache)
                    {
                        sb.Append("  GAC");
                    }
                   
                    sb.Append(" ");
                    // A dynamic assembly has no file, and its Location throws.
                    sb.Append(item.IsDynamic ? string.Empty : item.Location);
                    sb.Append(" ");
                    sb.Append(item.ToString());

                    // The file version comes from AssemblyFileVersionAttribute when the assembly
                    // declares one; otherwise the line ends at the assembly's full name.
                    if (Attribute.IsDefined(item, typeof(AssemblyFileVersionAttribute)))
                    {
                        AssemblyFileVersionAttribute vAttr =
                                        (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(item,
                                                                typeof(AssemblyFileVersionAttribute));
                        if (vAttr != null)
                        {
                            sb.Append(", FileVersion=");
                            sb.Append(vAttr.Version.ToString());
                        }
                    }
                    sb.Append(Environment.NewLine);
                }

                sb.Append("-------------- DLL Version ---------------------");
                sb.Append(Environment.NewLine);

                // Versions of .dll, .ocx and .exe files in the application folder, then in its dll
                // subfolder; a missing subfolder adds nothing.
                IList dlls = GetDllVersions(LanriVo.Services.VALSAFENApplicationPath);
                foreach (string s in dlls)
                {
                    sb.Append(s);
                    sb.Append(Environment.NewLine);
                }

                dlls = GetDllVersions(LanriVo.Services.VALSAFENApplicationPath + "\\dll");
                foreach (string s in dlls)
                {
                    sb.Append(s);
                    sb.Append(Environment.NewLine);
                }

                sb.Append("-------------- COM Version ---------------------");
                sb.Append(Environment.NewLine);
                // Registry and file details for one fixed COM class id; GetCOMInfo turns lookup
                // failures into a text line.
                sb.Append(GetCOMInfo(new Guid("{5fae29a9-2e83-46f0-bb68-e7ab330eda1b}")));
                sb.Append(Environment.NewLine);
                sb.Append("------------------------------------------------");
                sb.Append(Environment.NewLine);
            }
            catch (Exception ex)
            {
                SysLog.LogError(ex, "Syslog.LogSystemInfo");
            }

            // Same lock as every other write, so lines from different threads are never
            // interleaved inside one file write. A write error goes to LogError, as above.
            try
            {
                lock (_WriteTraceSection)
                {
                    using (StreamWriter sw = new StreamWriter(_LogFileName, true))
                    {
                        sw.WriteLine(sb.ToString());
                        sw.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                SysLog.LogError(ex, "Syslog.LogSystemInfo");
            }
        }

        public static void LogError(Exception ex, string msg, params object[] args)
        {
            // The message is formatted before LogError's own try block, so a format string that
            // does not match args throws FormatException to the caller.
            LogError(ex, String.Format(msg, args));
        }

		/// <summary>
		/// Записывает сообщение об ошибке и описание исключения
		/// </summary>
		/// <param name="ex">Исключение</param>
		/// <param name="msg">Сообщение</param>
        public static void LogError(Exception ex, string msg)
        {
            try
            {
                // A ThreadAbortException is dropped without a record.
                if (ex is System.Threading.ThreadAbortException)
                    return;
                
                DateTime now = DateTime.Now;
                // Timestamp plus milliseconds padded to three digits, e.g. 7 ms gives ":007: ".
                string strLog = now.ToString() + ":" + now.Millisecond.ToString("D3") + ": ";

                if (ex != null)
                    strLog = strLog + ex.GetType().ToString() + " : ";

                // Line breaks in the message become spaces so the header stays on one line. "\r\n"
                // is replaced first so a Windows line break yields one space, not two.
                strLog += msg.Replace("\r\n", " ").Replace("\n", " ") + Environment.NewLine;

                // With an exception, the record carries its message and stack trace. Without one,
                // it carries the current call stack, so a null exception still shows where
                // LogError was called from.
                if (ex != null)
                {
                    strLog = strLog + "Message = " + ex.Message +
                        Environment.NewLine + ex.StackTrace;
                }
                else
                {
                    strLog = strLog + "StackTrace = " + Environment.StackTrace;
                }
                strLog += Environment.NewLine;

                lock (_WriteTraceSection)
                {
                    // Append mode creates the file on first use; opening and closing per record
                    // keeps nothing held open between calls.
                    StreamWriter sw = new StreamWriter(_LogFileName, true);
                    sw.Write(strLog);
                    sw.Close();
                }
            }
            catch (Exception exp)
            {
                // Last resort when the record cannot be built or written, for example because msg
                // is null or the file is locked: the details go to a modal message box instead.
                System.Windows.Forms.MessageBox.Show(
                    "Error at LogError: " + exp.Message + Environment.NewLine +
                    "Exception: " + (ex != null ? ex.Message : string.Empty) + Environment.NewLine +
                    "Message: " + msg);
            }
        }

        public static string LogTypeToString(Type type)
        {
            // The listed cases return the same text as the member's ToString, and the default
            // covers the other members, so each member maps to its own name.
            switch (type)
            {
                case Type.Empty:
                    return "Empty";
                case Type.LoadRecoverData :
                    return "LoadRecoverData";
                case Type.FillRecoverdataFromDB :
                    return "FillRecoverdataFromDB";
                case Type.fmMessage :
                    return "fmMessage";
                case Type.RecoverFilesFromServer :
                    return "RecoverFilesFromServer";
                case Type.RecoveryProviders :
                    return "RecoveryProviders";
                case Type.LiveProtect :
                    return "LiveProtect";
                case Type.LocalBackup:
                    return "LocalBackup";
                case Type.XFile:
                    return "XFile";
                case Type.FileWatcher :
                    return "FileWatcher";

                default: return type.ToString();
            }
        }

        /// <summary>
        /// Untyped trace; when a trace.config exists, it is written only if the file lists "Empty".
        /// </summary>
        public static void Trace(string msg)
        {
            Trace(Type.Empty, msg);
        }

        public static void Trace(string msg, params object[] args)
        {
            // Formats even when tracing is off; a format string that does not match args throws to
            // the caller.
            Trace(Type.Empty, String.Format(msg, args));
        }
      
        /// <summary>
        /// Метод трэйса. Осуществляет трэйс для событий type, которые указаны в конфиг файле
        /// </summary>
        /// <param name="msg"></param>
        ///<param name="traceType">Тип трэйса. См enum TypeTrace</param>
        public static void Trace(Type traceType, string msg)
        {
            // Tracing is off entirely unless AppSettings.Debug is true.
            if (!AppSettings.Debug)
                return;

            try
            {
                #region Check for trace.config
                // Without a trace.config every type is traced; with one, only the types named on
                // its lines are traced.
                if (File.Exists(_TraceConfigPath))
                {
                    StringCollection tracesList = new StringCollection();
                    lock (_ReadTraceSection)
                    {
                        try
                        {
                            using (StreamReader sr = new StreamReader(_TraceConfigPath))
                            {
                                string strLine;
                                while ((strLine = sr.ReadLine()) != null)
                                {
                                    // Lines are trimmed, and the match below is exact and
                                    // case-sensitive, so "xfile" does not enable XFile.
                                    tracesList.Add(strLine.Trim());
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A read error is logged; the list then holds only the lines read
                            // before it, so the type may be filtered out.
                            SysLog.LogError(e, "Error at Trace()");
                        }
                    }

                    // проверка на возможность трейсирования
                    if (!tracesList.Contains(LogTypeToString(traceType)))
                        return;
                }
                #endregion

                DateTime now = DateTime.Now;
                string strTrace = now.ToString() + ":" + now.Millisecond.ToString("D3");

                // Typed entries read "<time>:<ms>: XFile >> msg"; Empty ones drop the type, as
                // "<time>:<ms> >> msg".
                if (traceType != Type.Empty)
                    strTrace = strTrace + ": " + traceType + " >> " + msg;
                else
                    strTrace = strTrace + " >> " + msg;

                lock (_WriteTraceSection)
                {
                    using (StreamWriter sw = new StreamWriter(_LogFileName, true))
                    {
                        sw.WriteLine(strTrace);
                        sw.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a write error, is shown in a message box and not thrown.
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }
    }
}
