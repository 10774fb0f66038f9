namespace EvvoDex.Models;

public enum BlockSeverity
{
    Blocking,
    Warning
}

/// <summary>Причина блокировки или предупреждение: текст и что сделать.</summary>
public sealed record BlockReason(BlockSeverity Severity, string Text, string? Action = null);
