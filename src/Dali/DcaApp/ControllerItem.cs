/*
 * Abstract base for indexed items that keep a name and description either in an ETSParameters
 * collection or in local fields, and save or restore them as XML. A value goes to the ETS
 * parameter when one exists; otherwise the local field holds it. Changes reported by the
 * ETSParameters collection go first to OnParameterChanged subscribers, which can veto them, and
 * then become property-change notifications for the affected properties. Dispose clears the
 * collection once.
 */
using System;
using System.Xml;
using Dali.Localization;

namespace Dali.DcaApp
{
    public abstract class ControllerItem : ViewModelBase, IPersistent
    {
        /// <summary>
        /// Attribute name that holds Index in the XML written by ToXml and read by
        /// ReadXmlAttributes.
        /// </summary>
        public static string XML_ATTR_INDEX = "index";
        public static string IMAGE_RESOURCE_PATH = "../Images";

        private int mIndex;
        private string mName;
        private string mDescription;
        private ETSParameters mEtsParameters;

        protected ControllerItem(int index)
        { 
            mIndex = index;
            Disposing = false;
            mEtsParameters = new ETSParameters();
            // Routes every ETS parameter change into EtsParameters_OnPropertyChanged for the life
            // of the item.
            mEtsParameters.OnPropertyChanged += EtsParameters_OnPropertyChanged;
        }

        /// <summary>
        /// Set by Dispose so that ClearEtsParameters runs only once.
        /// </summary>
        internal bool Disposing { get; set; }

        public event ETSParameters.EtsParameterChangedDelegator OnParameterChanged;

        public ETSParameters ETSParameter
        {
            get { return mEtsParameters; }
        }

        public int Index
        {
            get { return mIndex; }
        }
        /// <summary>
        /// 1-based number for display; for example, Index 4 gives 5.
        /// </summary>
        public virtual int Number
        {
            get { return Index + 1; }
        }

