/*
 * View model for one node of the clipping region tree view. Name, Icon, IsEditingName and
 * IsMultiSelected raise PropertyChanged only when their value actually changes. The other scalar
 * properties do not notify, so changing them after binding does not refresh the view. Children is
 * observable, so adding or removing nodes updates the tree directly.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// TreeView -nodien osa.
    /// </summary>
    public class ClippingRegionTreeItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Property changed event, because item is bound to tree view.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the given property.
        /// </summary>
        /// <param name="propertyName">Name of the property that has been changed</param>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private string _name;
        private ImageSource _icon;
        private bool _isEditingName;
        private bool _isMultiSelected;

        public ClippingRegionTreeNodeKind NodeKind { get; set; }

        public bool IsNamedRoot { get; set; }

        public bool IsMultiSelected
        {
            get => _isMultiSelected;
            set
            {
                if (_isMultiSelected == value) return;
                _isMultiSelected = value;
                OnPropertyChanged(nameof(IsMultiSelected));
            }
        }

        /// <summary>Inline editing of the name.</summary>
        public bool IsEditingName
        {
            get => _isEditingName;
            set
            {
                if (_isEditingName == value) return;
                _isEditingName = value;
                OnPropertyChanged(nameof(IsEditingName));
            }
        }

        public NamedClippingRegion NamedRegion { get; set; }
        public ClippingRegion Region { get; set; }
        /// <summary>
        /// A plain back-reference. Adding an item to Children does not set it, so callers must
        /// assign it themselves.
        /// </summary>
        public ClippingRegionTreeItem Parent { get; set; }

        public ImageSource Icon {
            get => _icon;
            set {
                // Compares by reference: reassigning the same cached instance from
                // ClippingRegionIcons does not notify, but a different instance always does.
                if (object.ReferenceEquals(this._icon, value)) return;
                this._icon = value;
                OnPropertyChanged(nameof(Icon));
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                // Strings compare by value, so assigning an identical name raises no notification.
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public ObservableCollection<ClippingRegionTreeItem> Children { get; } = new ObservableCollection<ClippingRegionTreeItem>();
    }
}
