using System;
using System.Numerics;

namespace MELROVAN.UI;

/// <summary>
/// Maps the 0-1000 steps of a transfer slider onto 0..maximum whole items.
/// </summary>
internal static class TransferAmounts
{
    internal const int Steps = 1000;

    internal static int Maximum(BigInteger available)
        => (int)BigInteger.Max(0, BigInteger.Min(int.MaxValue, available));

    internal static int FromSlider(int step, int maximum)
        => maximum <= 0 ? 0 : (int)((long)maximum * Math.Max(0, Math.Min(Steps, step)) / Steps);

    internal static int ToSlider(int quantity, int maximum)
        => maximum <= 0 || quantity <= 0 ? 0 : (int)Math.Min(Steps, ((long)quantity * Steps + maximum / 2) / maximum);
}

/// <summary>
/// One transfer amount with the slider step that shows it.
/// </summary>
internal sealed class TransferSelection
{
    internal int Quantity { get; private set; }
    internal int Step { get; private set; }

    /// <summary>
    /// A new item or source starts again at zero; otherwise the amount stays and the step follows
    /// the new maximum.
    /// </summary>
    internal void Refresh(int maximum, bool newContext)
    {
        if (newContext) Quantity = 0;
        Step = TransferAmounts.ToSlider(Quantity, maximum);
    }

    internal void SetSlider(int step, int maximum)
    {
        Step = Math.Max(0, Math.Min(TransferAmounts.Steps, step));
        Quantity = TransferAmounts.FromSlider(Step, maximum);
    }

    internal void SetInput(int quantity, int maximum)
    {
        Quantity = quantity;
        Step = TransferAmounts.ToSlider(quantity, maximum);
    }
}

internal static class TradingLogDisplay
{
    /// <summary>
    /// Puts a log or status line on one line for display; null gives "".
    /// </summary>
    internal static string Format(string text)
        => text == null ? "" : text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
}
