/*
 * Lists six dialog kinds, numbered zero to five in order.
 */
using System.Windows;

namespace Tidr
{
    public enum DialogKind
    {
        Question,
        Warning,
        Danger,
        Error,
        Success,
        Info
    }
}
