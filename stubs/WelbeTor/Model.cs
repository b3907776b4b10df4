// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelbeTor.Command;
using WelbeTor.Drawing;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Visual;

namespace WelbeTor.Model
{
    public enum ObjectId : uint
    {
        None = 0
    }

    public enum ObjectType
    {
        Unknown,
        Object3D,
        ConstructionPlane,
        Object2D,
        Page
    }

    public enum DiagnosticsMessageType
    {
        Info,
        Warning,
        Error
    }

    public enum PageType
    {
        Drawing,
        Data
    }

    public class DiagnosticsMessage
    {
        public DiagnosticsMessage(DiagnosticsMessageType type, string text)
        {
            Type = type;
            Text = text;
        }

        public DiagnosticsMessageType Type { get; }
        public string Text { get; }

        public override string ToString() => $"{Type}: {Text}";
    }

    public class DiagnosticsCollection : IEnumerable<DiagnosticsMessage>
    {
        private readonly List<DiagnosticsMessage> _messages = new List<DiagnosticsMessage>();

        public int Count => _messages.Count;
        public DiagnosticsMessage this[int index] => _messages[index];

        public void Add(DiagnosticsMessage message)
        {
            _messages.Add(message ?? throw new ArgumentNullException(nameof(message)));
        }

        public IEnumerator<DiagnosticsMessage> GetEnumerator() => _messages.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LinearUnit
    {
        // Metres per user unit; the default user unit is the millimetre.
        public double CoefficientToBase { get; set; } = 0.001;
    }

    public class DocumentProperties
    {
        public LinearUnit LinearUnit { get; } = new LinearUnit();
    }

    public class RegenerateOptions
    {
    }

    public class Selection
    {
        private readonly List<ModelObject> _objects = new List<ModelObject>();

        public IReadOnlyList<ModelObject> Objects => _objects.AsReadOnly();

        public int GetSize() => _objects.Count;
        public ModelObject GetAt(int index) => _objects[index];
        public void DeselectAll() => _objects.Clear();
        public void Deselect(ModelObject obj) => _objects.Remove(obj);
    }

    public class SelectEventArgs : EventArgs
    {
        public SelectEventArgs(ModelObject obj)
        {
            Object = obj;
            GroupType = obj?.GroupType ?? ObjectType.Unknown;
        }

        public ModelObject Object { get; }
        public ObjectType GroupType { get; }
        public bool Result { get; set; }
    }

