/*
 * Example: plays the ETS host for the plug-in, with stand-ins. ETS itself is not rebuilt; its project
 * model and the DALI gateway behind DeviceManagement are the stand-ins of stubs/Knx.Ets.Sdk. The example
 * does the host's part and no more: it builds a project with one gateway (GatewayProject), hands the
 * add-in its context, shows the panel of GetDcaUi in a window and disposes the add-in when the window
 * closes. WPF windows run on Windows only.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;
using Zallanex.Dali.DcaApp;

namespace EtsHost
{
    /// <summary>
    /// Starts the add-in as ETS does for one selected gateway.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The add-in's view models need the application's dispatcher: create it first.
            var lApp = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            Device lDevice = GatewayProject.CreateGateway();
            var lAddIn = new DcaAppMain();
            lAddIn.Initialize(new HostContext(lDevice.ParentProject, lAddIn.Configuration, lAddIn.UserConfiguration));
            FrameworkElement lPanel = lAddIn.GetDcaUi(new[] { lDevice });
            if (lPanel == null)
            {
                // The add-in has shown why.
                lAddIn.Dispose();
                return;
            }

            // The panel sizes itself to its parent: a plain container inside the window, not the window itself.
            var lHostPanel = new System.Windows.Controls.Grid();
            lHostPanel.Children.Add(lPanel);
            var lWindow = new Window
            {
                Title = "ETS host example - " + lDevice.Name,
                Content = lHostPanel,
                Width = 1280,
                Height = 800
            };
            // The closed window unloads the panel, on which the add-in disposes itself; the host disposes it
            // once the dispatcher is idle, after that (a second Dispose does nothing), then ends the program.
            lWindow.Closed += (sender, e) => lApp.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                lAddIn.Dispose();
                lApp.Shutdown();
            }));
            lApp.Run(lWindow);
        }
    }

    /// <summary>
    /// What ETS hands to the add-in when it loads it for a project, and the host's notifications.
    /// </summary>
    public class HostContext : IInitializationContext, IHostNotification
    {
        /// <summary>
        /// A context for <paramref name="theProject"/> with the add-in's own (default) configuration documents.
        /// </summary>
        public HostContext(Project theProject, XmlDocument theConfiguration, XmlDocument theUserConfiguration)
        {
            Project = theProject;
            Configuration = theConfiguration;
            UserConfiguration = theUserConfiguration;
        }

        public Project Project { get; }

        public XmlDocument Configuration { get; }

        public XmlDocument UserConfiguration { get; }

        public IHostNotification HostNotification
        {
            get { return this; }
        }

        /// <summary>
        /// ETS would open the add-in's help; the example has none.
        /// </summary>
        public void ShowAppHelp()
        {
            MessageBox.Show("The ETS host example has no help to show.", "Help");
        }
    }
}
