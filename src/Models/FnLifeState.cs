/*
 * Lifecycle phase of the fiscal drive, mapped from the driver's state code.
 */
namespace EvvoDex.Models;

/// <summary>Фаза жизни ФН.</summary>
public enum FnLifeState
{
    Initial,
    Configured,
    FiscalMode,
    PostFiscalMode,
    AccessArchive
}
