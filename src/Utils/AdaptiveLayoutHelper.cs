using System;
using System.Windows;

namespace EvvoDex.Utils;

/// <summary>Масштаб и ориентация окон по рабочей области экрана.</summary>
public static class AdaptiveLayoutHelper
{
    // The correction window is laid out for a 1280×720 work area.
    private const double DesignWidth = 1280;
    private const double DesignHeight = 720;

    public static bool IsPortrait => SystemParameters.WorkArea.Height > SystemParameters.WorkArea.Width;

    /// <summary>Уменьшает окно коррекций на малых экранах (не меньше 0.6), не увеличивает на больших.</summary>
    public static double GetCorrectionWindowScale()
    {
        var area = SystemParameters.WorkArea;
        var (width, height) = IsPortrait ? (DesignHeight, DesignWidth) : (DesignWidth, DesignHeight);
        return Math.Clamp(Math.Min(area.Width / width, area.Height / height), 0.6, 1.0);
    }
}
