/*
 * Keeps a status value and recolours the label's text each time it is set; the colour is the only
 * visible effect of the status.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zennorio.Gui
{
    /// <summary>
    /// A label whose text colour tells the state: green, orange, red or grey.
    /// </summary>
    public class StatusLabel : Label
    {
        public enum StatusOption { OK, Warning, Error, Disabled }

        private StatusOption status;

        public StatusOption Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                // A value outside the four named members, such as a cast integer, is still stored
                // but leaves the current ForeColor as it was.
                switch (value)
                {
                    case StatusOption.OK:
                        ForeColor = Color.Green;
                        break;
                    case StatusOption.Warning:
                        ForeColor = Color.Orange;
                        break;
                    case StatusOption.Error:
                        ForeColor = Color.Red;
                        break;
                    case StatusOption.Disabled:
                        ForeColor = Color.Gray;
                        break;
                }
            }
        }
    }
}
