/*
 * Event payloads for switching several-points mode and changing the plane fit method, plus a
 * read-only pair that joins a fit method to its display text for a list.
 */
using System;

namespace WELBETOR.Plugins.PointCloud
{
    public class SeveralPointsModeChangedEventArgs : EventArgs
    {
        public bool AtSeveralPoints { get; set; }
    }

    public class SeveralPointsPlaneFitMethodEventArgs : EventArgs
    {
        public SeveralPointsPlaneFitMethod Method { get; set; }
    }

    internal sealed class SeveralPointsFitMethodListItem
    {
        public SeveralPointsPlaneFitMethod Method { get; }
        public string DisplayName { get; }

        public SeveralPointsFitMethodListItem(SeveralPointsPlaneFitMethod method, string displayName)
        {
            Method = method;
            DisplayName = displayName;
        }
    }
}
