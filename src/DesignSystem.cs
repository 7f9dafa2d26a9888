/*
 * Exposes one internal static dictionary that maps strings to integer values.
 */
using System.Collections.Generic;
using System.Resources;
using System.Windows;

namespace Tidr
{
    internal class DesignSystem
    {
        internal static Dictionary<string, int> Es;
    }
}
