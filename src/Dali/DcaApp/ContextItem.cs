/*
 * Keeps one ContextItem per project name in a static registry, so that repeated initialisation for
 * the same project reuses the same item. A ContextItem wraps the host's initialisation context,
 * passes on its project, configurations and host notification, and holds at most one main view at
 * a time. It also stores free-text project notes as UTF-8 bytes in the project's add-in data.
 * ContextItem.Remove drops the item from the registry by its project's name.
 */
using System;
using Knx.Ets.Sdk.AddIns.AddInViews;
using Knx.Ets.Sdk.Project;
using System.Xml;

namespace Dali.DcaApp
{
    //#########################################################################
    /// <summary>
    /// Class to manage the DALI Context items of DCA per project
    /// </summary>
    public static class DcaContext
    {
        //================================= public ===============================
        public static ContextItem Add(IInitializationContext theInitContext)
        {
            ContextItem dcaContextItem = null;
            // Returns null when the context or its project is null; for a name already registered,
            // TryGetValue yields the existing item and no new one is made.
            if ((theInitContext != null) && (theInitContext.Project != null) &&
                (!mDcaContextList.TryGetValue(theInitContext.Project.Name, out dcaContextItem)))
            {
                dcaContextItem = new ContextItem(theInitContext);
                mDcaContextList.Add(theInitContext.Project.Name, dcaContextItem);
            }
            return dcaContextItem;
        }

        public static void Remove(string theProject)
        {
            // Null or empty names are ignored, and an unknown name leaves the registry unchanged.
            if(!String.IsNullOrEmpty(theProject))
            {
                mDcaContextList.Remove(theProject);
            }
        }

        //================================= private ==============================
        private static System.Collections.Generic.Dictionary<string, ContextItem> mDcaContextList =
                new System.Collections.Generic.Dictionary<string, ContextItem>();

    } // -- class DcaContext

    //############################################################################
    /// <summary>
    /// Class to handle a DALI Context item for DCA
    /// Includes the Initialization contexts and pointer to dca main view
    /// </summary>
    public sealed class ContextItem
    {
        /// <summary>
        /// When this is null, every forwarding property below returns null through the ?. operator.
        /// </summary>
        private IInitializationContext mInitContext;
        private MainDialog mView;

        public ContextItem(IInitializationContext theInitContext)
        {
            mInitContext = theInitContext;
        }

        public Project Project
        {
            get => mInitContext?.Project;
        }

        public XmlDocument Configuration
        {
            get => mInitContext?.Configuration;
        }

        public XmlDocument UserConfiguration
        {
            get => mInitContext?.UserConfiguration;
        }

        public IHostNotification HostNotification
        {
            get => mInitContext?.HostNotification;
        }

        public MainDialog View
        {
            get => mView;
            set
            {
                // Clearing is always allowed, but a new view is only accepted when none is held:
                // setting A, then null, then B works, while setting A and then B throws.
                if ((value == null) || (mView == null))
                {
                    // sets the view only if null is given or no view was set before
                    mView = value;
                }
                else
                {
                    throw new Exception("DcaContext invalid view state.");
                }
            }
        }

        public static string ProjectNotesId { get => "ProjectNotes"; }
        public string ProjectNotes 
        { 
            get
            {
                byte[] addinData = null;
                try
                {
                    // Any error while reading is swallowed, so a missing project, entry or data
                    // all give an empty string.
                    if (Project?.AddinData[ProjectNotesId] != null)
                    {
                        addinData = Project.AddinData[ProjectNotesId].Data;
                    }
                }
                catch
                {
                }
                if (addinData == null)
                {
                    return string.Empty;
                }
                else
                {
                    return System.Text.Encoding.UTF8.GetString(addinData);
                }
            }
            set
            {
                // Creates the entry on first write; unlike the getter, this expects a project to
                // be present.
                var addinData = Project.AddinData[ProjectNotesId] ?? Project.AddinData.Add(ProjectNotesId);
                addinData.Data = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
            }
        }
        public void ShowAppHelp()
        {
            // Does nothing when no host notification is available.
            HostNotification?.ShowAppHelp();
        }

        public void Remove()
        {
            if (mInitContext != null)
            {
                // A null project name is ignored by DcaContext.Remove.
                DcaContext.Remove(mInitContext.Project?.Name);
            }
        }

    } // -- class ContextItem

} // -- namespace
