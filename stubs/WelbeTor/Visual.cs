// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeTor.Model.Model3D.Visual
{
    // Temporary geometry a command shows in the 3D views.
    public abstract class Decoration
    {
        protected Decoration(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public System.Drawing.Color Color { get; set; }
    }

    public class DecorationPoint : Decoration
    {
        public DecorationPoint(string name, FloatVector position, float size)
            : base(name)
        {
            Position = position;
            Size = size;
        }

        public FloatVector Position { get; }
        public float Size { get; }
    }

    public class DecorationLine : Decoration
    {
        public DecorationLine(string name, FloatVector start, FloatVector end)
            : base(name)
        {
            Start = start;
            End = end;
        }

        public FloatVector Start { get; }
        public FloatVector End { get; }
        public float LineWidth { get; set; } = 1;
    }

    public class DecorationPolyline : Decoration
    {
        public DecorationPolyline(string name, FloatVector[] points)
            : base(name)
        {
            Points = (points ?? new FloatVector[0]).ToList().AsReadOnly();
        }

        public IReadOnlyList<FloatVector> Points { get; }
        public float LineWidth { get; set; } = 1;
    }

    // One per document: keeps the decorations added until they are all removed.
    public class DecorationManager
    {
        private readonly List<Decoration> _decorations = new List<Decoration>();

        private DecorationManager(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public IReadOnlyList<Decoration> Decorations => _decorations.AsReadOnly();

        public static DecorationManager GetManager(Document document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            return document.DecorationManager ?? (document.DecorationManager = new DecorationManager(document));
        }

        public void AddDecoration(Decoration decoration)
        {
            if (decoration != null)
                _decorations.Add(decoration);
        }

        public void RemoveAllDecorations() => _decorations.Clear();
    }

    // Highlights objects in the views; keeps the marks added until Remove.
    public class MarkManager
    {
        public enum Style
        {
            Standard,
            Simple,
            Gauge,
            HighlightLow,
            SurfaceHighlighted,
            FacesMask
        }

        private readonly List<KeyValuePair<Object3D, Style>> _marks = new List<KeyValuePair<Object3D, Style>>();

        public MarkManager()
        {
        }

        public IReadOnlyList<KeyValuePair<Object3D, Style>> Marks => _marks.AsReadOnly();

        public void Add(IEnumerable<KeyValuePair<Object3D, Style>> marks)
        {
            if (marks != null)
                _marks.AddRange(marks);
        }

        public void Remove() => _marks.Clear();
    }
}
