using System.Reflection;
using System.Windows;

namespace WindowTop.Helpers
{
    public static class WpfHelperHacks
    {
        private static readonly FieldInfo menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Sets SystemParameters.MenuDropAlignment, which decides on which side popups open, through its private field.
        /// </summary>
        public static void SetAlignment(bool menuDropAlignment)
        {
            if (SystemParameters.MenuDropAlignment != menuDropAlignment)
            {
                menuDropAlignmentField?.SetValue(null, menuDropAlignment);
            }
        }
    }
}
