/*
 * Lets the user pick a point cloud object and edit an ordered list of section and workplane ids
 * that cut it. Initialize fills the combo box with the document's point cloud operations, then
 * loads the sections held by the render wrapper of the active 3D view. Adding, removing or
 * clearing items and toggling a checkbox each rewrite the wrappers' Sections from the list through
 * ApplySectionsToPointCloud. Before writing, that method asks the command to capture the original
 * sections so they can be restored later. Document marks mirror the list: listed items get a
 * selection mark, and items selected in the list are highlighted instead.
 */
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Plugins.PointCloud;
using WELBETOR.Plugins.PointCloud.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Size = System.Windows.Size;
using Bitmap = System.Drawing.Bitmap;

namespace WELBETOR.Plugins.PointCloud
{
	public partial class CutControl : System.Windows.Controls.UserControl
	{
		#region Properties

		/// <summary>
		/// Assigned only in PointCloudComboBox_SelectionChanged. While it is null, loading and
		/// applying sections do nothing.
		/// </summary>
		public PointCloudObjectItem SelectedObject { get; private set; }
		/// <summary>
		/// Set from outside after construction and may be null, in which case
		/// ApplySectionsToPointCloud skips capturing the original sections.
		/// </summary>
		internal CutCommand Command { get; set; }

		#endregion // Properties

		#region Constructor

		public CutControl()
		{
			InitializeComponent();

			// Initialize collections
			_pointCloudObjects = new ObservableCollection<PointCloudObjectItem>();
			_sections = new ObservableCollection<SectionItem>();

			// Bind collections to controls
			PointCloudComboBox.ItemsSource = _pointCloudObjects;
			SectionsListView.ItemsSource = _sections;

			// Initialize mark manager
			_markManager.SelectedStyle = MarkManager.Style.Standard;
			_markManager.HighlightedStyle = MarkManager.Style.HighlightLow;

			// Subscribe to events
			Loaded += CutControl_Loaded;
			Unloaded += CutControl_Unloaded;
			// Any change to the list, including the Clear at the start of each reload, refreshes
			// button enablement and, through it, the marks.
			_sections.CollectionChanged += (sender, args) => UpdateButtonsState();
		}

		#endregion // Constructor

		#region Event handlers

		private void CutControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			LoadRemoveSelectedButtonIcon();
			LoadClearButtonIcon();
			UpdateButtonsState();
			// Column widths depend on the list's ActualWidth, which WPF only knows once layout has
			// run.
			UpdateColumnWidths();
			UpdateSelectionMarks();
		}

		private void CutControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
		{
			// Clean up mark manager
			_markManager.Dispose();
		}

	#endregion // Event handlers

		#region Private fields

		private ObservableCollection<PointCloudObjectItem> _pointCloudObjects;
		private ObservableCollection<SectionItem> _sections;
		private Document _document;
		private readonly ObjectMarkManager _markManager = new ObjectMarkManager();

	#endregion // Private fields

		#region Public methods

		/// <summary>
		/// Order matters: _document must be set first, because selecting a combo box item here runs
		/// the selection handler, which loads sections and marks. The explicit calls that follow
		/// then load sections and marks for whatever item ended up selected.
		/// </summary>
		public void Initialize(Document document, ExternalOperation initialObject)
		{
			_document = document;
			LoadPointCloudObjects(initialObject);
			LoadSectionsFromActiveView();
			UpdateSelectionMarks();
		}

		#endregion // Public methods

	#region Private methods

		/// <summary>
		/// Items are matched to initialObject by ObjectId. If an initial object is given but no
		/// operation matches, nothing is selected; the first item is chosen only when initialObject
		/// is null.
		/// </summary>
		private void LoadPointCloudObjects(ExternalOperation initialObject)
		{
			_pointCloudObjects.Clear();
			if (_document == null)
				return;

			// Find all point cloud external operations
			var pointCloudOperations = Document3D.GetExternalOperations(_document)
				.Where(op => op.ConstObject is PointCloudObject)
				.ToList();

			foreach (var op in pointCloudOperations)
			{
				var pointCloudObj = op.ConstObject as PointCloudObject;
				if (pointCloudObj == null)
					continue;

				string displayName = GetDisplayName(pointCloudObj, op);
				var item = new PointCloudObjectItem
				{
					ExternalOperation = op,
					PointCloudObject = pointCloudObj,
					DisplayName = displayName
				};

				_pointCloudObjects.Add(item);

				// Auto-select if this is the initial object
				if (initialObject != null && op.ObjectId == initialObject.ObjectId)
				{
					// Setting SelectedItem raises SelectionChanged, which updates SelectedObject
					// and reloads the sections while the combo box is still being filled.
					PointCloudComboBox.SelectedItem = item;
				}
			}

			// If no initial object selected, select first item
			if (initialObject == null && _pointCloudObjects.Count > 0)
			{
				PointCloudComboBox.SelectedItem = _pointCloudObjects[0];
			}
		}

