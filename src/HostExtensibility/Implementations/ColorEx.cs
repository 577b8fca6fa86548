/*
 * Holds one color in three forms: an integer value, a display name and a System.Drawing.Color. One
 * constructor takes all three ready-made. The other takes only the integer, pulls its three low
 * bytes apart and builds a hexadecimal name from the whole value. The IColor properties only
 * return the stored fields.
 */
namespace CalsaFen.HostExtensibility.Implementations
{
    using System.Drawing;
    using Abstractions;
    using System.Globalization;

    /// <summary>
    /// Specifies a VB color system color
    /// </summary>
    internal class ColorEx : IColor
    {
        #region Fields

        private readonly string m_colorName;
        private readonly int m_bgrColorValue;
        private readonly Color m_color;

        #endregion

        #region Constructors
        internal ColorEx(uint bgrColorValue, string colorName, Color color)
        {
            m_bgrColorValue = (int)bgrColorValue;
            m_colorName = colorName;
            m_color = color;
        }

        internal ColorEx(int bgrColorValue)
        {
            // The masks select bits 0 to 7, 8 to 15 and 16 to 23. For 0x00336699 this gives red
            // 0x99, green 0x66 and blue 0x33, and the top byte takes no part in the components.
            const int RED_MASK = 255;
            const int GREEN_MASK = RED_MASK * 256;
            const int BLUE_MASK = GREEN_MASK * 256;

            int redComponent, greenComponent, blueComponent;

            // get red component
            redComponent = bgrColorValue & RED_MASK;

            // get green component
            greenComponent = bgrColorValue & GREEN_MASK;
            greenComponent = greenComponent >> 8;

            // get blue component
            blueComponent = bgrColorValue & BLUE_MASK;
            blueComponent = blueComponent >> 16;

            m_color = Color.FromArgb(255, redComponent, greenComponent, blueComponent);

            // initialize object with default values
            m_bgrColorValue = bgrColorValue;

            // The name is the whole value, top byte included, as eight uppercase hex digits
            // between &H and &, for example &H00336699&. The invariant culture keeps the format
            // the same on every locale.
            m_colorName = "&H" + m_bgrColorValue.ToString("X8", CultureInfo.InvariantCulture) + "&";
        }

        #endregion

        #region IColor implementation
        public string Name
        {
            get
            {
                return m_colorName;
            }
        }

        public object Value
        {
            get
            {
                // Value is the stored integer, boxed as an int, not the Color.
                return m_bgrColorValue;
            }
        }

        public Color Color
        {
            get
            {
                return m_color;
            }
        }

        #endregion
    }
}
