using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace WELBETOR.Plugins.PointCloud
{
	/// <summary>
	/// Panel of TransformCommand. Works on the Data of the cloud selected in its combo box:
	/// LoadTransformationSettings shows exactly what the data holds and SaveTransformationSettings
	/// writes back exactly what is shown, because the command calls them around its own changes of
	/// the data (manipulator drags, picks, source-origin clicks).
	/// </summary>
	public partial class TransformControl : System.Windows.Controls.UserControl
	{
		#region Properties

		internal TransformCommand Command { get; set; }

		#endregion // Properties

		#region Events

		/// <summary>
		/// Raised when another cloud is selected in the combo box; the item is null when none is.
		/// </summary>
		public event EventHandler<PointCloudObjectItem> SelectedObjectChanged;

		#endregion // Events

		#region Constructor

		public TransformControl()
		{
			InitializeComponent();

			_pointCloudObjects = new ObservableCollection<PointCloudObjectItem>();
			_steps = new ObservableCollection<TransformationStep>();

			PointCloudComboBox.ItemsSource = _pointCloudObjects;
			SourceOriginComboBox.ItemsSource = Enum.GetValues(typeof(BoundingBoxOrigin));
			StepsListView.ItemsSource = _steps;

			// These two texts have no PublicResources passthrough for x:Static, so they are set here.
			ClearSourceCSButton.ToolTip = Properties.Resources.IDS_Transform_ClearSourceCSTooltip;
			ClearTargetCSButton.ToolTip = Properties.Resources.IDS_Transform_ClearTargetCSTooltip;
			ClippingRegionsControl.SetButtonIcon(ClearSourceCSButtonIcon, Properties.Resources.IDI_Cancel);
			ClippingRegionsControl.SetButtonIcon(ClearTargetCSButtonIcon, Properties.Resources.IDI_Cancel);
			ClippingRegionsControl.SetButtonIcon(AddStepButtonIcon, Properties.Resources.IDI_Add);
			ClippingRegionsControl.SetButtonIcon(RemoveSelectedButtonIcon, Properties.Resources.IDI_RemoveSel);
			ClippingRegionsControl.SetButtonIcon(ClearButtonIcon, Properties.Resources.IDI_RemoveAll);

			// Keeps Remove and Remove all enabled state in step with every add or remove.
			_steps.CollectionChanged += (sender, args) => UpdateButtonsState();
			UpdateButtonsState();
		}

		#endregion // Constructor

		#region Private fields

		private ObservableCollection<PointCloudObjectItem> _pointCloudObjects;
		/// <summary>
		/// Copies of the data's steps, edited in place by the list's cells.
		/// </summary>
		private ObservableCollection<TransformationStep> _steps;
		private PointCloudObjectItem _selectedObject;
		private Document _document;
		/// <summary>
		/// Set while fields are filled from the data, so their change events do not save a
		/// half-loaded panel.
		/// </summary>
		private bool _suppressChanges;

		#endregion // Private fields

		#region Public methods

		public void Initialize(Document document, ExternalOperation initialObject)
		{
			_document = document;
			// Selecting the initial cloud loads its settings; nobody listens to SelectedObjectChanged
			// yet, so the command is not told about its own object.
			LoadPointCloudObjects(initialObject);
		}

		/// <summary>
		/// Data to panel.
		/// </summary>
		public void LoadTransformationSettings()
		{
			PointCloudObjectData data = _selectedObject?.PointCloudObject?.Data;

			_suppressChanges = true;
			try
			{
				SourceOriginComboBox.SelectedItem = data?.SourceOrigin ?? BoundingBoxOrigin.None;
				ShowObjectId(SourceCSButton, data?.SourceCoordinateSystemObjectId);
				ShowObjectId(TargetCSButton, data?.TargetCoordinateSystemObjectId);
				_steps.Clear();
				foreach (TransformationStep step in data?.Transformations ?? Enumerable.Empty<TransformationStep>())
				{
					_steps.Add(new TransformationStep(step.Type, step.Axis, step.Value));
				}
				MoveRelativeCheckBox.IsChecked = data?.MoveRelativeToReferencePoint == true;
			}
			finally
			{
				_suppressChanges = false;
			}
		}

		/// <summary>
		/// Panel to data.
		/// </summary>
		public void SaveTransformationSettings()
		{
			PointCloudObjectData data = _selectedObject?.PointCloudObject?.Data;
			if (data == null)
				return;

			// A value still being typed is already shown, so it is taken too (the command may save
			// on Ok before the box loses focus). Its own change report is not needed here.
			if (Keyboard.FocusedElement is TextBox valueTextBox && StepsListView.IsAncestorOf(valueTextBox))
			{
				_suppressChanges = true;
				valueTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				_suppressChanges = false;
			}

			data.SourceOrigin = SourceOriginComboBox.SelectedItem is BoundingBoxOrigin origin ? origin : BoundingBoxOrigin.None;
			data.SourceCoordinateSystemObjectId = SourceCSButton.Tag as uint?;
			data.TargetCoordinateSystemObjectId = TargetCSButton.Tag as uint?;
			data.Transformations = _steps.Select(step => new TransformationStep(step.Type, step.Axis, step.Value)).ToList();
			data.MoveRelativeToReferencePoint = MoveRelativeCheckBox.IsChecked == true;
		}

		public void RefreshReferencePointDisplay()
		{
			var position = Command?.GetReferencePositionInUserUnits();
			ReferencePointText.Text = position == null
				? Properties.Resources.IDS_Transform_NoneText
				: string.Format("{0:0.###}; {1:0.###}; {2:0.###}", position.X, position.Y, position.Z);
		}

		/// <summary>
		/// Highlights the coordinate-system field that waits for a pick in the drawing.
		/// </summary>
		public void UpdateActiveBorder(bool sourceActive, bool targetActive)
		{
			SourceCSBorder.BorderBrush = sourceActive ? SystemColors.HighlightBrush : Brushes.Transparent;
			TargetCSBorder.BorderBrush = targetActive ? SystemColors.HighlightBrush : Brushes.Transparent;
		}

		/// <summary>
		/// Shows the picked object; the pick is over, and the command re-applies the matrix for it.
		/// </summary>
		public void SetSourceCSObjectId(uint objectId)
		{
			ShowObjectId(SourceCSButton, objectId);
			UpdateActiveBorder(false, false);
			OnSettingsChanged();
		}

		public void SetTargetCSObjectId(uint objectId)
		{
			ShowObjectId(TargetCSButton, objectId);
			UpdateActiveBorder(false, false);
			OnSettingsChanged();
		}

		#endregion // Public methods

		#region Private methods

		private void LoadPointCloudObjects(ExternalOperation initialObject)
		{
			_pointCloudObjects.Clear();
			if (_document == null)
				return;

			foreach (ExternalOperation externalOperation in Document3D.GetExternalOperations(_document))
			{
				if (!(externalOperation.ConstObject is PointCloudObject pointCloudObject))
					continue;

				var item = new PointCloudObjectItem
				{
					ExternalOperation = externalOperation,
					PointCloudObject = pointCloudObject,
					DisplayName = GetDisplayName(externalOperation)
				};
				_pointCloudObjects.Add(item);

				// Setting SelectedItem raises SelectionChanged, which loads that cloud's settings.
				if (initialObject != null && externalOperation.ObjectId == initialObject.ObjectId)
					PointCloudComboBox.SelectedItem = item;
			}

			if (initialObject == null && _pointCloudObjects.Count > 0)
				PointCloudComboBox.SelectedItem = _pointCloudObjects[0];
		}

		private static string GetDisplayName(ExternalOperation externalOperation)
		{
			if (!string.IsNullOrWhiteSpace(externalOperation.Name))
				return externalOperation.Name;

			return string.Format(Properties.Resources.IDS_Transform_PointCloudObjectFormat, externalOperation.ObjectId);
		}

		/// <summary>
		/// The id is kept in Tag, so Save writes back the id the button shows.
		/// </summary>
		private static void ShowObjectId(Button button, uint? objectId)
		{
			button.Tag = objectId;
			button.Content = objectId.HasValue
				? string.Format(Properties.Resources.IDS_Transform_ObjectIdFormat, objectId.Value)
				: Properties.Resources.IDS_Transform_NoneText;
		}

		/// <summary>
		/// Every edit in the panel: write it to the data, then let the command re-apply the matrix.
		/// </summary>
		private void OnSettingsChanged()
		{
			if (_suppressChanges)
				return;

			SaveTransformationSettings();
			Command?.OnTransformationSettingsChanged();
		}

		private void UpdateButtonsState()
		{
			ClearButton.IsEnabled = _steps.Count > 0;
			RemoveSelectedButton.IsEnabled = StepsListView.SelectedItems.Count > 0;
		}

		#endregion // Private methods

		#region Event handlers

		private void PointCloudComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_selectedObject = PointCloudComboBox.SelectedItem as PointCloudObjectItem;
			// Loaded before the command hears of it: switching objects makes the command save this
			// panel into the new object's data.
			LoadTransformationSettings();
			SelectedObjectChanged?.Invoke(this, _selectedObject);
			// The command has taken the new object's render only now.
			RefreshReferencePointDisplay();
		}

		private void Setting_Changed(object sender, RoutedEventArgs e)
		{
			OnSettingsChanged();
		}

		private void SourceCSButton_Click(object sender, RoutedEventArgs e)
		{
			Command?.RequestSourceCSSelection();
		}

		private void TargetCSButton_Click(object sender, RoutedEventArgs e)
		{
			Command?.RequestTargetCSSelection();
		}

		private void ClearSourceCSButton_Click(object sender, RoutedEventArgs e)
		{
			ShowObjectId(SourceCSButton, null);
			OnSettingsChanged();
		}

		private void ClearTargetCSButton_Click(object sender, RoutedEventArgs e)
		{
			ShowObjectId(TargetCSButton, null);
			OnSettingsChanged();
		}

		/// <summary>
		/// A Type, Axis or Value cell has written its row.
		/// </summary>
		private void StepsListView_SourceUpdated(object sender, DataTransferEventArgs e)
		{
			OnSettingsChanged();
		}

		private void StepsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateButtonsState();
		}

		private void AddStepButton_Click(object sender, RoutedEventArgs e)
		{
			_steps.Add(new TransformationStep(TransformationType.Rotation, TransformationAxis.X, 0.0));
			OnSettingsChanged();
		}

		private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
		{
			// Copied to a list first because removing from _steps changes SelectedItems while
			// iterating.
			foreach (var step in StepsListView.SelectedItems.Cast<TransformationStep>().ToList())
			{
				_steps.Remove(step);
			}
			OnSettingsChanged();
		}

		private void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			_steps.Clear();
			OnSettingsChanged();
		}

		#endregion // Event handlers
	} // class TransformControl
}