		/// <summary>
		/// Reads only the render wrapper whose ID equals the active view's ID, even when the
		/// apply-to-all-views box is checked. If the document, selected object, 3D view or matching
		/// wrapper is missing, the list is left empty.
		/// </summary>
		private void LoadSectionsFromActiveView()
		{
			_sections.Clear();
			if (_document == null || SelectedObject?.PointCloudObject == null)
			{
				UpdateButtonsState();
				return;
			}

			// Get active view ID
			View3D activeView = _document.ActiveView as View3D;
			if (activeView == null)
			{
				UpdateButtonsState();
				return;
			}

			string viewID = Session.GetViewID(activeView);

			// Find render wrapper for current view
			RenderWrapper renderWrapper = SelectedObject.PointCloudObject.Renders.Find(r => r.ID == viewID);
			if (renderWrapper == null)
			{
				UpdateButtonsState();
				return;
			}

			// Load sections from render wrapper
			foreach (var sectionInfo in renderWrapper.Sections)
			{
				if (sectionInfo == null)
					continue;

				// sectionInfo.Id is already a uint (ObjectId internal value)
				var obj = _document.GetObjectById((ObjectId)sectionInfo.Id) as Object3D;
				string displayName = GetObjectDisplayName(obj);
				string type = obj is Section3D ? "Section" : (obj is Workplane ? "Workplane" : "Object");
				_sections.Add(new SectionItem
				{
					Id = sectionInfo.Id,
					Name = displayName,
					Type = type,
					Reverse = sectionInfo.Reverse
				});
			}

			UpdateButtonsState();
		}

		/// <summary>
		/// Reads a public Name property by reflection and swallows any exception. A missing, empty
		/// or whitespace name falls back to the formatted object id.
		/// </summary>
		private string GetDisplayName(PointCloudObject pointCloudObject, ExternalOperation externalOperation)
		{
			if (pointCloudObject == null || externalOperation == null)
				return Properties.Resources.IDS_Transform_NoneText;

			try
			{
				// Try to get name from external operation using reflection
				var nameProp = externalOperation.GetType().GetProperty("Name");
				if (nameProp != null)
				{
					var name = nameProp.GetValue(externalOperation) as string;
					if (!string.IsNullOrWhiteSpace(name))
						return name;
				}
			}
			catch
			{
				// Ignore if not supported
			}

			// Fallback to object ID
			return string.Format(Properties.Resources.IDS_Transform_PointCloudObjectFormat, externalOperation.ObjectId);
		}

