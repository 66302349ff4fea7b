// Stand-in for WPF-UI (not served by the package registry): icon elements and the {ui:SymbolIcon} markup extension.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Controls
{
    /// <summary>Base of the icons placed in buttons, navigation items and snackbars.</summary>
    public abstract class IconElement : Decorator
    {
    }

    /// <summary>Shows one symbol as a font glyph.</summary>
    public class SymbolIcon : IconElement
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, _) => ((SymbolIcon)d).UpdateGlyph()));

        private readonly System.Windows.Controls.TextBlock _glyph = new()
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        public SymbolIcon()
        {
            Child = _glyph;
        }

        public SymbolIcon(SymbolRegular symbol) : this()
        {
            Symbol = symbol;
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        private void UpdateGlyph() =>
            _glyph.Text = Symbol == SymbolRegular.Empty ? string.Empty : char.ConvertFromUtf32((int)Symbol);
    }
}

namespace Wpf.Ui.Markup
{
    /// <summary><c>{ui:SymbolIcon ChevronUp24}</c> gives a new <see cref="SymbolIcon"/>.</summary>
    [MarkupExtensionReturnType(typeof(SymbolIcon))]
    public class SymbolIconExtension : MarkupExtension
    {
        public SymbolIconExtension(SymbolRegular symbol)
        {
            Symbol = symbol;
        }

        [ConstructorArgument("symbol")]
        public SymbolRegular Symbol { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
    }
}
