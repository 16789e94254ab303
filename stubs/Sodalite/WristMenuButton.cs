// Stands in for the wrist-menu library's button: a label and what a press does. Click is the
// host's press.
using System;

namespace Sodalite.Api
{
    public class WristMenuButton
    {
        private readonly EventHandler<ButtonClickEventArgs> _clickAction;

        public WristMenuButton(string text, EventHandler<ButtonClickEventArgs> clickAction)
        {
            Text = text;
            _clickAction = clickAction;
        }

        /// <summary>
        /// The label shown on the button.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Presses the button: runs its handler with the button as the sender.
        /// </summary>
        public void Click()
        {
            _clickAction(this, new ButtonClickEventArgs());
        }
    }
}