		private void PointCloudComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SelectedObject = PointCloudComboBox.SelectedItem as PointCloudObjectItem;
			LoadSectionsFromActiveView();
			UpdateSelectionMarks();
		}

		private string GetObjectDisplayName(Object3D obj)
		{
			if (obj == null)
				return Properties.Resources.IDS_Transform_NoneText;

			try
			{
				// Try to get name from object using reflection
				var nameProp = obj.GetType().GetProperty("Name");
				if (nameProp != null)
				{
					var name = nameProp.GetValue(obj) as string;
					if (!string.IsNullOrWhiteSpace(name))
						return name;
				}
			}
			catch
			{
				// Ignore if not supported
			}

			// Fallback to object ID
			return string.Format(Properties.Resources.IDS_Transform_ObjectIdFormat, obj.ObjectId);
		}

	private void RemoveSelectedButton_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		// The selected items are copied into a list first, because removing them from the
		// collection changes SelectedItems while it would be enumerated.
		var selectedItems = SectionsListView.SelectedItems.Cast<SectionItem>().ToList();
		foreach (var item in selectedItems)
		{
			_sections.Remove(item);
		}
		UpdateButtonsState();
		ApplySectionsToPointCloud();
		UpdateSelectionMarks();
	}

	private void ClearButton_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		_sections.Clear();
		UpdateButtonsState();
		ApplySectionsToPointCloud();
		UpdateSelectionMarks();
	}

		#endregion // Private methods

		#region Icons

		/// <summary>
		/// The icon is round-tripped through PNG bytes into a BitmapImage. OnLoad reads the whole
		/// stream during EndInit, and Freeze makes the image read-only. Any failure leaves the
		/// button without an image.
		/// </summary>
		private void LoadRemoveSelectedButtonIcon()
		{
			try
			{
				// Use IDI_RemoveSel from Resources (System.Drawing.Icon)
				var icon = Properties.Resources.IDI_RemoveSel;
				if (icon != null)
				{
					// Convert System.Drawing.Icon to BitmapImage via a PNG stream
					using (var bmp = icon.ToBitmap())
					{
						byte[] pngData;
						using (var stream = new MemoryStream())
						{
							bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
							pngData = stream.ToArray();
						}

						var image = new BitmapImage();
						image.BeginInit();
						image.StreamSource = new MemoryStream(pngData);
						image.CacheOption = BitmapCacheOption.OnLoad;
						image.EndInit();
						image.Freeze();
						RemoveSelectedButtonIcon.Source = image;
					}
				}
			}
			catch
			{
				// Icon loading failed, button will show empty
			}
		}

		private void LoadClearButtonIcon()
		{
			try
			{
				// Use IDI_RemoveAll from Resources (System.Drawing.Icon)
				var icon = Properties.Resources.IDI_RemoveAll;
				if (icon != null)
				{
					// Convert System.Drawing.Icon to BitmapImage via a PNG stream
					using (var bmp = icon.ToBitmap())
					{
						byte[] pngData;
						using (var stream = new MemoryStream())
						{
							bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
							pngData = stream.ToArray();
						}

						var image = new BitmapImage();
						image.BeginInit();
						image.StreamSource = new MemoryStream(pngData);
						image.CacheOption = BitmapCacheOption.OnLoad;
						image.EndInit();
						image.Freeze();
						ClearButtonIcon.Source = image;
					}
				}
			}
			catch
			{
				// Icon loading failed, button will show empty
			}
		}

		#endregion // Icons

	#region Private methods (continued)

		/// <summary>
		/// Clear needs at least one listed section, while Remove needs at least one row selected.
		/// Every call also rebuilds the marks.
		/// </summary>
		private void UpdateButtonsState()
		{
			bool hasSections = _sections.Count > 0;
			ClearButton.IsEnabled = hasSections;
			RemoveSelectedButton.IsEnabled = SectionsListView.SelectedItems.Count > 0;
			UpdateSelectionMarks();
		}

		private void SectionsListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			UpdateButtonsState();
		}

		private void ApplyAllViewsCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
		{
			ApplySectionsToPointCloud();
		}

	/// <summary>
	/// Reapplies so the Reverse flags held by the items reach the render wrappers.
	/// </summary>
	private void OrientationCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
	{
		ApplySectionsToPointCloud();
	}

		#endregion // Private methods

		#region Column Width Management

		private void SectionsListView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			UpdateColumnWidths();
		}

		/// <summary>
		/// Name takes whatever width the list leaves after the fixed column and padding. For
		/// example, a 400-wide list gives Name 400 - 110 - 30 = 260, and a 200-wide list gives 60,
		/// which is raised to the 120 minimum.
		/// </summary>
		private void UpdateColumnWidths()
		{
			if (SectionsListView == null || NameColumn == null || OrientationColumn == null)
				return;

			// Fixed column width for reverse column
			const double reverseColumnWidth = 110;
			const double padding = 30;

			// Subtract fixed column width and estimated padding/margins
			double totalWidth = SectionsListView.ActualWidth - reverseColumnWidth - padding;
			if (totalWidth < 120)
				totalWidth = 120; // Minimum width for Name

			// Set column widths
			// Reverse: fixed width, Name: remaining
			OrientationColumn.Width = reverseColumnWidth;
			NameColumn.Width = totalWidth;
		}

		#endregion

		#region Section/Render Integration

		/// <summary>
		/// Returns true once the wrappers are written. With all views checked, every render wrapper
		/// of the object receives the same list and one redraw follows. Otherwise only the active
		/// view's wrapper is written, and a non-3D view or a missing wrapper shows an error and
		/// returns false. The original sections are captured before the first write, so a later
		/// restore has the state from before any change.
		/// </summary>
		public bool ApplySectionsToPointCloud()
		{
			if (_document == null || SelectedObject?.PointCloudObject == null)
				return false;

			PointCloudObject pointCloudObject = SelectedObject.PointCloudObject;
			Command?.CaptureOriginalSections(pointCloudObject);

			// A snapshot of the list is taken so that every wrapper receives the same contents.
			var sections = _sections.ToList();

			if (ApplyAllViewsCheckBox.IsChecked == true)
			{
				// Update all render wrappers
				foreach (var render in pointCloudObject.Renders)
				{
					ApplySectionsToRender(render, sections);
					render.UpdateSections(_document);
				}
				_document.Redraw();
				return true;
			}

			// Update only active view's render wrapper
			View3D activeView = _document.ActiveView as View3D;
			if (activeView == null)
			{
				AlertUtils.ShowError(_document, Properties.Resources.IDS_Error_ActiveViewNot3D);
				return false;
			}

			string viewID = Session.GetViewID(activeView);
			RenderWrapper renderWrapper = pointCloudObject.Renders.Find(render => render.ID == viewID);
			if (renderWrapper == null)
			{
				AlertUtils.ShowError(_document, Properties.Resources.IDS_Cut_NoRenderForView);
				return false;
			}

			ApplySectionsToRender(renderWrapper, sections);
			renderWrapper.UpdateSections(_document);
			_document.Redraw();
			return true;
		}

	/// <summary>
	/// Replaces the wrapper's sections wholesale with a new SectionInfo for each item, in list
	/// order, so an empty list removes every cut.
	/// </summary>
	private static void ApplySectionsToRender(RenderWrapper render, List<SectionItem> sections)
	{
		if (render == null)
			return;

		render.Sections.Clear();
		foreach (var item in sections)
		{
			render.Sections.Add(new SectionInfo(item.Id, item.Reverse));
		}
	}

	#endregion // Section/Render Integration

		#region Selection methods

		/// <summary>
		/// Appends a Section3D or Workplane to the end of the list with Reverse off, then applies
		/// the change at once. An id already in the list is ignored, so adding the same object
		/// twice leaves a single row.
		/// </summary>
		internal void AddSectionObject(Object3D obj)
		{
			if (obj == null || _document == null)
				return;

			// Only allow Section3D objects and workplanes
			if (!(obj is Section3D) && !(obj is Workplane))
				return;

			uint id = (uint)obj.ObjectId;
			if (_sections.Any(s => s.Id == id))
				return;

			string displayName = GetObjectDisplayName(obj);
			string type = obj is Section3D ? "Section" : (obj is Workplane ? "Workplane" : "Object");
			_sections.Add(new SectionItem
			{
				Id = id,
				Name = displayName,
				Type = type,
				Reverse = false
			});

			UpdateButtonsState();
			ApplySectionsToPointCloud();
			UpdateSelectionMarks();
		}

	#endregion // Selection methods

		#region Selection marks

		/// <summary>
		/// Rebuilds all marks from scratch. Rows not selected in the list are marked by id, while
		/// selected rows are highlighted through their resolved object, so each row gets one kind
		/// of mark. A selected row whose object no longer resolves gets no mark at all.
		/// </summary>
		private void UpdateSelectionMarks()
		{
			if (_document == null)
				return;

			// Clear all marks first
			_markManager.DeselectAll();
			_markManager.DeHighlightAll();

			// Get selected items from ListView
			var selectedIds = new HashSet<uint>(
				SectionsListView.SelectedItems.Cast<SectionItem>().Select(item => item.Id)
			);

			// Apply selection marks to all items in list
			foreach (var item in _sections)
			{
				if (!selectedIds.Contains(item.Id))
				{
					// Regular selection mark for items not selected in ListView
					_markManager.Select(item.Id, false);
				}
			}

			// Apply highlight marks for items selected in ListView
			foreach (var selectedItem in SectionsListView.SelectedItems.Cast<SectionItem>())
			{
				// Get object using document
				Object3D obj = _document.GetObjectById((ObjectId)selectedItem.Id) as Object3D;
				if (obj != null)
				{
					_markManager.Highlight(obj, false);
				}
			}

			// Update styles in document
			_markManager.UpdateStyles(_document);
		}

		#endregion // Selection marks
	} // class CutControl

	/// <summary>
	/// One row of the sections list. Id is the object's id, and Id and Reverse are what become a
	/// SectionInfo when the list is applied.
	/// </summary>
	public class SectionItem
	{
		public uint Id { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public bool Reverse { get; set; }
	}
}
