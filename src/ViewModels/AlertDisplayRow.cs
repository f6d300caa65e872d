/*
 * Exposes a single settable AlertText string, with no default value.
 */
namespace SkywarnIlnLogger.ViewModels;

public class AlertDisplayRow
{
    public string AlertText { get; set; }
}
