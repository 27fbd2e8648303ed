/*
 * Contract for saving to and restoring from XML elements, given the owning DeviceWrapper.
 */
using System.Xml;
using WpfColorPicker.Base;

namespace Dali.DcaApp
{
    internal interface IPersistent
    {
        XmlElement ToXml(DeviceWrapper theDevice, XmlDocument theDocument);
        void InitWithXml(DeviceWrapper theDevice, XmlElement theElement);
    }
}
