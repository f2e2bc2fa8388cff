/*
 * Talks to an upload server over HTTP to upload a file in portions and resume it.
 * GetServerFileInfo sends a query carrying the file's identity in custom headers. It reads back
 * whether the server has the file, its stored size and its checksum. UploadFilePart posts the
 * bytes that start at that stored size and, when the server reports a larger size, writes the new
 * size into the same UploadFileInfo, so a caller can repeat it. Both methods judge success by the
 * Status response header and turn server-reported errors into exceptions through
 * ThrowServerException.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using LanriVo;

namespace XFile
{
    /// <summary>
    /// Implements client-server access.
    /// </summary>
    public class ServerAccess
    {
        /// <summary>
        /// Url of server.
        /// </summary>
        public string ServerUrl
        {
            set { _serverUrl = value;}
            get { return _serverUrl; }
        }

        /// <summary>
        /// Settings of proxy.
        /// </summary>
        public ProxySettings Proxy
        {
            get { return _proxySettings; }
        }

        /// <summary>
        /// Url of server.
        /// </summary>
        private string _serverUrl = string.Empty;

        /// <summary>
        /// Settings of proxy.
        /// </summary>
        private ProxySettings _proxySettings = new ProxySettings();

        /// <summary>
        /// Request timeout.
        /// </summary>
        private const int _requestTimeout = 3600000; // one hour

        /// <summary>
        /// Returns information about some file from server.
        /// </summary>
        /// <param name="clientFileInfo">Client infromation about file.</param>
        public UploadFileInfo GetServerFileInfo(UploadFileInfo clientFileInfo)
        {
            // Names the current stage so the catch blocks can report where a failure happened.
            string step = string.Empty;

            try
            {
                // filling request
                SysLog.Trace(SysLog.Type.XFile, "Build GetServerFileInfo HTTP request: " + "ClientFileInfo: " + clientFileInfo );
                step = "building request";
                // No method is set, so the request uses the HttpWebRequest default of GET. Upload
                // 0 and PortionSize 0 mark it as a query that carries no data.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUrl);
                webRequest.Proxy = _proxySettings.Proxy;
                
                // setting additional headers
                webRequest.Headers["Upload"] = "0";
                // Name fields are sent as Base64 of their UTF-8 bytes so any characters fit in a
                // header; for example, abc becomes YWJj. A null name makes the encoder throw,
                // which ends in the last catch as a wrapped ApplicationException.
                webRequest.Headers["FileName"] = EncodingToBase64( clientFileInfo.FileName );
                webRequest.Headers["GUID"] = clientFileInfo.GUID;
                webRequest.Headers["UserName"] = EncodingToBase64( clientFileInfo.UserName );
                webRequest.Headers["ServerDirPath"] = EncodingToBase64( clientFileInfo.ServerDirPath );
                webRequest.Headers["PortionSize"] = "0";

                webRequest.Timeout = _requestTimeout;
                webRequest.KeepAlive = false;
                // With KeepAlive off and HTTP 1.0, each call opens its own connection.
                webRequest.ProtocolVersion = HttpVersion.Version10;

                // getting response from server
                SysLog.Trace(SysLog.Type.XFile, "Start to send GetServerFileInfo HTTP request: " + "ClientFileInfo: " + clientFileInfo );
                step = "sending request";
                // GetResponse throws WebException for transport failures and HTTP error statuses.
                // That exception is logged with the stage and rethrown unchanged.
                WebResponse webResponse = webRequest.GetResponse();

                // reading from response
                SysLog.Trace(SysLog.Type.XFile, "Start to analize GetServerFileInfo HTTP response: " + "ClientFileInfo: " + clientFileInfo );
                step = "studing response";
                // A missing or unreadable Status parses as false, so the response is handled as an
                // error.
                if( !this.BoolParse(webResponse.Headers["Status"]) )
                {
                    this.ThrowServerException( webResponse );
                }

                // The reply supplies only Exists, Size and CheckSum; the identity fields are
                // copied from the request. A missing Size parses as 0, so a following upload would
                // start at the beginning of the file.
                UploadFileInfo serverFileInfo = new UploadFileInfo();
                serverFileInfo.FileName = clientFileInfo.FileName;
                serverFileInfo.GUID = clientFileInfo.GUID;
                serverFileInfo.UserName = clientFileInfo.UserName;
                serverFileInfo.ServerDirPath = clientFileInfo.ServerDirPath;
                serverFileInfo.Exists = this.BoolParse( webResponse.Headers["Exists"] );
                serverFileInfo.Size = this.LongParse( webResponse.Headers["Size"] );
                serverFileInfo.CheckSum = webResponse.Headers["CheckSum"];

                SysLog.Trace(SysLog.Type.XFile, "Finish to analize GetServerFileInfo HTTP response: " + "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo );
                webResponse.Close();

                return serverFileInfo;
            }
            catch( ApplicationException ex )
            {
                // This catch comes before the generic one, so ApplicationException, including the
                // one from ThrowServerException, passes through unwrapped. Only other exception
                // types get wrapped below.
                SysLog.LogError( ex, "Server responce contains error" );
                throw;
            }
            catch( WebException ex )
            {
                SysLog.LogError( ex, "GetServerFileInfo failed on the stage of " + step + ".ClientFileInfo: " + clientFileInfo + "." );
                throw;
            }
            catch( Exception ex )
            {
                string message = "GetServerFileInfo failed on the stage of " + step + ".ClientFileInfo: " + clientFileInfo;
                SysLog.LogError( ex, message );
                throw new ApplicationException( message, ex );
            }
        }

        /// <summary>
        /// Uploads some part of file to server.
        /// </summary>
        /// <param name="clientFileInfo">Client information about file.</param>
        /// <param name="serverFileInfo">Server information about file.</param>
        /// <param name="filePartSize">Size of part of file that needs to be uploaded.</param>
        public void UploadFilePart(UploadFileInfo clientFileInfo, UploadFileInfo serverFileInfo, int filePartSize)
        {
            string step = string.Empty;
            try
            {
                // filling request
                SysLog.Trace(SysLog.Type.XFile, "Build UploadFilePart HTTP request: " + "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo );
                step = "building request";
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUrl);
                // ContentLength equals filePartSize, and the buffer written below has exactly that
                // length.
                webRequest.Method = "POST";
                webRequest.ContentLength = filePartSize;
                webRequest.AllowWriteStreamBuffering = true;
                webRequest.Proxy = _proxySettings.Proxy;

                // setting additional headers
                webRequest.Headers["Upload"] = "1";
                webRequest.Headers["FileName"] = EncodingToBase64( clientFileInfo.FileName );
                webRequest.Headers["GUID"] = clientFileInfo.GUID;
                webRequest.Headers["UserName"] = EncodingToBase64( clientFileInfo.UserName );
                webRequest.Headers["ServerDirPath"] = EncodingToBase64( clientFileInfo.ServerDirPath );
                // Tells the server how many bytes this request carries.
                webRequest.Headers["PortionSize"] = filePartSize.ToString();

                webRequest.Timeout = _requestTimeout;
                webRequest.KeepAlive = false;
                webRequest.ProtocolVersion = HttpVersion.Version10;

                // preparing to data sending
                SysLog.Trace(SysLog.Type.XFile, "Write data into UploadFilePart HTTP request: " + "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo );
                step = "writeing data into request";
                // Resumes at the server's current size: the file is positioned at
                // serverFileInfo.Size and filePartSize bytes are read into one buffer. The caller
                // should keep filePartSize within the bytes left after that offset, since the full
                // buffer length is sent.
                using( FileStream fileStream = File.OpenRead( clientFileInfo.FileName ) )
                using( Stream networkStream = webRequest.GetRequestStream() )
                {
                    fileStream.Seek( serverFileInfo.Size, SeekOrigin.Begin );

                    // The whole portion is held in memory at once, so filePartSize bounds memory
                    // use per call.
                    byte[] buffer = new byte[ filePartSize ];
                    fileStream.Read( buffer, 0, filePartSize );

                    fileStream.Close();

                    networkStream.Write( buffer, 0, buffer.Length );
                    networkStream.Close();
                }

                // getting response from server
                SysLog.Trace(SysLog.Type.XFile, "Send UploadFilePart HTTP request: " + "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo );
                step = "sending request";
                WebResponse webResponse = webRequest.GetResponse();


                //reading response
                SysLog.Trace(SysLog.Type.XFile, "Start to analize UploadFilePart HTTP response: " + "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo );
                step = "studing response";
                if( !this.BoolParse(webResponse.Headers["Status"]) )
                {
                    this.ThrowServerException( webResponse );
                }
                
                // serverFileInfo is updated in place. Its identity fields and Exists change before
                // the size check, while Size changes only after the check passes.
                serverFileInfo.FileName = clientFileInfo.FileName;
                serverFileInfo.GUID = clientFileInfo.GUID;
                serverFileInfo.UserName = clientFileInfo.UserName;
                serverFileInfo.ServerDirPath = clientFileInfo.ServerDirPath;
                serverFileInfo.Exists = this.BoolParse( webResponse.Headers["Exists"] );
                long serverFileSize = this.LongParse( webResponse.Headers["Size"] );
                // The server must report growth. Example: stored size 1000, portion 500 and a
                // reply of 1500 set Size to 1500 for the next call. A reply of 1000 or less raises
                // an ApplicationException, which the first catch logs and rethrows.
                if( serverFileSize <= serverFileInfo.Size )
                {
                    webResponse.Close();
                    throw new ApplicationException( "Upload does not occur for some reason!" );
                }
                serverFileInfo.Size = serverFileSize;

                SysLog.Trace(SysLog.Type.XFile, "Finish to analize UploadFilePart HTTP response: " + "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo );
                webResponse.Close();
            }
            catch( ApplicationException ex )
            {
                SysLog.LogError( ex, "Server responce contains error" );
                throw;
            }
            catch( WebException ex )
            {
                SysLog.LogError( ex, "UploadFilePart failed on the stage of " + step + ".ClientFileInfo: " + clientFileInfo + "." );
                throw;
            }
            catch( Exception ex )
            {
                string message = "UploadFilePart failed on the stage of " + step + " for " + _serverUrl + " server. " +
                    "ClientFileInfo: " + clientFileInfo + ". ServerFileInfo: " + serverFileInfo + ". FilePartSize: " + filePartSize;
                SysLog.LogError( ex, message );
                throw new ApplicationException( message, ex );
            }
        }

        /// <summary>
        /// Converting string into bool value.
        /// </summary>
        /// <param name="sVal">String needs to be converted.</param>
        /// <returns>Converted bool value.</returns>
        private bool BoolParse( string sVal )
        {
            // Accepts TRUE, YES, FALSE or NO in any letter case; other text falls back to integer
            // parsing, where any nonzero number is true. Examples: yes gives true, 0 gives false,
            // 2 gives true, and abc parses to 0 and gives false. A null input throws inside, is
            // logged and returns false.
            try
            {
                string val = sVal.ToUpper();
                if( val == "TRUE" || val == "YES" )
                {
                    return true;
                }
                if( val == "FALSE" || val == "NO" )
                {
                    return false;
                }

                int value = this.IntParse( sVal );
                return value == 0 ? false : true;
            }
            catch( Exception ex )
            {
                SysLog.LogError( ex, "BoolParse failed for " + sVal);
                return false;
            }
        }

        /// <summary>
        /// Converting string into inetger value.
        /// </summary>
        /// <param name="sVal">String needs to be converted.</param>
        /// <returns>Converted integer value.</returns>
        private int IntParse( string sVal )
        {
            // Invalid, overflowing or null text is logged and yields 0 instead of throwing, so a
            // missing ExceptionId header becomes 0.
            try
            {
                return int.Parse( sVal );
            }
            catch( Exception ex )
            {
                SysLog.LogError( ex, "IntParse failed for " + sVal);
                return 0;
            }
        }

        /// <summary>
        /// Converting string into long integer value.
        /// </summary>
        /// <param name="sVal">String needs to be converted.</param>
        /// <returns>Converted long integer value.</returns>
        private long LongParse( string sVal )
        {
            // Same fallback as IntParse: a missing or bad Size header becomes 0, and both upload
            // methods then use it as a file size.
            try
            {
                return long.Parse( sVal );
            }
            catch( Exception ex )
            {
                SysLog.LogError( ex, "LongParse failed for " + sVal );
                return 0;
            }
        }

        /// <summary>
        /// Encodes unicode string into base64 string.
        /// </summary>
        /// <param name="unicodeString">String needs to be encoded.</param>
        /// <returns>Encoded string.</returns>
        private string EncodingToBase64( string unicodeString )
        {
            // The UTF-8 bytes are what get Base64-encoded, so non-ASCII names survive the round
            // trip through EncodingFromBase64.
            byte[] vector = UTF8Encoding.UTF8.GetBytes( unicodeString );
            return Convert.ToBase64String( vector );
        }
        
        /// <summary>
        /// Decodes base64 string into unicode string.
        /// </summary>
        /// <param name="base64String">String needs to be decoded.</param>
        /// <returns>Decoded string.</returns>
        private string EncodingFromBase64( string base64String )
        {
            // Inverse of EncodingToBase64. Malformed Base64 throws FormatException, which is not
            // caught here.
            byte[] vector = Convert.FromBase64String( base64String );
            return UTF8Encoding.UTF8.GetString( vector );
        }

        /// <summary>
        /// Throws exception for a wrong responce from server.
        /// </summary>
        /// <param name="webResponse">Responce from server.</param>
        private void ThrowServerException( WebResponse webResponse )
        {
            // Handles two error shapes. With an Error header, its Base64 UTF-8 text and the
            // ExceptionId number become an XFileException tagged UploadError.Server. Otherwise the
            // body is read as ASCII and joined with every header into the message of a plain
            // ApplicationException. The response is closed before either throw.
            if( webResponse.Headers["Error"] != null )
            {
                string serverError = this.EncodingFromBase64( webResponse.Headers["Error"] );
                int exceptionTypeId = IntParse( webResponse.Headers["ExceptionId"] );
                webResponse.Close();
                throw new XFileException( serverError, UploadError.Server, exceptionTypeId );   
            }

            Stream netStream = webResponse.GetResponseStream();
            StreamReader reader = new StreamReader( netStream, System.Text.Encoding.ASCII );
            string body = reader.ReadToEnd();

            string error = "Incorrect responce from server: " + Environment.NewLine;
            // Each header is added as name: value on its own line, followed by the body text.
            foreach( string key in webResponse.Headers.Keys )
            {
                error += key + ": " + webResponse.Headers[key] + Environment.NewLine;
            }
            
            error += body;

            webResponse.Close();
            throw new ApplicationException( error );
        }
    }
}
