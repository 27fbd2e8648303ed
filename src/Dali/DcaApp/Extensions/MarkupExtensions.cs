/*
 * Provides XAML markup extensions: a base class that lets a value converter be used directly as
 * its own markup extension, one that yields the root object of the XAML being loaded, and one that
 * turns an enumeration type into a bindable list of value, name and description entries. Each
 * works only through ProvideValue, which the XAML loader calls for each usage.
 */
namespace Dali.DcaApp.Extensions
{
  using System;
  using System.Linq;
  using System.Windows.Markup;
  using System.Windows.Data;
  using System.Xaml;

  /// <summary>
  /// Abstracts ValueConverter classes for use as MarkupExtension.
  /// </summary>
  /// <typeparam name="T">Class implementing IValueConverter.</typeparam>
  public abstract class ConverterMarkupExtension<T> : MarkupExtension, IValueConverter
    where T : class, new()
  {
    #region Members

    /// <summary>
    /// Member variable for storing a reference to the service instance.
    /// </summary>
    private static T mConverter;

    #endregion

    #region IValueConverter Members

    /// <summary>
    /// Converts data when passing from source to the target.
    /// </summary>
    /// <param name="value">The value produced by the source.</param>
    /// <param name="targetType">The type of the target.</param>
    /// <param name="parameter">The transformation parameter.</param>
    /// <param name="culture">The culture information.</param>
    /// <returns>Converted value.</returns>
    public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

    /// <summary>
    /// Converts data when passing from the target back to the source.
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The transformation parameter.</param>
    /// <param name="culture">The culture information.</param>
    /// <returns>Converted value.</returns>
    public abstract object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

    #endregion


    /// <summary>
    /// Provides the value to be returned, in this case the value converter.
    /// </summary>
    /// <param name="serviceProvider">Specifies the helper services provider.</param>
    /// <returns>The value converter instance.</returns>
    public override object ProvideValue(System.IServiceProvider serviceProvider)
    {
      // Create instance if needed.
      T lConverter = mConverter;
      // mConverter is static per closed generic type, so all usages of one converter type share a
      // single T, created lazily on the first ProvideValue call; the object returned is that T,
      // not the extension instance itself.
      if (lConverter == null)
      {
        lConverter = new T();

        // Store for later use.
        mConverter = lConverter;
      }

      // There can only be one value converter instance for each markup extension
      // as only one instance is created for all usages.
      return lConverter;
    }
  }

  /// <summary>
  /// Provides access to the root object.
  /// </summary>
  public class RootExtension : MarkupExtension
  {
    #region Implementation of <MarkupExtension>

    /// <summary>
    /// When implemented in a derived class, returns an object that is provided as the value of the target property for this markup extension.
    /// </summary>
    /// <param name="serviceProvider">Specifies the helper services provider.</param>
    /// <returns>The object value to set on the property where the extension is applied.</returns>
    public override object ProvideValue(System.IServiceProvider serviceProvider)
    {
      // The IRootObjectProvider service gives the root of the XAML tree being loaded, such as the
      // UserControl a binding sits in; without that service the result is null.
      IRootObjectProvider lProvider = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
      if (lProvider != null)
      {
        return lProvider.RootObject;
      }
      return null;
    }

    #endregion
  }

  /// <summary>
  /// Provides a custom MarkupExtension for enumerations.
  /// </summary>
  public class EnumToItemsSource : MarkupExtension
  {
    #region Members

    /// <summary>
    /// Member variable for storing the enumeration type.
    /// </summary>
    private readonly Type mType;

    #endregion

    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="EnumToItemsSource"/> class.
    /// </summary>
    /// <param name="theType">Enumeration type.</param>
    public EnumToItemsSource(Type theType)
    {
      // mType must be an enumeration type, since Enum.GetValues throws for any other type when
      // ProvideValue runs.
      this.mType = theType;
    }

    #endregion

    #region Markup Support

    /// <summary>
    /// Provides the value to be returned, in this case the enumeration description list.
    /// </summary>
    /// <param name="theServiceProvider">Specifies the helper services provider.</param>
    /// <returns>The value converter instance.</returns>
    public override Object ProvideValue(IServiceProvider theServiceProvider)
    {
      // Yields a deferred sequence of anonymous objects, one per enum value in GetValues order,
      // each holding the value, its ToString name and the text from Utils.GetEnumDescription, so a
      // control can bind to Value and show Description; the sequence is evaluated again on each
      // enumeration.
      return Enum.GetValues(this.mType).Cast<Enum>().Select(e => new { Value = e, Name = e.ToString(), Description = Utils.GetEnumDescription(e) });
    }

    #endregion
  }
}
