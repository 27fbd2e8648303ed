// Stand-in for the ETS host program's add-in contracts (Knx.Ets.Sdk.AddIns.AddInViews): the host is not
// rebuilt, these are the members the plug-in implements or calls.
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk.AddIns.AddInViews
{
    /// <summary>What ETS asks of a device configuration add-in.</summary>
    public interface IDeviceConfigurationAddIn
    {
        string AppId { get; }
        XmlDocument Configuration { get; }
        XmlDocument UserConfiguration { get; }
        FrameworkElement GetAddInUI();
        void Ets4SelectionChanged(IEnumerable<DomObject> selectedObjects);
        void ToolbarItemClick(string itemIdentifier);
        void Initialize(IInitializationContext initializationContext);
        FrameworkElement GetSidebarControl(IEnumerable<object> selectedObjects);
        bool ShowConfigurationDialog(XmlDocument configuration, XmlDocument userConfiguration);
        FrameworkElement GetSidebarProperties(IEnumerable<object> selectedObjects);
        FrameworkElement GetDcaUi(IEnumerable<Device> devices);
        void OnProjectOpened(Project.Project openedProject);
        void OnProjectClosing(Project.Project closingProject, bool changesSinceProjectOpened);
    }

    /// <summary>What ETS hands to the add-in when it loads it for a project.</summary>
    public interface IInitializationContext
    {
        Project.Project Project { get; }
        XmlDocument Configuration { get; }
        XmlDocument UserConfiguration { get; }
        IHostNotification HostNotification { get; }
    }

    public interface IHostNotification
    {
        void ShowAppHelp();
    }
}
