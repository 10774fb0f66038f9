using System;

namespace EvvoDex.Services;

/// <summary>Версия программы — та же, что в csproj и в текстах главного окна.</summary>
public static class AppVersion
{
    public const string Text = "1.3.126";

    public static Version Parsed { get; } = Version.Parse(Text);
}
