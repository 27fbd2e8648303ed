/*
 * Two enum converters that change only how enumeration values appear as strings; every other
 * conversion goes to the base EnumConverter. One shows the value's [Description] text, the other
 * its number followed by the unit of the type's [EnumUnit].
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Dali.DcaApp.Scenes;

namespace Dali.DcaApp.Converters
{
    /// <summary>
    /// Shows an enumeration value by the text of its [Description], else by its name.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type theType) : base(theType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
        {
            if (theDestinationType == typeof(string) && theValue is Enum)
            {
                // A combined flags value or an undefined number gives a ToString that names no
                // field, so lField is null and the base text is used.
                FieldInfo lField = theValue.GetType().GetField(theValue.ToString());
                DescriptionAttribute lDescription = lField?.GetCustomAttribute<DescriptionAttribute>(false);
                if (lDescription != null)
                {
                    return lDescription.Description;
                }
            }
            return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
        }
    }

    /// <summary>
    /// Shows an enumeration value as its number followed by the unit of the type's [EnumUnit].
    /// </summary>
    public class EnumUnitTypeConverter : EnumConverter
    {
        public EnumUnitTypeConverter(Type theType) : base(theType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
        {
            if (theDestinationType == typeof(string) && theValue is Enum)
            {
                EnumUnitAttribute lUnit = EnumType.GetCustomAttribute<EnumUnitAttribute>(false);
                // No space is put between number and unit: a value numbered 50 with unit "ms"
                // gives "50ms". Without [EnumUnit], only the number is shown.
                return Convert.ToInt64(theValue, theCulture).ToString(theCulture) + lUnit?.Unit;
            }
            return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
        }
    }
}
