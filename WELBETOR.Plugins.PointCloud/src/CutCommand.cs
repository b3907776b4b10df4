using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using System.Collections.Generic;

namespace WELBETOR.Plugins.PointCloud
{
	/// <summary>
	/// Command that edits the section list of one point cloud's render wrappers; changes are
	/// applied live and Cancel rolls them back from the snapshot taken on first change.
	/// </summary>
	internal class CutCommand : PluginCommand
	{
		public CutCommand(Plugin plugin, Document document, ExternalOperation externalOperation) :
			base(plugin)
		{
			Document = document;
			ExternalOperation = externalOperation;
			// Null when the operation is missing or its object is not a point cloud.
			this.PointCloudObject = externalOperation?.ConstObject as PointCloudObject;
		}

		public override int ID => (int)Commands.Cut;

		#region Properties

		public Document Document { get; private set; }
		public ExternalOperation ExternalOperation { get; private set; }
		private PointCloudObject PointCloudObject { get; set; }

		#endregion // Properties

		#region Command overrides

		public override void OnInitialize(InitializeEventArgs e)
		{
			base.OnInitialize(e);

			CreatePropertiesWindow();
		}

		#endregion // Command overrides

		#region Private methods

		private void CreatePropertiesWindow()
		{
			PropertiesWindow = new CutPropertiesWindow(this);
			PropertiesWindow.HeaderButtonPressed += PropertiesWindow_HeaderButtonPressed;
		}

		private void PropertiesWindow_HeaderButtonPressed(object sender, PropetiesWindowHeaderButtonPressedEventArgs e)
		{
			switch (e.Button)
			{
				case PropertiesWindowHeaderButton.Ok:
					OnOk();
					break;
				case PropertiesWindowHeaderButton.Cancel:
					OnCancel();
					break;
			}
		}

		private void OnOk()
		{
			// Apply current sections list state as final authority
			if (CutWindow?.Control != null)
			{
				CutWindow.Control.ApplySectionsToPointCloud();
				// Only marked changed when the control exists, since otherwise nothing was
				// written.
				Document.Changed = true;
			}

			Terminate();
		}

		private void OnCancel()
		{
			// Restore the sections captured before the first change
			RestoreOriginalSections();

			Terminate();
		}

		/// <summary>
		/// Null if PropertiesWindow was replaced by another window type.
		/// </summary>
		private CutPropertiesWindow CutWindow => PropertiesWindow as CutPropertiesWindow;

		#endregion // Private methods

		#region Select / Unselect objects

		/// <summary>
		/// Trying to select an object for the Command
		/// </summary>
		public override void OnSelect(SelectEventArgs e)
		{
			bool result = false;
			Object3D obj = e.Object as Object3D;
		// Selection is accepted only for section and workplane objects; everything else is
		// rejected.
		if (obj != null)
		{
				// Allow Section3D objects and Workplane objects
				if (obj is Section3D || obj is Workplane)
					result = true;
			}

			e.Result = result;
		}

		/// <summary>
		/// User pressed a key
		/// </summary>
		public override void OnKeyPressed(KeyEventArgs e)
		{
			if (e.Handled)
				return;

			switch (e.Code)
			{
				case KeyCode.IK_Return:
					// When Enter is pressed with a selected object, add it as a section
					HandleSelectedObject(e.SelectedObject);
					e.Handled = true;
					break;
			}

			if (!e.Handled)
				base.OnKeyPressed(e);
		}

		private void HandleSelectedObject(ModelObject obj)
		{
			if (obj == null)
				return;

			Object3D obj3D = obj as Object3D;
			if (obj3D == null)
				return;

			// Only allow Section3D objects and workplanes
			if (!(obj3D is Section3D) && !(obj3D is Workplane))
				return;

			// Add the object to the sections list through the control
			if (CutWindow?.Control != null)
			{
				CutWindow.Control.AddSectionObject(obj3D);
			}

			// Deselect the object in the document
			if (Document != null)
			{
				// Clearing the document selection lets the next pick start fresh; it runs even
				// when no control exists.
				Document.Selection.DeselectAll();
			}
		}

		#endregion // Select / Unselect objects

		#region Session state management

		/// <summary>
		/// Called before every apply, so the snapshot reflects the state before the first edit of
		/// each point cloud in this session; later calls for the same cloud are ignored.
		/// </summary>
		internal void CaptureOriginalSections(PointCloudObject pointCloudObject)
		{
			if (pointCloudObject == null)
				return;

			// Only capture on first call for this PointCloudObject
			if (_originalSections.ContainsKey(pointCloudObject))
				return;

			// Deep copy all render wrapper sections
			var renderSections = new Dictionary<RenderWrapper, List<SectionInfo>>();
			foreach (var render in pointCloudObject.Renders)
			{
				if (render == null)
					continue;

				var originalList = new List<SectionInfo>();
				foreach (var sectionInfo in render.Sections)
				{
					if (sectionInfo == null)
						continue;

					// Deep copy SectionInfo
					originalList.Add(new SectionInfo(sectionInfo.Id, sectionInfo.Reverse));
				}

				// Render wrappers added after the snapshot are not recorded, so a cancel leaves
				// them untouched.
				renderSections[render] = originalList;
			}

			_originalSections[pointCloudObject] = renderSections;
		}

		/// <summary>
		/// Puts every recorded render wrapper back to its captured list, for every point cloud
		/// touched in this session, then refreshes each.
		/// </summary>
		private void RestoreOriginalSections()
		{
			foreach (var kvp in _originalSections)
			{
				PointCloudObject pointCloudObject = kvp.Key;
				var renderSections = kvp.Value;

				if (pointCloudObject == null || renderSections == null)
					continue;

				foreach (var renderKvp in renderSections)
				{
					RenderWrapper render = renderKvp.Key;
					List<SectionInfo> originalSections = renderKvp.Value;

					if (render == null || originalSections == null)
						continue;

					// Restore original sections
					render.Sections.Clear();
					foreach (SectionInfo sectionInfo in originalSections)
					{
						if (sectionInfo == null)
							continue;

						// Deep copy to preserve original state
						render.Sections.Add(new SectionInfo(sectionInfo.Id, sectionInfo.Reverse));
					}

					// Update the render wrapper
					render.UpdateSections(Document);
				}
			}
		}

		#endregion // Session state management

		#region Private fields

		/// <summary>
		/// Keyed by point cloud, then render wrapper; one entry per cloud edited during this
		/// command.
		/// </summary>
		private readonly Dictionary<PointCloudObject, Dictionary<RenderWrapper, List<SectionInfo>>> _originalSections =
			new Dictionary<PointCloudObject, Dictionary<RenderWrapper, List<SectionInfo>>>();

		#endregion // Private fields
	} // class CutCommand
} // namespace WELBETOR.Plugins.PointCloud
