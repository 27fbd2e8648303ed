/*
 * Forwards a text key and fallback string to the XML language dictionary lookup.
 */
namespace WpfColorPicker.Base
{
    public static class Translator
    {
        public static string DoTranslate(string theKey, string theDefault)
        {
            return Dali.Localization.XmlLangDictionary.Get(theKey, theDefault);
        }
    }
}
