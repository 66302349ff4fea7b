// Stand-in for WPF-UI (not served by the package registry): enums the cabinet launcher uses.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
    Danger,
    Success
}

/// <summary>Backdrop of a window; the stand-in draws a plain themed background for every value.</summary>
public enum WindowBackdropType
{
    Mica
}

/// <summary>The symbols used, each shown with its Segoe Fluent Icons / MDL2 Assets glyph.</summary>
public enum SymbolRegular
{
    Empty = 0x0,
    Home24 = 0xE80F,
    Globe24 = 0xE774,
    Desktop24 = 0xE7F4,
    Keyboard24 = 0xE765,
    Gamepad24 = 0xE7FC,
    SteeringWheel24 = 0xE804,
    Music24 = 0xEC4F,
    CloudArrowDown24 = 0xE896,
    Settings24 = 0xE713,
    ChevronUp24 = 0xE70E,
    ChevronDown24 = 0xE70D
}
