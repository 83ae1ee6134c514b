/*
 * Holds a dialog's caption, text, integer type and an integer result, all settable.
 */
using System;

namespace ValteMex.SEUM.Browser.Events
{
    public class DialogEventArgs : EventArgs
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public int Type { get; set; }
        public int Result { get; set; }
    }
}
