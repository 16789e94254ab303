// Stands in for the wrist-menu library's click event data, handed to a button's handler.
using System;

namespace Sodalite
{
    public class ButtonClickEventArgs : EventArgs
    {
    }
}
