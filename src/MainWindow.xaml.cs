/*
 * Report window: shows the dump's trace, lets the user edit the uploader and comment, which are
 * stored straight into App.Arguments, and uploads on request through App.UploadCrashDump.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Navigation;
using System;
using System.Windows.Media;
using System.Windows.Interop;

namespace CrashReporter
{
    public partial class MainWindow : Window
    {        
        private App m_application = Application.Current as App;

        public MainWindow()
        {            
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            InitializeComponent();

            if (!m_application.Arguments.ContainsKey("comment"))
            {
                // Gives Comment's getter a key to find; Uploader has no such default, so it needs
                // an uploader argument or its getter throws.
                SetParam("comment", string.Empty);
            }
            if (m_application.Arguments.ContainsKey("modified"))
            {
                // Only the exact text 1 sets the flag; any other value leaves it false.
                IsContentModified = m_application.Arguments["modified"].Equals("1");
            }
            // Bindings under LayoutRoot resolve against this window's properties.
            LayoutRoot.DataContext = this;
            Loaded += WindowLoaded;
        }

        public bool IsContentModified
        {
            get;
            private set;
        }

        public void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // OnStartup already confirmed this file exists before creating the window.
            m_stackTrace.Text = File.ReadAllText(m_application.TraceFile);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public string Uploader
        {
            get { return m_application.Arguments["uploader"]; }
            set { m_application.Arguments["uploader"] = value; }
        }

        public string Comment
        {
            get { return m_application.Arguments["comment"]; }
            set { m_application.Arguments["comment"] = value; }
        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            m_progress.Visibility = Visibility.Visible;
            var button = sender as Button;
            button.IsEnabled = false;
            try
            {
                // Sends the live Arguments, so the edited uploader and comment go out with it.
                HttpResponseMessage response = await m_application.UploadCrashDump(m_application.Arguments);
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("Thank you! Your report has been uploaded successfully!", "Upload status");
                }
                else
                {
                    // The D format prints the status code as a number, e.g. [404].
                    MessageBox.Show(string.Format("[{0:D}]: Upload failed with error: {1}" , response.StatusCode, response.ReasonPhrase), "Upload failed");
                }
                // The window closes after any HTTP response, success or not; only a thrown
                // exception keeps it open, with the button re-enabled for a retry.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + (string.IsNullOrEmpty(ex.StackTrace) ? string.Empty : ex.StackTrace), "Upload failed");                
            }
            m_progress.Visibility = Visibility.Hidden;
            button.IsEnabled = true;
        }

        private void SetParam(string key, string value)
        {
            // Adds the key or overwrites its value.
            if (m_application.Arguments.ContainsKey(key))
            {
                m_application.Arguments[key] = value;
            }
            else
            {
                m_application.Arguments.Add(key, value);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