        public virtual string Description
        {
            get
            {
                // An ETS description parameter, when present, takes precedence over the local
                // field.
                var p = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];
                if (p == null)
                {
                    return (string.IsNullOrEmpty(mDescription) ? string.Empty : mDescription);
                }
                return p.Value as string;
            }
            set
            {
                // Device object has no description property to ETS functionality!
                if (this is DevECG || value == null)
                {
                    return;
                }

                var descrParam = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];
                // Restrict Ets description to 30 characters!
                if (value.Length > 30)
                {
                    value = value.Substring(0, 30);
                }
                // The parameter is only written when its value differs. The local field and its
                // notifications are updated independently. For example, a 35-character text stores
                // its first 30 characters in both.
                if (descrParam != null && !value.Equals(descrParam.Value as string, StringComparison.CurrentCulture))
                {
                    descrParam.Value = value;
                }
                if (!value.Equals(mDescription, StringComparison.CurrentCulture))
                {
                    mDescription = value;
                    NotifyPropertyChanged(() => Description);
                    NotifyPropertyChanged(() => DisplayName);
                }
            }
        }
        public virtual string Name
        {
            get
            {
                // The default name is the localised type name plus a two-digit number. The lookup
                // key is the upper-case type name, falling back to the plain type name. DevECG
                // uses its 0-based Index and other types use Number, so Index 4 ends in '05', or
                // '04' for a DevECG.
                if (string.IsNullOrEmpty(mName))
                {
                    var number = this is DevECG ? Index : Number;
                    mName = string.Format("{0}{1:d2}",
                        XmlLangDictionary.Get(GetType().Name.ToUpper(), GetType().Name), number);
                }
                return mName;
            }
            set
            {
                var nameParam = mEtsParameters[ETSParameters.NORM_PARAM_NAME];
                // With an ETS name parameter, the value goes only into that parameter, and mName
                // keeps its previous value.
                if (nameParam != null)
                {
                    nameParam.Value = value;
                }
                else
                {
                    // Avoid that default 'GRP#' or bound 'DCAg#' overwrites 
                    // optional user defined address name
                    if (value.StartsWith(ETSParameters.ETS_DCA_PREFIX)
                        || value.StartsWith(ETSParameters.ETS_GROUP_PREFIX))
                    {
                        return;
                    }
                    mName = value;
                }
                NotifyPropertyChanged(() => Name);
                NotifyPropertyChanged(() => DisplayName);
            }
        }
        public virtual string DisplayName
        {
            // Appends the description in parentheses only when it is not empty.
            get { return Name + (!string.IsNullOrEmpty(Description) ? " (" + Description + ")" : ""); }
        }
        
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            if (doc == null)
            {
                return null;
            }
            // The element is named after the runtime type, which InitWithXml checks when reading
            // it back.
            XmlElement xmlEl = doc.CreateElement(GetType().Name);
            XmlAttribute xmlAttr = doc.CreateAttribute(XML_ATTR_INDEX);
            xmlAttr.Value = Index.ToString();
            xmlEl.Attributes.Append(xmlAttr);
            // The attribute is omitted when the description is empty. ReadXmlAttributes then takes
            // the description from ETS or sets it to empty.
            if (!string.IsNullOrEmpty(Description))
            {
                xmlAttr = doc.CreateAttribute(ETSParameters.NORM_PARAM_DESCRIPTION);
                xmlAttr.Value = Description;
                xmlEl.Attributes.Append(xmlAttr);
            }
            return xmlEl;
        }
        
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Elements for another type are ignored without error.
            if (element == null || element.Name != GetType().Name)
            {
                return;
            }
            ReadXmlAttributes(theDevice, element);
        }

        internal void ReadXmlAttributes(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Properties of an ControllerItem
            var xmlAttr = theElement.Attributes[XML_ATTR_INDEX];
            int theIndex;
            // Index is replaced only when the attribute parses as an integer.
            if (!string.IsNullOrEmpty(xmlAttr.Value)
                    && int.TryParse(xmlAttr.Value, out theIndex))
            {
                mIndex = theIndex;
            }

            xmlAttr = theElement.Attributes[ETSParameters.NORM_PARAM_DESCRIPTION];
            if (xmlAttr != null && !string.IsNullOrEmpty(xmlAttr.Value))
            {
                // Restrict Ets description to 30 characters!
                if (xmlAttr.Value.Length > 30)
                {
                    Description = xmlAttr.Value.Substring(0, 30);
                }
                else
                {
                    Description = xmlAttr.Value;
                }
            }
            else
            {
                // The Backup contains no Description property at all, set empty string
                var descParam = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];                 
                // Both assignments go through the Description setter, which keeps the ETS
                // parameter in sync and ignores them for a DevECG.
                Description = descParam == null ? string.Empty : descParam.Value as string;
            }
        }

        #region override members

        /// <summary>
        /// Calling Dispose again skips ClearEtsParameters but still reaches base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            if (!Disposing)
            {
                Disposing = true;
                ClearEtsParameters();
            }
            base.Dispose();
        }

        #endregion

        /// <summary>
        /// Cleanup all ETS parameter references and delegate handling</summary>
        protected virtual void ClearEtsParameters()
        {
            if (ETSParameter != null)
            {
                ETSParameter.Clear();
            }
        }

        /// <summary>
        /// Handle data changes from ETS parameter values</summary>
        protected virtual bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            var theParamName = Utils.ExtractParamName(e.Parameter);

            // If a subscriber returns false, the change is vetoed: no notifications are raised and
            // false is returned. With several subscribers, only the last one's return value
            // counts.
            if (OnParameterChanged != null && !OnParameterChanged(this, e))
            {
                return false;
            }

            // Each property mapped to the changed parameter name is notified, so bound views
            // refresh.
            foreach (var property in ETSParameters.GetAffectedProperties(theParamName))
            {
                NotifyPropertyChanged(property);
            }
            return true;
        }
    }
}
