/*
 * Matches an enum value against the name given as parameter, comparing its ToString exactly and
 * case-sensitively; ConvertBack returns Binding.DoNothing, so the source is never updated.
 */
using System.Globalization;
using System.Windows.Data;

namespace GameLauncher.Views;

/// <summary>枚举值等于参数（枚举名）时为 true，用于主题单选按钮。</summary>
public class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Enum && parameter is string name && string.Equals(value.ToString(), name, StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
