using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace Dali.DcaApp.Converters
{
    /// <summary>
    /// Checks a box when the flags value holds the flag given as the converter parameter; one way,
    /// the box's click handler writes the flag.
    /// </summary>
    public class FlagCheckedConverter : IValueConverter
    {
        public object Convert(object theValue, Type theTargetType, object theParameter, CultureInfo theCulture)
        {
            return theValue is Enum && theParameter is Enum && ((Enum)theValue).HasFlag((Enum)theParameter);
        }

        public object ConvertBack(object theValue, Type theTargetType, object theParameter, CultureInfo theCulture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Checks a box when the list (second value) holds the item (first value); further values only
    /// make the binding read again. One way, the box's click handler changes the list.
    /// </summary>
    public class MemberCheckedConverter : IMultiValueConverter
    {
        public object Convert(object[] theValues, Type theTargetType, object theParameter, CultureInfo theCulture)
        {
            IList lList = theValues.Length > 1 ? theValues[1] as IList : null;
            return lList != null && lList.Contains(theValues[0]);
        }

        public object[] ConvertBack(object theValue, Type[] theTargetTypes, object theParameter, CultureInfo theCulture)
        {
            return null;
        }
    }
}
