/*
 * Stores a UI Automation element's rectangle as position and size so it can act as an
 * IScreenElement obstacle.
 */
using Interop.UIAutomationClient;
using WindowTop.Managers.AutoMoveManager.Common.Types;

namespace WindowTop.Managers.AutoMoveManager.UIAutomationImpl.Common
{
    public class IUIAutomationScreenElement: IScreenElement
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int XSize { get; set; }
        public int YSize { get; set; }
        private IUIAutomationElement Element { get; set; }
        
        public IUIAutomationScreenElement(IUIAutomationElement nativeElement, int x, int y, int xSize, int ySize)
        {
            X = x;
            Y = y;
            XSize = xSize;
            YSize = ySize;
            Element = nativeElement;
        }

        /// <summary>
        /// Re-reads the current bounding rectangle and turns the right and bottom edges into sizes.
        /// Example: left 10 and right 110 give XSize 100.
        /// </summary>
        public void ReloadRectThreadSafe()
        {
            X = Element.CurrentBoundingRectangle.left;
            Y = Element.CurrentBoundingRectangle.top;
            XSize = Element.CurrentBoundingRectangle.right - X;
            YSize = Element.CurrentBoundingRectangle.bottom - Y;
        }
    }
}