    public class View
    {
        internal View(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class ModelObject
    {
        // An object made with a document is added to it and gets the document's next id.
        protected ModelObject(Document document)
        {
            document?.Add(this);
        }

        public Document Document { get; internal set; }
        public ObjectId ObjectId { get; internal set; }
        public virtual ObjectType GroupType => ObjectType.Unknown;

        internal IntPtr Handle => new IntPtr((long)(uint)ObjectId);

        // What a saved document keeps of the object besides its kind and id (see DocumentFile).
        internal virtual void WriteData(BinaryWriter writer)
        {
        }

        internal virtual void ReadData(ObjectReader reader)
        {
        }

        public override string ToString() => $"{GetType().Name} #{(uint)ObjectId}";
    }

    public class Page : ModelObject
    {
        public Page(Document document)
            : base(document)
        {
        }

        public override ObjectType GroupType => ObjectType.Page;
        public string Name { get; set; }
        public PageType PageType { get; set; }
        // A new page has no extent yet: its bounds read as zero.
        public double? Left { get; set; } = 0;
        public double? Right { get; set; } = 0;
        public double? Top { get; set; } = 0;
        public double? Bottom { get; set; } = 0;
        public double? Scale { get; set; } = 1.0;
        public Rectangle Rectangle => new Rectangle(Left ?? 0, Bottom ?? 0, Right ?? 0, Top ?? 0);

        internal override void WriteData(BinaryWriter writer)
        {
            writer.Write(Name ?? string.Empty);
            writer.Write((int)PageType);
            foreach (var value in new[] { Left, Right, Top, Bottom, Scale })
            {
                writer.Write(value.HasValue);
                writer.Write(value ?? 0);
            }
        }

        internal override void ReadData(ObjectReader reader)
        {
            Name = reader.Reader.ReadString();
            PageType = (PageType)reader.Reader.ReadInt32();
            Left = reader.ReadNullable();
            Right = reader.ReadNullable();
            Top = reader.ReadNullable();
            Bottom = reader.ReadNullable();
            Scale = reader.ReadNullable();
        }
    }

    public class Document
    {
        private readonly List<ModelObject> _objects = new List<ModelObject>();
        private readonly Dictionary<ObjectId, ModelObject> _byId = new Dictionary<ObjectId, ModelObject>();
        private readonly List<View> _views = new List<View>();
        private readonly List<Plugin> _plugins = new List<Plugin>();
        private readonly List<string> _transactions = new List<string>();
        private uint _nextId = 1;

        internal Document()
        {
        }

        public string FilePath { get; internal set; }
        public bool Changed { get; set; }
        public DiagnosticsCollection Diagnostics { get; } = new DiagnosticsCollection();
        public DocumentProperties Properties { get; } = new DocumentProperties();
        public Selection Selection { get; } = new Selection();
        public IReadOnlyList<View> Views => _views.AsReadOnly();
        public View ActiveView { get; internal set; }
        public IReadOnlyList<ModelObject> Objects => _objects.AsReadOnly();

        // Names given to BeginChanges, in order; _changesDepth counts the transactions still open.
        public IReadOnlyList<string> Transactions => _transactions.AsReadOnly();
        private int _changesDepth;

        public int RedrawCount { get; private set; }
        public int RegenerateCount { get; private set; }
        public PluginCommand RunningCommand { get; internal set; }

        internal DecorationManager DecorationManager { get; set; }
        internal ObjectId? ForcedId { get; set; }
        internal ObjectId NextObjectId => ForcedId ?? (ObjectId)_nextId;

        // With no file path the user has cancelled "Save As": nothing is written.
        public void Save()
        {
            if (!string.IsNullOrEmpty(FilePath))
                DocumentFile.Save(this, FilePath);
        }

        public void BeginChanges(string name)
        {
            _transactions.Add(name);
            _changesDepth++;
        }

        public void EndChanges()
        {
            if (_changesDepth == 0)
                return;
            _changesDepth--;
            if (_changesDepth == 0)
                Changed = true;
        }

        public void Redraw() => RedrawCount++;

        // Rebuilds every proxy object's geometry, then tells the attached plug-ins.
        public void Regenerate(RegenerateOptions options)
        {
            RegenerateCount++;
            foreach (var operation in Document3D.GetExternalOperations(this))
                operation.ConstObject?.InvokeMakeGeometry();
            Raise(p => p.InvokeDocumentRegenerated(new RegenerateDocumentEventArgs(this)));
        }

        public ModelObject GetObjectById(ObjectId id)
        {
            return _byId.TryGetValue(id, out var obj) ? obj : null;
        }

        public ICollection<Page> GetPages() => _objects.OfType<Page>().ToList();

        public void AttachPlugin(Plugin plugin)
        {
            if (plugin != null && !_plugins.Contains(plugin))
                _plugins.Add(plugin);
        }

        internal void Add(ModelObject obj)
        {
            ObjectId id = NextObjectId;
            ForcedId = null;
            if (_byId.ContainsKey(id))
                throw new InvalidOperationException($"Object id {(uint)id} is already used.");
            obj.Document = this;
            obj.ObjectId = id;
            _objects.Add(obj);
            _byId[id] = obj;
            _nextId = Math.Max(_nextId, (uint)id + 1);
        }

        internal void Remove(ModelObject obj)
        {
            if (_objects.Remove(obj))
                _byId.Remove(obj.ObjectId);
            Selection.Deselect(obj);
        }

        internal void AddView(View view) => _views.Add(view);

        internal void RemoveView(View view)
        {
            _views.Remove(view);
            if (ActiveView == view)
                ActiveView = _views.FirstOrDefault();
        }

        // Raises a host event in every attached plug-in (or in the given ones). A plug-in that
        // fails is reported in the diagnostics; it does not stop the host.
        internal void Raise(Action<Plugin> raise, IEnumerable<Plugin> plugins = null)
        {
            foreach (var plugin in (plugins ?? _plugins).ToList())
            {
                try
                {
                    raise(plugin);
                }
                catch (Exception e)
                {
                    Diagnostics.Add(new DiagnosticsMessage(DiagnosticsMessageType.Error, $"Plug-in '{plugin.Factory?.Name}' failed: {e.GetType().Name}: {e.Message}"));
                }
            }
        }
    }
}
