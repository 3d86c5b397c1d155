/*
 * Sets up the application: it caps the frame rate, hooks the lifecycle events, copies the host
 * page's startup parameters into application resources and shows MainPage. When no debugger is
 * attached, unhandled exceptions are marked handled and re-thrown in the hosting page's script as
 * a JavaScript Error.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Browser;

namespace Jewel
{
    public partial class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            Settings settings = Application.Current.Host.Settings;
            settings.MaxFrameRate = 30;

            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Load the main control here
            foreach (KeyValuePair<string,string> arg in e.InitParams)
            {
                // Each init parameter becomes a string resource under its own key; Add throws if
                // that key already exists in the resources.
                this.Resources.Add(arg.Key, arg.Value);
            }

            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // If the app is running outside of the debugger then report the exception to
            // the hosting page
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 
                e.Handled = true;
                // Reporting runs later through the dispatcher rather than inside the handler
                // itself.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // Any failure while reporting is swallowed, so reporting can never raise a second
            // unhandled exception.
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Backslashes are escaped first, then double quotes become single quotes and CRLF
                // becomes a literal \n, so the text fits inside the double-quoted script string
                // below.
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", @"\n");

                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
