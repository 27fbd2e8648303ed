using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Dali.Localization
{
    /// <summary>
    /// Holds the culture of the user interface and the factory that loads its dictionary.
    /// </summary>
    public sealed class LanguageContext
    {
        private Func<CultureInfo, XmlLangDictionary> mFactory;
        private CultureInfo mCulture;

        public static LanguageContext Instance { get; } = new LanguageContext();

        /// <summary>
        /// Sets the factory that loads the dictionary of a culture.
        /// </summary>
        /// <returns>This context, so that the culture can be set next.</returns>
        public LanguageContext SetFactory(Func<CultureInfo, XmlLangDictionary> theFactory)
        {
            mFactory = theFactory;
            return this;
        }

        /// <summary>
        /// Culture of the texts; setting it loads its dictionary through the factory.
        /// </summary>
        public CultureInfo Culture
        {
            get { return mCulture; }
            set
            {
                mCulture = value;
                XmlLangDictionary.Current = mFactory?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Key/text dictionary of one language, read from <c>Languages\&lt;culture&gt;.xml</c> beside the
    /// assembly: <c>&lt;Dictionary&gt;&lt;Text Key="..."&gt;text&lt;/Text&gt;...&lt;/Dictionary&gt;</c>.
    /// </summary>
    public class XmlLangDictionary
    {
        public const string FOLDER = "Languages";

        private readonly Dictionary<string, string> mTexts = new Dictionary<string, string>();

        internal static XmlLangDictionary Current { get; set; }

        /// <summary>
        /// Text of the key in the loaded dictionary, else the fallback.
        /// </summary>
        public static string Get(string theKey, string theFallback)
        {
            string lText;
            XmlLangDictionary lCurrent = Current;
            if (lCurrent != null && theKey != null && lCurrent.mTexts.TryGetValue(theKey, out lText))
            {
                return lText;
            }
            return theFallback;
        }

        /// <summary>
        /// Loads the dictionary of the culture, else of its language; empty when there is none.
        /// </summary>
        public static XmlLangDictionary LoadDictionary(CultureInfo theCulture)
        {
            XmlLangDictionary lResult = new XmlLangDictionary();
            string lFolder = Path.Combine(Path.GetDirectoryName(typeof(XmlLangDictionary).Assembly.Location), FOLDER);
            foreach (string lName in new[] { theCulture?.Name, theCulture?.TwoLetterISOLanguageName })
            {
                string lPath = Path.Combine(lFolder, lName + ".xml");
                if (!string.IsNullOrEmpty(lName) && File.Exists(lPath))
                {
                    XmlDocument lDoc = new XmlDocument { XmlResolver = null };
                    lDoc.Load(lPath);
                    foreach (XmlElement lText in lDoc.DocumentElement.GetElementsByTagName("Text"))
                    {
                        lResult.mTexts[lText.GetAttribute("Key")] = lText.InnerText;
                    }
                    break;
                }
            }
            return lResult;
        }
    }
}
