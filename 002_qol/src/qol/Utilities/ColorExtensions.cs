using UnityEngine;

namespace qol.Utilities;

public static class ColorExtensions
{
    // The same colour with another alpha.
    public static Color WithAlpha(this Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
