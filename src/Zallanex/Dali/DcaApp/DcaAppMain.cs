using Dali.DcaApp;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;
using System;
using System.AddIn;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Zallanex.Dali.DcaApp
{
    [AddIn("MTN6725-0003", Publisher = "Zallanex Electric", Version = "4.0.1.0")]
    public class DcaAppMain : IDeviceConfigurationAddIn, IDisposable
    {
        #region Constructors
        /// <summary>
        /// 
        /// </summary>
        public DcaAppMain()
        {
            //Setting title
            Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                Title = (attributes[0] as AssemblyProductAttribute).Product;
            }
            else
            {
                Title = "DALIControl gc16-2";
            }
        }
        #endregion

        #region Interface Implementation
        private ContextItem mDcaContext = null;
        #region DcaAppId
        /// <summary>
        /// 
        /// </summary>
        public static string Id
        {
            get
            {
                return "M0064-A0139";
            }
        }
        #endregion

        #region IDcaAddIn Members
        /// <summary>
        /// DCA app event: An AppId is a unique string identifying the addin app (i.e. "DA-01_BA-1337")
        /// </summary>
        public string AppId
        {
            get
            {
                return Id;
            }
        }

        /// <summary>
        /// DCA app event: Gets the main "DeviceConfiguration.xml
        /// 
        /// This is the place to if you want to extend the device configuration time by providing default data.
        /// </summary>
        public System.Xml.XmlDocument Configuration
        {
            get
            {
                return mDcaContext?.Configuration ?? CreateDoc();
            }
        }

        /// <summary>
        /// DCA app event: Gets the UserConfig.xml
        /// </summary>
        public System.Xml.XmlDocument UserConfiguration
        {
            get
            {
                //We attache the "user configuration document only, if there isn't a context context.
                System.Xml.XmlDocument theUserConfigDoc = mDcaContext?.UserConfiguration;

                //Return if exists
                if (theUserConfigDoc == null)
                {
                    theUserConfigDoc = CreateDoc();
                    //Write some "default" configs
                    var node = theUserConfigDoc.SelectSingleNode($"//{AppId}");
                    if (node != null)
                    {
                        System.Xml.XmlElement newChild = theUserConfigDoc.CreateElement(string.Empty, "AppTitle", string.Empty);
                        newChild.InnerText = Title;
                        node.AppendChild(newChild);
                    }
                }

                return theUserConfigDoc;
            }
        }

        /// <summary>
        /// Build a xml like <code>&lt;appId&gt;</code> where "appId" is derivated from the constant value in <code>Id</code>.
        /// </summary>
        /// <returns></returns>
        private System.Xml.XmlDocument CreateDoc()
        {
            System.Xml.XmlDocument result = new System.Xml.XmlDocument();

            // Create the XML declaration. Specify "utf-8" as
            // the encoding.
            System.Xml.XmlDeclaration xmldecl = result.CreateXmlDeclaration("1.0", "UTF-8", null);

            // Add the new node to the document.
            System.Xml.XmlElement root = result.DocumentElement;
            result.InsertBefore(xmldecl, root);

            // Add the new node to the appId.
            System.Xml.XmlElement appElement = result.CreateElement(string.Empty, AppId, string.Empty);
            result.AppendChild(appElement);

            return result;
        }

        private string Title { get; set; }

        private void SetTitle(System.Xml.XmlDocument userConfiguration)
        {
            var node = userConfiguration.SelectSingleNode($"//{AppId}/AppTitle");
            if (node != null)
            {
                Title = node.InnerText;
            }
        }

        /// <summary>
        /// Returns the UI to be displayed in the DCA addins general dialog.
        /// </summary>
        ///<returns>DCA addin UI to be displayed within the DCA addins general dialog</returns>
        public FrameworkElement GetAddInUI()
        {
            return null; //Not implemented, standard DCA dialog will be used
        }

        /// <summary>
        /// Selection of domain objects has changed in ETS (eg new objects selected or old selection is no longer valid)
        /// </summary>
        /// <param name="selectedObjects">List of now selected domain objects. List can be empty. List content and list just represent the new selection in ETS.</param>
        public void Ets4SelectionChanged(IEnumerable<Knx.Ets.Sdk.DomObject> selectedObjects)
        {
        }

        /// <summary>
        /// Catches all toolbar item click events of all add-in in the shell.
        /// </summary>
        /// <param name="itemIdentifier">
        /// Unique identifier for the toolbar item e.g. defined
        /// within the attribute <code>&amp;lt;Toolbar ID=...&amp;gt;</code> in the <code>PluginDefinition.xml</code>
        /// </param>
        public void ToolbarItemClick(string itemIdentifier)
        {
            //no need to react to toolbar events
        }



        #region Receive contexts

        /// <summary>
        /// Called after the DCA UI is loaded (member InitializationArgs != null):
        /// Receive the initialization context provided by ETS and initialize the plugin UI with this context.
        /// Note: this function is called each time DCA UI is loaded. DCA UI may be loaded more than once
        /// without terminating other plugins.
        /// </summary>
        /// <param name="initializationContext">Provides everything you need to initialize the plugin UI</param>
        public void Initialize(IInitializationContext initializationContext)
        {
            try
            {
                //Create (or get) the context and bind it with ETS
                if (initializationContext != null)
                {
                    var ctx = DcaContext.Add(initializationContext);
                    if (ctx == null)
                    {
                        throw new Exception("Illegal DcaContext state.");
                    }
                    else
                    {
                        if (mDcaContext == null)
                        {
                            mDcaContext = ctx;
                        }
                        else if(!ctx.Equals(mDcaContext))
                        {
                            throw new Exception($"DcaContext already bound to project {(mDcaContext?.Project.Name ?? "other")}");
                        }
                        //else: nothing to do
                    }

                    SetTitle(UserConfiguration);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, global::Dali.Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
        #endregion

        /// <summary>
        /// ETS delivers the content for the 'Details' area in the right sided object properties bar to the DCA
        /// </summary>
        /// <param name="selectedObjects">List of DomObjects, selected in the ETS Topology. This list can be empty.</param>
        /// <returns>Return the WPF control you want to be displayed in the ETS area right from the device configuraton. Return null, if you do not want to feed this area.</returns>
        public FrameworkElement GetSidebarControl(IEnumerable<object> selectedObjects)
        {
            return null;
        }

        /// <summary>
        /// DCA app event: Display the "Settings" dialog window
        /// </summary>
        /// <param name="configuration">Content of the “Configuration.xml“ file</param>
        /// <param name="userConfiguration">Content of the “UserConfig.xml“ file in the AppData folder</param>
        /// <returns>Value indicating dialog result. True, if the users closed the dialog with "Save", false if there are no changes made. </returns>
        public bool ShowConfigurationDialog(System.Xml.XmlDocument configuration, System.Xml.XmlDocument userConfiguration)
        {
            return false; //Not implemented: Return "false", this addin does not support the "Settings" dialog
        }

        /// <summary>
        /// DCA app event: Returns the PropertiesBar for the panel. This is per default not visible.
        /// To change the visbility, override MainDialog::PropertiesButton_Checked(object sender, RoutedEventArgs e)
        /// </summary>
        /// <param name="selectedObjects">List of now selected domain objects. List can be empty. List content and list just represent the new selection in ETS.</param>
        /// <returns></returns>
        public FrameworkElement GetSidebarProperties(IEnumerable<object> selectedObjects)
        {
            return null;
        }

        /// <summary>
        /// DCA app event: Returns the "DCA" UI, which is only visible, if an knx device is selected
        /// </summary>
        /// <param name="devices">Selected knx devices</param>
        /// <returns>UI, which is only visible, if an knx device is selected</returns>
        public FrameworkElement GetDcaUi(IEnumerable<Device> devices)
        {

            try
            {
                if (devices != null && devices.Count() > 0)
                {
                    if (devices.Count() == 1)
                    {
                        if (mDcaContext.View != null)
                        {
                            DaliDcaVM oldViewModel = mDcaContext.View.DataContext as DaliDcaVM;
                            if (oldViewModel != null)
                            {
                                oldViewModel.Dispose();
                            }
                            mDcaContext.View.Dispose();
                            mDcaContext.View = null;
                        }
                        DaliDcaVM daliDcaVM = new DaliDcaVM(devices, mDcaContext, delegate { return Title; });
                        mDcaContext.View = new MainDialog()
                        {
                            DataContext = daliDcaVM
                        };
                        mDcaContext.View.IsVisibleChanged += DcaPanel_IsVisibleChanged;
                        mDcaContext.View.Unloaded += DcaPanel_Unloaded;
                        daliDcaVM.ActiveDevice.Initialize(daliDcaVM);
                        return mDcaContext.View;

                    }
                    else
                    {
                        MessageBox.Show(global::Dali.Localization.XmlLangDictionary.Get("DCA_MULTIPLE_SELECTION", "DALI DCA configuration cannot handle multiple selected devices."), global::Dali.Localization.XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, global::Dali.Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return null;

        }


        private void DcaPanel_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (sender != null)
            {
                if (sender == mDcaContext?.View)
                {
                    if (!mDcaContext.View.IsVisible)
                    {
                        UIAction.DoInvoke(() =>
                        {
                            DaliDcaVM viewModel = mDcaContext.View.DataContext as DaliDcaVM;
                            viewModel.ActiveDevice.PersistData();
                            
                        });
                    }
                }
            }
        }

        #region Events

        /// <summary>
        /// UIElement handler for Unloaded event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DcaPanel_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender != null)
            {
                if (sender == mDcaContext.View)
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Indicates, that the opened project has been opend successfully.
        /// </summary>
        /// <param name="openedProject">Recently successfully opened project.</param>
        public void OnProjectOpened(Project openedProject)
        {
        }

        /// <summary>
        /// This method is called right now before the project gets closed.
        /// </summary>
        /// <param name="closingProject">Project, which gets closed right now.</param>
        /// <param name="changesSinceProjectOpened">Hint about, whether the current project has been modified since it was opened.</param>
        public void OnProjectClosing(Project closingProject, bool changesSinceProjectOpened)
        {
        }
        #endregion

        #endregion

        #region IDisposable Support
        private bool mIsDisposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!mIsDisposed)
            {
                mIsDisposed = true;
                if (disposing)
                {
                    if (mDcaContext?.View != null)
                    {
                        UIAction.DoInvoke(() =>
                        {
                            (mDcaContext.View.DataContext as DaliDcaVM).Dispose();
                        });
                    }
                }
                Thread.Sleep(1000);
                if (mDcaContext != null)
                {
                    mDcaContext.Remove();
                    mDcaContext = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
        #endregion

        public static string BindTranslation(string theItem, string theDefault)
        {
            return global::Dali.Localization.XmlLangDictionary.Get(theItem, theDefault);
        }
    }
}
