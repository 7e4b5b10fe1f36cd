/*
 * Pins the plot's visible rectangle to fixed axis ranges: when a DisplayRange is set, it replaces
 * the X or Y extent of every proposed viewport, so panning or zooming cannot move that axis.
 */
using System;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace ZalveLix
{
    public class DisplayRange
    {
        public double Start { get; set; }
        public double End { get; set; }

        public DisplayRange(double start, double end)
        {
            Start = start;
            End = end;
        }
    }

    public class ViewportAxesRangeRestriction : IViewportRestriction
    {
        public DisplayRange XRange;
        public DisplayRange YRange;

        #region IViewportRestriction Members

        /// <summary>
        /// oldVisible and viewPort are not read. Example: XRange 0..10 gives X = 0 and Width = 10
        /// whatever newVisible held, while a null YRange leaves the vertical extent as proposed.
        /// </summary>
        public Rect Apply(Rect oldVisible, Rect newVisible, Viewport2D viewPort)
        {
            if (XRange != null)
            {
                newVisible.X = XRange.Start;
                newVisible.Width = XRange.End - XRange.Start;
            }

            if (YRange != null)
            {
                newVisible.Y = YRange.Start;
                newVisible.Height = YRange.End - YRange.Start;
            }

            return newVisible;
        }

        public event EventHandler Changed;

        #endregion
    }
}
