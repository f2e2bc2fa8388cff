/*
 * Holds the attributes of one file to be sent to a server as plain settable properties: its path,
 * a GUID string, user name, server folder, existence flag, size and checksum. It can also measure
 * the local file's size. GetLocalSize traces its start and end under the XFile trace type, logs
 * any failure through SysLog.LogError, and rethrows it wrapped with the object's ToString text.
 */
using System;
using System.IO;

using LanriVo;

namespace XFile
{
    /// <summary>
    /// Хранит атрибуты файла, который будет передаваться на сервер
    /// </summary>
    public class UploadFileInfo
    {
        private string _fileName = string.Empty;
        private string _guid = string.Empty;
        private string _userName = string.Empty;
        private string _serverDirPath = string.Empty;
        /// <summary>
        /// Defaults: Exists starts true and Size starts at -1 until they are set.
        /// </summary>
        private bool _exists = true;
        private long _size = -1;
        private string _checkSum = string.Empty;


        /// <summary>
        /// Полное имя файла
        /// </summary>
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        public string GUID
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// Путь на сервере, куда надо сохранить файл. Тот системный код, который возвращает сервер
        /// </summary>
        public string ServerDirPath
        {
            get { return _serverDirPath; }
            set { _serverDirPath = value; }
        }

        public bool Exists
        {
            get { return _exists; }
            set { _exists = value; }
        }

        public long Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public string CheckSum
        {
            get { return _checkSum; }
            set { _checkSum = value; }
        }

        /// <summary>
        /// Возвращает размер локального файла
        /// </summary>
        /// <returns></returns>
        public long GetLocalSize()
        {
            try
            {
              SysLog.Trace(SysLog.Type.XFile, "Start to get local file size: FileName: " + FileName);
              
              // An empty FileName, which is the default, makes FileInfo throw; the exception is
              // caught and wrapped below.
              FileInfo file = new FileInfo(FileName);
              // Reads the size from disk on each call without updating the Size property; a
              // missing file or a folder path throws here.
              long size = file.Length;
              SysLog.Trace(SysLog.Type.XFile, "Finish to get local file size: FileName: " + FileName + ", Size: " + size.ToString());
              
              return size;
            }
            catch (Exception ex)
            {
              string message = "Can't detect local file size: " + this.ToString();
              SysLog.LogError(ex, message);
              
              // The original exception is kept as InnerException, and the message includes every
              // property, via ToString, to identify the file.
              throw new ApplicationException(message, ex);
            }
        }

        /// <summary>
        /// override ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // All seven properties as Name=value pairs joined by ", "; a fresh object gives
            // Exists=True, Size=-1 and empty strings for the rest.
            return "FileName=" + FileName +
                ", GUID=" + GUID +
                ", UserName=" + UserName +
                ", ServerDirPath=" + ServerDirPath +
                ", Exists=" + Exists.ToString() +
                ", Size=" + Size.ToString() +
                ", CheckSum=" + CheckSum;
        }
        

    }
}
