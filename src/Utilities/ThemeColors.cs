/*
 * Defines the shared colour palette as fixed RGB values. The charcoal colour table maps those
 * values onto menu and tool strip drawing: dark chrome for the bar, a lighter charcoal for
 * dropdowns, margins and separators, and an amber border on highlighted items. Light colours cover
 * form, card and alternate-row backgrounds.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SkywarnIlnLogger.Utilities;

internal static class ThemeColors
{
    public static readonly Color Chrome = Color.FromArgb(38, 38, 44);
    public static readonly Color CharcoalLight = Color.FromArgb(52, 55, 65);
    public static readonly Color AmberAccent = Color.FromArgb(255, 160, 0);
    public static readonly Color TextOnDark = Color.FromArgb(240, 240, 240);
    public static readonly Color SelectionFore = Color.FromArgb(255, 200, 100);
    public static readonly Color FormBackground = Color.FromArgb(245, 247, 250);
    public static readonly Color CardBackground = Color.White;
    public static readonly Color AlternateRow = Color.FromArgb(255, 251, 242);
    /// <summary>
    /// The same colour as Chrome.
    /// </summary>
    public static readonly Color SelectionBack = Chrome;
}

internal sealed class CharcoalColorTable : ProfessionalColorTable
{
    /// <summary>
    /// With system colours off, any colour not overridden here follows the visual style instead of
    /// SystemColors.
    /// </summary>
    public CharcoalColorTable() => UseSystemColors = false;

    public override Color MenuStripGradientBegin => ThemeColors.Chrome;
    public override Color MenuStripGradientEnd => ThemeColors.Chrome;
    public override Color ToolStripDropDownBackground => ThemeColors.CharcoalLight;
    /// <summary>
    /// Equal begin and end colours give a flat fill, a step lighter than CharcoalLight.
    /// SeparatorLight reuses the same shade.
    /// </summary>
    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(70, 75, 90);
    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(70, 75, 90);
    /// <summary>
    /// A pressed top-level item falls back to the bar colour, so an open menu's header blends into
    /// the strip.
    /// </summary>
    public override Color MenuItemPressedGradientBegin => ThemeColors.Chrome;
    public override Color MenuItemPressedGradientEnd => ThemeColors.Chrome;
    public override Color MenuBorder => ThemeColors.CharcoalLight;
    public override Color MenuItemBorder => ThemeColors.AmberAccent;
    /// <summary>
    /// All three stops match the dropdown background, so the image column does not stand out.
    /// </summary>
    public override Color ImageMarginGradientBegin => ThemeColors.CharcoalLight;
    public override Color ImageMarginGradientMiddle => ThemeColors.CharcoalLight;
    public override Color ImageMarginGradientEnd => ThemeColors.CharcoalLight;
    public override Color SeparatorDark => ThemeColors.CharcoalLight;
    public override Color SeparatorLight => Color.FromArgb(70, 75, 90);
}
