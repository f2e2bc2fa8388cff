// Does the part of XFile's COM host: sets IXFile's properties, uploads files, prints every
// IXFileEvents event and passes pause, resume and cancel typed on standard input.
// Run it as: mono UploadClient.exe Name=value ... file[,portionSizeKB] ...
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using LanriVo;

namespace UploadClient
{
    /// <summary>
    /// Runs one upload session from the command line. Arguments are read in order, each event is
    /// printed as its name followed by its arguments, and the process ends once the component stops
    /// reporting itself active.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Both calls run before the component is created, so the system information is logged
            // before any upload starts.
            Services.FW11_GDI_BugFix();
            SysLog.LogSystemInfo();

            XFile.XFile xfile = new XFile.XFile();
            List<string> files = new List<string>();
            List<int> portionSizesKB = new List<int>();
            foreach (string arg in args)
            {
                // Only an '=' after the first character marks a property; an argument such as
                // "=x", or one with no '=', is taken as a file.
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    string name = arg.Substring(0, equals), value = arg.Substring(equals + 1);
                    // An upload address first passes through the settings' server override, so a
                    // mapped address is replaced before the component sees it.
                    if (name == "UploadUrl")
                        value = AppSettings.GetServerOverride(value);
                    // The property is found by name on the interface and the text is converted to
                    // its type, so "ReconnectAttempts=2" sets the integer 2. A name the interface
                    // lacks gives a null property, and the call below then throws.
                    PropertyInfo property = typeof(XFile.IXFile).GetProperty(name);
                    property.SetValue(xfile, Convert.ChangeType(value, property.PropertyType), null);
                    continue;
                }
                // "a.bin,16" queues a.bin with 16 KB portions. Without a comma the size is 0, and
                // a size that is not a number makes int.Parse throw.
                string[] file = arg.Split(',');
                files.Add(file[0]);
                portionSizesKB.Add(file.Length > 1 ? int.Parse(file[1]) : 0);
            }

            xfile.OnUploadStart += f => Console.WriteLine("UploadStart {0}", f);
            xfile.OnInitializationStart += f => Console.WriteLine("InitializationStart {0}", f);
            xfile.OnInitializationProgress += (f, p) => Console.WriteLine("InitializationProgress {0} {1}", f, p);
            xfile.OnInitializationComplete += f => Console.WriteLine("InitializationComplete {0}", f);
            xfile.OnTransferStart += f => Console.WriteLine("TransferStart {0}", f);
            xfile.OnTransferProgress += (f, kb, sizeKB, speed) => Console.WriteLine("TransferProgress {0} {1} {2} {3}", f, kb, sizeKB, speed);
            xfile.OnTransferComplete += f => Console.WriteLine("TransferComplete {0}", f);
            xfile.OnFinalizationStart += f => Console.WriteLine("FinalizationStart {0}", f);
            xfile.OnFinalizationProgress += (f, p) => Console.WriteLine("FinalizationProgress {0} {1}", f, p);
            xfile.OnFinalizationComplete += f => Console.WriteLine("FinalizationComplete {0}", f);
            xfile.OnUploadComplete += (f, result) => Console.WriteLine("UploadComplete {0} {1}", f, result);
            xfile.OnUploadReconnect += (f, attempt, interval) => Console.WriteLine("UploadReconnect {0} {1} {2}", f, attempt, interval);
            xfile.OnUploadError += (f, code, id, message) => Console.WriteLine("UploadError {0} {1} {2} {3}", f, code, id, message);

            // A single file goes to StartUploadFile; any other count, zero included, goes to
            // StartUploadFiles with parallel arrays.
            if (files.Count == 1)
                xfile.StartUploadFile(files[0], portionSizesKB[0]);
            else
                xfile.StartUploadFiles(files.ToArray(), portionSizesKB.ToArray());

            // Commands are read on their own thread. Other lines are ignored, and the loop ends
            // when input closes.
            Thread commands = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    switch (line.Trim())
                    {
                        case "pause": xfile.PauseUpload(); break;
                        case "resume": xfile.ResumeUpload(); break;
                        case "cancel": xfile.CancelUpload(); break;
                    }
                }
            });
            commands.IsBackground = true;
            commands.Start();
            // The main thread polls every 100 ms. The reader is a background thread, so it does
            // not keep the process alive after this loop ends.
            while (xfile.IsActive)
                Thread.Sleep(100);
        }
    }
}
