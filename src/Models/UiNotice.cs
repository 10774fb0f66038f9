/*
 * One notice card for the main window. IsBlocking and HasLink are derived from Severity and
 * LinkUrl; a blank URL counts as no link.
 */
namespace EvvoDex.Models;

/// <summary>Карточка уведомления в главном окне.</summary>
public sealed class UiNotice
{
    public BlockSeverity Severity { get; init; }
    public string Text { get; init; } = "";
    public string? Action { get; init; }
    public string? LinkUrl { get; init; }
    public bool IsBlocking => Severity == BlockSeverity.Blocking;
    public bool HasLink => !string.IsNullOrWhiteSpace(LinkUrl);
}
