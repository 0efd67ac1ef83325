/*
 * Formats money and ratios for display in invariant culture, with an explicit sign.
 */
using System.Globalization;

namespace MELROVAN.Core;

public static class MoneyDisplay
{
    public static string Signed(decimal value)
        => decimal.Round(value, 2, System.MidpointRounding.AwayFromZero).ToString("+#,0.00;-#,0.00;0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The percent format multiplies by 100, so 0.0125 shows +1.25%; null shows a dash.
    /// </summary>
    public static string Percent(decimal? ratio)
        => ratio.HasValue ? ratio.Value.ToString("+#,0.00%;-#,0.00%;0.00%", CultureInfo.InvariantCulture) : "—";
}
