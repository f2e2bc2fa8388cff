// Stand-in for the upload server that XFile sends files to, which is not part of this project.
// It speaks what XFile's ServerAccess sends, on 127.0.0.1 with HttpListener, and keeps the files
// it receives under a folder of its own. Run it as: mono UploadServer.exe PORT FOLDER
using System;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Text;
using System.Threading;

namespace UploadServer
{
    public class Server
    {
        /// <summary>ExceptionId sent with a refused request.</summary>
        public const int NoUserExceptionId = 1;

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public Server(int port, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Upload server at http://127.0.0.1:{0}/ keeps files under {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        /// <summary>Where the server keeps a file: FOLDER/user name/server path/file name.</summary>
        public string FilePath(string userName, string serverDirPath, string fileName)
        {
            string name = fileName.Replace('\\', '/');
            return Path.Combine(_folder, userName, serverDirPath.Replace('\\', '/').TrimStart('/'), name.Substring(name.LastIndexOf('/') + 1));
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                Answer(context.Request, context.Response);
            }
        }

        /// <summary>
        /// Upload "1" appends the body to the file; both kinds of request are answered with the state
        /// of the bytes held: Status, Exists, Size and CheckSum (CRC-32 as lowercase hex).
        /// </summary>
        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                string userName = FromBase64(request.Headers["UserName"]);
                if (userName.Length == 0)
                {
                    response.AddHeader("Status", "false");
                    response.AddHeader("Error", Convert.ToBase64String(Encoding.UTF8.GetBytes("No user name was given")));
                    response.AddHeader("ExceptionId", NoUserExceptionId.ToString());
                    return;
                }
                string path = FilePath(userName, FromBase64(request.Headers["ServerDirPath"]), FromBase64(request.Headers["FileName"]));
                if (request.Headers["Upload"] == "1")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (FileStream file = new FileStream(path, FileMode.Append))
                        request.InputStream.CopyTo(file);
                }
                bool exists = File.Exists(path);
                byte[] held = exists ? File.ReadAllBytes(path) : new byte[0];
                response.AddHeader("Status", "true");
                response.AddHeader("Exists", exists.ToString());
                response.AddHeader("Size", held.Length.ToString());
                response.AddHeader("CheckSum", Crc32.HashToUInt32(held).ToString("x"));
            }
            finally
            {
                response.ContentLength64 = 0;
                response.Close();
            }
        }

        private static string FromBase64(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
        }
    }
}
