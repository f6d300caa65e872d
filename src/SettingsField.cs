/*
 * Names the settings fields that can be referenced, with None meaning no field.
 */
namespace SkywarnIlnLogger
{
    public enum SettingsField
    {
        None,
        CallingEntity,
        ContactEmail,
        CoverageCounties,
        Operators
    }
}
