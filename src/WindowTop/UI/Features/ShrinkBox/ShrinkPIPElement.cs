/*
 * Records the screen rectangle of a UI Automation element and the cursor to show over it, with
 * width and height derived from the edges.
 */
using System.Windows.Input;

namespace WindowTop.UI.Features.ShrinkBox
{
    public class ShrinkPIPElement
    {
        /// <summary>
        /// The bounding rectangle is read at construction, so the values are a snapshot; for
        /// example left 10 and right 110 give Width 100.
        /// </summary>
        public ShrinkPIPElement(Interop.UIAutomationClient.IUIAutomationElement uiaElement,
          Cursor cursorType)
        {
            CursorType = cursorType;
            Left = uiaElement.CurrentBoundingRectangle.left;
            Right = uiaElement.CurrentBoundingRectangle.right;
            Top = uiaElement.CurrentBoundingRectangle.top;
            Bottom = uiaElement.CurrentBoundingRectangle.bottom;
            Width = Right - Left;
            Height = Bottom - Top;
        }
        public Cursor CursorType { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
