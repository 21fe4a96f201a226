/*
 * Holds a cursor position, Rhino point-picking mouse arguments and a callback arguments object in
 * public fields; the empty constructor leaves all at defaults.
 */
using System.Drawing;
using System.Net.WebSockets;
using System.Resources;
using Welrolor;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Display;
using Rhino.Render;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino;


namespace Welrolor
{
    public class WelrolorMouse
    {
        public System.Drawing.Point cursorLocation;
        public Rhino.Input.Custom.GetPointMouseEventArgs GetPointMouseEventArgs;
        public WelrolorMouseCallbackEventArgs WelrolorMouseCallbackEventArgs;

        public WelrolorMouse()
        {

        }
    }

}
