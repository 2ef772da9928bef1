/*
 * Crash-report launcher: OnStartup reads command-line switches into a dump id, a directory, an
 * autosend flag and the shared Arguments dictionary, then checks that the dump's .trace file
 * exists. With autosend it uploads at once and shuts down when the upload task ends. Otherwise it
 * opens MainWindow, which edits the same Arguments and starts the upload. UploadCrashDump collects
 * the dump's sibling files, turning a .bmp screenshot into a JPEG, and HttpUploader posts
 * everything as one multipart form.
 */
using System.Windows;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Management;
using System.Globalization;
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CrashReporter
{
    public partial class App : Application
    {
        private bool m_autosend;
        private string m_minidumpId = string.Empty;
        private string m_minidumpDirectory = string.Empty;
        /// <summary>
        /// Form fields sent with the upload; MainWindow reads and writes this same dictionary.
        /// </summary>
        public Dictionary<string, string> Arguments = new Dictionary<string, string>();

        public App()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                // some error happen in crash reporter itself
            };
        }

        public string TraceFile
        {
            get 
            {
                // Every dump file shares this base path, and the .trace file doubles as the check
                // that the arguments point at a real dump.
                return m_minidumpDirectory + "/" + m_minidumpId + ".trace";
            }
        }
        private string ExtractValue(string value, string flag)
        {
            // Replace removes every occurrence of the flag, not just the prefix, then surrounding
            // quotes are stripped, e.g. /minidump="abc" gives abc.
            return value.Replace(flag, "").TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' });
        }

        public static void ConvertBitmap(System.Drawing.Bitmap bitmap, string fileName, ImageFormat imageFormat, long quality = 75)
        {
            using (var encoderParameters = new EncoderParameters(1))
            using (var encoderParameter = encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality))
            {
                var imageEncoders = ImageCodecInfo.GetImageDecoders();
                // Single picks the one codec whose FormatID matches the format and throws if none
                // does; quality sets JPEG compression, 50 when called from UploadCrashDump.
                bitmap.Save(fileName, imageEncoders.Single(codec => codec.FormatID == imageFormat.Guid), encoderParameters);                
            }
        }

        private string GetUUID()
        {
            // The ?. turns a missing key into null, so a missing key and a missing value both fall
            // through to WMI.
            object uuid = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid");
            if (uuid != null)
            {
                return uuid.ToString();
            }
            else
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    // Returns the first product instance's UUID; the all-F value below is reached
                    // only if WMI lists no instances.
                    return mo.Properties["UUID"].Value.ToString();
                }
            }
            return "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
        }

        protected override void OnStartup(StartupEventArgs e)
        {            
            // Added before the loop, so a /uuid= argument overwrites the machine id.
            Arguments.Add("uuid", GetUUID());
            
            StringBuilder sb = new StringBuilder();
            foreach (var s in e.Args)
            {
                // Checks use Contains and run in this order, so an argument holding /minidump=
                // anywhere becomes the dump id and never reaches Arguments.
                if (s.Contains("/minidump="))
                {
                    m_minidumpId = ExtractValue(s, "/minidump=");
                }
                else if (s.Contains("/directory="))
                {
                    m_minidumpDirectory = ExtractValue(s, "/directory=");
                }
                else if (s.Contains("/autosend"))
                {
                    m_autosend = true;
                }
                else if (s.StartsWith("/") && s.Contains("="))
                {
                    // For /project=Game the first = is at index 8, so prefix is /project=, key is
                    // the 7 characters after the slash, project, and value is Game; a repeated key
                    // keeps its last value.
                    string prefix = s.Substring(0, s.IndexOf("=") + 1);
                    string key = s.Substring(1, prefix.Length - 2);
                    string value = ExtractValue(s, prefix);
                    if (Arguments.ContainsKey(key))
                    {
                        Arguments[key] = value;
                    }
                    else
                    {
                        Arguments.Add(key, value);
                    }
                }
                sb.Append(s);
                sb.Append('\n');
            }
            try
            {
                if (!File.Exists(TraceFile))
                {
                    if (!m_autosend)
                    {
                        // Inserting at 0 twice puts the minidump line above the directory line,
                        // ahead of the echoed arguments.
                        sb.Insert(0, string.Format("/directory={0}\n", m_minidumpDirectory));
                        sb.Insert(0, string.Format("/minidump={0}\n", m_minidumpId));
                        MessageBox.Show(sb.ToString(), "ERROR: Invalid arguments!");
                    }
                    Shutdown();
                    return;
                }

                if (m_autosend)
                {
                    // When no /uploader= was passed, the Windows user name is sent instead.
                    if (!Arguments.ContainsKey("uploader"))
                        Arguments.Add("uploader", Environment.UserName);
                    try
                    {
                        // No window is opened in this mode, so this continuation is what ends the
                        // app; it runs whether the upload succeeded, failed or threw, and hands
                        // Shutdown to the UI thread through the Dispatcher.
                        UploadCrashDump(Arguments).ContinueWith(arg => {
                            this.Dispatcher.Invoke(() =>
                            {
                                Shutdown();
                            });            
                        });
                    }
                    catch (Exception)
                    {                        
                    }
                    return;
                }
                else
                {
                    base.OnStartup(e);
                    MainWindow window = new MainWindow();
                    var title = window.Title;
                    // With project Game and build 42, a window title T becomes T - Game #42.
                    if (Arguments.ContainsKey("project"))
                        title += string.Format(" - {0}", Arguments["project"]);
                    if (Arguments.ContainsKey("build"))
                        title += string.Format(" #{0}", Arguments["build"]);
                    window.Title = title;
                    window.Show();
                }
            }
            catch(Exception)
            {
                Shutdown();
            }
        }

        public async Task<HttpResponseMessage> UploadCrashDump(Dictionary<string, string> param)
        {
            string basePath = m_minidumpDirectory + "/" + m_minidumpId;
            var files = new Dictionary<string, string>();
            // The dump, trace and log are always listed, so a missing one makes HttpUploader throw
            // when it opens it; the GPU dump is listed only if present.
            files.Add("minidump", basePath + ".dmp");
            files.Add("trace", basePath + ".trace");
            files.Add("log", basePath + ".log");
            if (File.Exists(basePath + ".nv-gpudmp"))
            {
                files.Add("nv-gpudmp", basePath + ".nv-gpudmp");
            }

            try
            {
                // The screenshot is optional: if the .bmp can't be loaded or converted, no image
                // field is sent; only after a successful conversion is the .jpg listed and the
                // .bmp deleted.
                using (var bitmap = new System.Drawing.Bitmap(basePath + ".bmp"))
                {
                    ConvertBitmap(bitmap, basePath + ".jpg", ImageFormat.Jpeg, 50);
                }
                files.Add("image", basePath + ".jpg");
                File.Delete(basePath + ".bmp");
            }
            catch(Exception)
            { }

            // The endpoint comes from application settings, and each param entry becomes a text
            // part named by its key.
            return await HttpUploader.UploadAsync(CrashReporter.Properties.Settings.Default.SERVER_ENDPOINT, param, files);
        }
    }

    public class HttpUploader
    {
        public static async Task<HttpResponseMessage> UploadAsync(string url, IDictionary<string, string> data, IDictionary<string, string> files)
        {
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                foreach (var keyValuePair in data)
                {
                    content.Add(new StringContent(keyValuePair.Value), keyValuePair.Key);
                }

                foreach (var keyValuePair in files)
                {
                    // Files are opened here, so a missing path throws before any request is sent;
                    // each part is named by the key, with the full local path as its filename.
                    var fileStream = new FileStream(keyValuePair.Value, FileMode.Open, FileAccess.Read);
                    content.Add(new StreamContent(fileStream), keyValuePair.Key, keyValuePair.Value);
                }

                return await client.PostAsync(url, content);
            }
        }
    }
}
