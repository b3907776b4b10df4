/*
 * Keeps two id lists, highlighted and selected, and turns them into visual marks on demand.
 * Highlight and Select only edit the lists. UpdateStyles then drops the existing marks, resolves
 * each id in the given document and adds one mark per found 3D object, using HighlightedStyle or
 * SelectedStyle. The two methods keep an id out of both lists at once: selecting removes it from
 * the highlights, and highlighting a selected id does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Visual;

namespace WELBETOR.Plugins.PointCloud
{
    public class ObjectMarkManager : System.IDisposable
    {
        public MarkManager.Style HighlightedStyle {get; set;} = MarkManager.Style.Simple;
        public MarkManager.Style SelectedStyle {get; set;} = MarkManager.Style.Gauge;

        private MarkManager _manager = new MarkManager();
        private List<uint> _highlighted = new List<uint>();
        private List<uint> _selected = new List<uint>();

        public void Highlight(Object3D obj, bool distinct = true)
        {
            Highlight((uint)obj.ObjectId, distinct);
        }

        private void Highlight(uint id, bool distinct)
        {
            if (_selected.Contains(id)) return;
            // Clearing happens before the duplicate check, so a distinct highlight of an already
            // highlighted id leaves only that id.
            if (distinct) _highlighted.Clear();
            if (_highlighted.Contains(id)) return;
            _highlighted.Add(id);
        }

        public void Select(Object3D obj, bool distinct = false)
        {
            Select((uint)obj.ObjectId, distinct);
        }

        public void Select(uint id, bool distinct = false)
        {
            if (_highlighted.Contains(id)) _highlighted.Remove(id);
            // An id that is already selected returns here, before any distinct clearing, so the
            // other selections stay.
            if (_selected.Contains(id)) return;
            if (distinct) _selected.Clear();
            _selected.Add(id);
        }

        public void DeHighlightAll()
        {
            _highlighted.Clear();
        }

        public void DeselectAll()
        {
            _selected.Clear();
        }

        public void UpdateStyles(Document doc)
        {
            _manager.Remove();
            _manager = new MarkManager();

            // Ids whose objects are gone or are not Object3D are skipped here but remain in the
            // lists.
            var objectsHight = _highlighted.Select(x => doc.GetObjectById((ObjectId)x)).Where(x => (x != null) && (x is Object3D)).Cast<Object3D>();
            var objectsSelect = _selected.Select(x => doc.GetObjectById((ObjectId)x)).Where(x => (x != null) && (x is Object3D)).Cast<Object3D>();

            var hightlighted = objectsHight.Select(x => new KeyValuePair<Object3D, MarkManager.Style>(x, HighlightedStyle));
            var selected = objectsSelect.Select(x => new KeyValuePair<Object3D, MarkManager.Style>(x, SelectedStyle));

            var objects = hightlighted.ToList();
            objects.AddRange(selected);

            _manager.Add(objects);
        }

        public void Dispose()
        {
            _manager.Remove();
        }
    }
}
