using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using WELBETOR.Plugins.PointCloud.Properties;
using ManipulatorsManipulator = WelbeTor.Model.Model3D.Visual.Manipulators.Manipulator;
using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Model.Model3D.Visual.Manipulators;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Command for transforming point cloud using 3D manipulator
    /// </summary>
    internal class TransformCommand : PluginCommand
    {
        #region Properties

        public Document Document { get; private set; }
        private PointCloudObject PointCloudObject { get; set; }
        public ExternalOperation ExternalOperation { get; private set; }
        private RenderWrapper Render { get; set; }
        private CoordSystemManipulator Manipulator { get; set; }
        
        // Mark managers for source and target coordinate system objects
        private ObjectMarkManager _markManager = null;
        private ObjectMarkManager _sourceCSMarkManager = null;
        private ObjectMarkManager _targetCSMarkManager = null;
        
        // Flags to track which CS object we're waiting for
        private bool _waitingForSourceCSSelection = false;
        private bool _waitingForTargetCSSelection = false;
        
        // Bounding box decoration settings
        private static bool _sessionShowBoundingBoxDecorations = true;
        private static bool _sessionShowBoundingBoxDiagonals = true;
        private static bool _sessionDrawCS = true;

        // Origin decoration data structure
        private Dictionary<BoundingBoxOrigin, OriginDecorationData> _originDecorations = 
            new Dictionary<BoundingBoxOrigin, OriginDecorationData>();
        
        // Session-wide display settings
        public bool ShowBoundingBoxDecorations
        {
            get { return _sessionShowBoundingBoxDecorations; }
            set { _sessionShowBoundingBoxDecorations = value; }
        }

        public bool ShowBoundingBoxDiagonals
        {
            get { return _sessionShowBoundingBoxDiagonals; }
            set { _sessionShowBoundingBoxDiagonals = value; }
        }

        public bool DrawCS
        {
            get { return _sessionDrawCS; }
            set { _sessionDrawCS = value; }
        }

        // Decoration manager
        private DecorationManager _decorationManager = null;

        // Store original transformation for undo on Cancel
        private PointCloudObjectData _originalData = null;
        private Dictionary<RenderWrapper, float[]> _originalTransformationMatrices = 
            new Dictionary<RenderWrapper, float[]>();

        // Manipulator drag state
        private bool _isManipulatorDragging = false;
        private Point3D _manipulatorBaseOrigin = null;
        private Direction _manipulatorBaseXAxis = new Direction(1.0, 0.0, 0.0);
        private Direction _manipulatorBaseYAxis = new Direction(0.0, 1.0, 0.0);
        private Direction _manipulatorBaseZAxis = new Direction(0.0, 0.0, 1.0);
        private PointCloudObjectData _manipulatorBaseData = null;

        #endregion

        #region Constructor

        public TransformCommand(Plugin plugin, Document document, ExternalOperation externalOperation)
            : base(plugin)
        {
            Document = document;
            ExternalOperation = externalOperation;
            PointCloudObject = externalOperation.ConstObject as PointCloudObject;
            
            // Get render for active view
            var view3D = document.ActiveView as View3D;
            if (view3D != null && PointCloudObject != null)
            {
                var viewID = Session.GetViewID(view3D);
                // The render is matched by the active view's ID. If no match is found, Render
                // stays null and OnInitialize does no setup.
                Render = PointCloudObject.Renders.Find(render => render.ID == viewID);
            }
        }

        #endregion

        #region Plugin Command Overrides

        public override int ID
        {
            get { return (int)Commands.Transform; }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            
            // Without an operation, render or cloud object nothing is set up, so the managers,
            // window and manipulator all stay null and later handlers exit early.
            if (ExternalOperation == null || Render == null || PointCloudObject == null)
            {
            }
            else
            {
                // Save original state for undo on Cancel
                SaveOriginalState();
                
                // Initialize mark managers for source and target coordinate system objects
                _markManager = new ObjectMarkManager();
                _sourceCSMarkManager = new ObjectMarkManager();
                _sourceCSMarkManager.SelectedStyle = MarkManager.Style.FacesMask;
                _targetCSMarkManager = new ObjectMarkManager();
                _targetCSMarkManager.SelectedStyle = MarkManager.Style.SurfaceHighlighted;
                
                // Get decoration manager for the document
                _decorationManager = DecorationManager.GetManager(Document);
                
                // Create and show transform properties window
                CreatePropertiesWindow();
                
                // Update marking for saved CS objects
                UpdateCSMarking();
                
                // Update origin decorations (will check ShowBoundingBoxDecorations flag)
                UpdateOriginDecorations();

                // Create and show manipulator only if DrawCS is true
                if (DrawCS)
                {
                    // If the manipulator cannot be created, the command continues without it;
                    // panel and decoration editing still work.
                    try
                    {
                        Manipulator = new CoordSystemManipulator();
                        AttachManipulatorEvents();
                        UpdateManipulatorTransformation();
                    }
                    catch
                    {
                        Manipulator = null;
                    }
                }
            }
        }

        /// <summary>
        /// Creates and displays the transform properties (non-modal)
        /// </summary>
        protected void CreatePropertiesWindow()
        {
            PropertiesWindow = new TransformPropertiesWindow(this);
            PropertiesWindow.HeaderButtonPressed += PropertiesWindow_HeaderButtonPressed;
            
            if (TransformWindow?.Control != null)
            {
                TransformWindow.Control.Command = this;
                TransformWindow.Control.RefreshReferencePointDisplay();
            }
        }

        /// <summary>
        /// Requests user to select source coordinate system object
        /// </summary>
        public void RequestSourceCSSelection()
        {
            _waitingForSourceCSSelection = true;
            _waitingForTargetCSSelection = false;
            
            // Clear all selections - user should select a point in the plane
            if (Document != null)
            {
                Document.Selection.DeselectAll();
                if (_markManager != null)
                {
                    _markManager.DeselectAll();
                    _markManager.DeHighlightAll();
                    _markManager.UpdateStyles(Document);
                }
            }
            
            // Update border colors in window
            if (TransformWindow?.Control != null)
            {
                TransformWindow.Control.UpdateActiveBorder(true, false);
            }
        }

        /// <summary>
        /// Requests user to select second coordination system object
        /// </summary>
        public void RequestTargetCSSelection()
        {
            _waitingForSourceCSSelection = false;
            _waitingForTargetCSSelection = true;
            
            // Clear all selections - user should select a point in the plane
            if (Document != null)
            {
                Document.Selection.DeselectAll();
                if (_markManager != null)
                {
                    _markManager.DeselectAll();
                    _markManager.DeHighlightAll();
                    _markManager.UpdateStyles(Document);
                }
            }
            
            // Update border colors in window
            if (TransformWindow?.Control != null)
            {
                TransformWindow.Control.UpdateActiveBorder(false, true);
            }
        }

        public override void OnSelect(SelectEventArgs e)
        {
            bool result = false;
            
            // If waiting for CS selection, only allow Object3D or ConstructionPlane
            if (_waitingForSourceCSSelection || _waitingForTargetCSSelection)
            {
                switch (e.GroupType)
                {
                    case ObjectType.Object3D:
                    case ObjectType.ConstructionPlane:
                        result = true;
                        break;
                }
                
                // Prevent selecting the same object for both source and target
                if (result && e.Object != null)
                {
                    // This repeats the check on the object's own group type, so both the event
                    // group and the object must be Object3D or ConstructionPlane.
                    switch (e.Object.GroupType)
                    {
                        case ObjectType.Object3D:
                        case ObjectType.ConstructionPlane:
                            result = true;
                            break;
                    }
                    
                    // Check if trying to select the same object that is already selected
                    if (result && _waitingForTargetCSSelection && PointCloudObject != null)
                    {
                        // Blocks picking, as target, the object already stored as source. The
                        // reverse (source equal to the target) is not checked here.
                        if (PointCloudObject.Data.SourceCoordinateSystemObjectId.HasValue)
                        {
                            uint sourceId = PointCloudObject.Data.SourceCoordinateSystemObjectId.Value;
                            uint objectId = (uint)e.Object.ObjectId;
                            if (sourceId == objectId)
                            {
                                result = false; // Prevent selecting the same object
                            }
                        }
                    }
                }
            }
            
            e.Result = result;
        }

        public override void OnKeyPressed(KeyEventArgs e)
        {
            // Events already handled by something else are ignored entirely, without passing them
            // to the base class.
            if (e.Handled)
                return;
            
            switch (e.Code)
            {
                case KeyCode.MouseLeft:
                    // While a coordinate-system pick is pending, left clicks only pick that object
                    // and never reach the bounding-box points.
                    if (_waitingForSourceCSSelection || _waitingForTargetCSSelection)
                    {
                        // Handle CS object selection
                        HandleSelectedObject(e.SelectedObject);
                        e.Handled = true;
                    }
                    else
                    {
                        // Handle decoration point click for SourceOrigin selection
                        HandleDecorationPointClick(e);
                    }
                    break;
            }
            
            // Call base only if event wasn't handled
            if (!e.Handled)
            {
                base.OnKeyPressed(e);
            }
        }

        private void HandleDecorationPointClick(KeyEventArgs e)
        {
            if (!ShowBoundingBoxDecorations)
                return;
            
            if (Document == null || Render == null || PointCloudObject == null || _originDecorations == null || _originDecorations.Count == 0)
                return;

            var view3D = e.Window as View3D;
            if (view3D == null)
                return;

            try
            {
                // Clicks can come from any 3D view. The render is switched to that view's render
                // first, and decorations are rebuilt for it if it changed.
                if (!EnsureRenderForView(view3D))
                    return;

                var clickX = (int)e.X;
                var clickY = (int)e.Y;
                // When several decoration points lie within the pick radius, the smallest point
                // size wins, so unselected (17) points are chosen over the selected (25) one.
                var pickRadius = 50.0f;
                
                double minSize = double.MaxValue;
                BoundingBoxOrigin? selectedOrigin = null;

                foreach (var kvp in _originDecorations)
                {
                    var origin = kvp.Key;
                    var data = kvp.Value;
                    
                    if (data == null || data.Decoration == null || data.Position == null)
                        continue;

                    var screenPoint = new FloatVector(0, 0, 0);
                    var picked = view3D.Pick(clickX, clickY, pickRadius, data.Decoration, ref screenPoint);

                    if (picked != null)
                    {
                        var size = data.Size;
                        if (size < minSize)
                        {
                            minSize = size;
                            selectedOrigin = origin;
                        }
                    }
                }

                // The size check also covers the case where no decoration was picked at all, when
                // minSize is still MaxValue.
                if (selectedOrigin.HasValue && minSize < double.MaxValue)
                {
                    e.Handled = true;
                    
                    PointCloudObject.Data.SourceOrigin = selectedOrigin.Value;
                    
                    if (TransformWindow?.Control != null)
                    {
                        TransformWindow.Control.LoadTransformationSettings();
                    }
                    UpdateManipulatorTransformation();
                    UpdateCSMarking();
                    
                    // Update decorations after a short delay
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                    timer.Interval = 10;
                    timer.Tick += (s, args) =>
                    {
                        timer.Stop();
                        timer.Dispose();
                        UpdateOriginDecorations();
                    };
                    timer.Start();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ensures render is set for the specified view
        /// </summary>
        private bool EnsureRenderForView(View3D view3D)
        {
            if (view3D == null || PointCloudObject == null)
                return false;

            var viewID = Session.GetViewID(view3D);
            var newRender = PointCloudObject.Renders.Find(r => r.ID == viewID);
            if (newRender == null)
                return false;

            // The rebuild runs only when the render actually changes, so repeated clicks in the
            // same view do not recreate the decorations.
            if (Render != newRender)
            {
                Render = newRender;
                UpdateOriginDecorations();
                UpdateManipulatorTransformation();
            }

            return true;
        }

        /// <summary>
        /// Handles selected object for CS selection
        /// </summary>
        private void HandleSelectedObject(ModelObject selectedObject)
        {
            if (!_waitingForSourceCSSelection && !_waitingForTargetCSSelection)
                return;
            
            if (selectedObject == null)
                return;

            switch (selectedObject.GroupType)
            {
                case ObjectType.Object3D:
                case ObjectType.ConstructionPlane:
                    uint objectId = (uint)selectedObject.ObjectId;
                    
                    // Check if object is Object3D (for type safety in mark manager)
                    Object3D obj3D = selectedObject as Object3D;
                    // ConstructionPlane objects that are not Object3D are dropped here, because
                    // the mark manager only accepts Object3D.
                    if (obj3D == null)
                        return;
                    
                    // Update mark manager
                    if (_markManager != null && Document != null)
                    {
                        _markManager.DeselectAll();
                        _markManager.Select(obj3D, true);
                        _markManager.UpdateStyles(Document);
                    }
                    
                    // Update PointCloudObject CS object ID based on which CS we're selecting
                    if (PointCloudObject != null)
                    {
                        if (_waitingForSourceCSSelection)
                        {
                            PointCloudObject.Data.SourceCoordinateSystemObjectId = objectId;
                            if (TransformWindow?.Control != null)
                            {
                                TransformWindow.Control.SetSourceCSObjectId(objectId);
                            }
                            // Each request accepts exactly one pick: the wait flag is cleared as
                            // soon as an ID is stored.
                            _waitingForSourceCSSelection = false;
                        }
                        else if (_waitingForTargetCSSelection)
                        {
                            PointCloudObject.Data.TargetCoordinateSystemObjectId = objectId;
                            if (TransformWindow?.Control != null)
                            {
                                TransformWindow.Control.SetTargetCSObjectId(objectId);
                            }
                            _waitingForTargetCSSelection = false;
                        }
                    }
                    
                    // Don't select the CS plane itself - just mark it as found
                    // Clear selection so users don't select the CS plane
                    if (Document != null)
                    {
                        Document.Selection.DeselectAll();
                    }
                    if (_markManager != null)
                    {
                        _markManager.DeselectAll();
                        if (Document != null)
                        {
                            _markManager.UpdateStyles(Document);
                        }
                    }
                    
                    // Update mark manager after ID change
                    UpdateCSMarking();
                    break;
            }
        }

        /// <summary>
        /// Updates marking for source and target coordinate system objects
        /// </summary>
        private void UpdateCSMarking()
        {
            if (Document == null || PointCloudObject == null)
                return;

            // Update source CS marking
            if (_sourceCSMarkManager != null)
            {
                _sourceCSMarkManager.DeselectAll();
                if (PointCloudObject.Data.SourceCoordinateSystemObjectId.HasValue)
                {
                    var sourceObj = Document.GetObjectById((ObjectId)PointCloudObject.Data.SourceCoordinateSystemObjectId.Value) as Object3D;
                    if (sourceObj != null)
                    {
                        // Select without adding to selection (false = don't add)
                        _sourceCSMarkManager.Select(sourceObj, false);
                    }
                }
                _sourceCSMarkManager.UpdateStyles(Document);
            }

            // Update target CS marking
            if (_targetCSMarkManager != null)
            {
                _targetCSMarkManager.DeselectAll();
                if (PointCloudObject.Data.TargetCoordinateSystemObjectId.HasValue)
                {
                    var targetObj = Document.GetObjectById((ObjectId)PointCloudObject.Data.TargetCoordinateSystemObjectId.Value) as Object3D;
                    if (targetObj != null)
                    {
                        // Select without adding to selection (false = don't add)
                        _targetCSMarkManager.Select(targetObj, false);
                    }
                }
                _targetCSMarkManager.UpdateStyles(Document);
            }
        }

        #endregion

        #region Window Events

        /// <summary>
        /// Handles OK/Cancel buttons from properties window
        /// </summary>
        private void PropertiesWindow_HeaderButtonPressed(object sender, PropetiesWindowHeaderButtonPressedEventArgs e)
        {
            switch (e.Button)
            {
                case PropertiesWindowHeaderButton.Cancel:
                    OnCancel();
                    return;
                case PropertiesWindowHeaderButton.Ok:
                    OnOk();
                    return;
            }
        }

        #endregion

        #region OK/Cancel Handling

        /// <summary>
        /// Handles OK button press - applies the transformation
        /// </summary>
        internal void OnOk()
        {
            if (TransformWindow?.Control != null)
            {
                // Save transformation parameters
                TransformWindow.Control.SaveTransformationSettings();
                
                // Transformation was already applied through manipulator
                if (PointCloudObject != null)
                {
                    // Wrap in transaction for undo/redo support
                    if (Document != null)
                    {
                        Document.BeginChanges(Properties.Resources.IDS_Transform_ApplyTransaction);
                    }
                    
                    // Apply transformation to model
                    PointCloudObject.ApplyTransformation();
                    PointCloudObject.UpdateClippingRegions();
                    
                    if (Document != null)
                    {
                        Document.EndChanges();
                        // The document is marked modified only when a transaction ran here,
                        // meaning when a window control and the cloud object exist.
                        Document.Changed = true;
                    }
                }
            }
            
            // Terminate command
            Terminate();
        }

        /// <summary>
        /// Handles Cancel button press - discards changes
        /// </summary>
        internal void OnCancel()
        {
            // Restore original transformation
            RestoreOriginalState();
            
            // Terminate command without applying changes
            Terminate();
        }

        #endregion

        #region Transformation Handling

        // Helper property to safely access TransformWindow
        private TransformPropertiesWindow TransformWindow => PropertiesWindow as TransformPropertiesWindow;

        /// <summary>
        /// Called when transformation settings change in the panel
        /// </summary>
        public void OnTransformationSettingsChanged()
        {
            if (TransformWindow?.Control != null)
            {
                // Save transformation to PointCloudObject
                TransformWindow.Control.SaveTransformationSettings();
            }
            
            // Enable/disable CS drawing
            if (DrawCS)
            {
                // Draw CS: create manipulator if it doesn't exist
                if (Manipulator == null)
                {
                    try
                    {
                        // Create new manipulator when DrawCS is checked
                        Manipulator = new CoordSystemManipulator();
                        AttachManipulatorEvents();
                        // UpdateManipulatorTransformation will be called after to position the manipulator
                    }
                    catch
                    {
                        Manipulator = null;
                    }
                }
            }
            else
            {
                // Don't draw CS: remove manipulator if it exists
                if (Manipulator != null)
                {
                    try
                    {
                        DetachManipulatorEvents();
                        Manipulator.Dispose();
                    }
                    catch
                    {
                    }
                    Manipulator = null;
                }
            }
            
            // Update transformation (will update manipulator position if it exists)
            UpdateManipulatorTransformation();
            
            // Update marking (in case SourceCSObjectID changed)
            UpdateCSMarking();
            
            // Update origin decorations (will check ShowBoundingBoxDecorations flag)
            UpdateOriginDecorations();
        }
        
        /// <summary>
        /// Sets the selected object (PointCloud) from Arrange Selected mode
        /// </summary>
        public void SetSelectedObject(ExternalOperation externalOperation)
        {
            if (externalOperation == null)
                return;

            var newPointCloudObject = externalOperation.ConstObject as PointCloudObject;
            if (newPointCloudObject == null)
                return;

            // The previous object's changes are undone before switching, because the single saved
            // state is about to be overwritten with the new object's state.
            if (PointCloudObject != null && !ReferenceEquals(PointCloudObject, newPointCloudObject))
            {
                // Restore original state of previous object
                RestoreOriginalState();
            }

            // Update references
            ExternalOperation = externalOperation;
            PointCloudObject = newPointCloudObject;
            
            // Save original state for undo on Cancel (for the new object)
            SaveOriginalState();
            
            // Get render for active view; none outside a 3D view
            Render = null;
            var view3D = Document.ActiveView as View3D;
            if (view3D != null)
            {
                var viewID = Session.GetViewID(view3D);
                Render = PointCloudObject.Renders.Find(render => render.ID == viewID);
            }
            
            // Update marking for saved CS objects from new PointCloudObject
            UpdateCSMarking();
            
            // Update origin decorations (will check ShowBoundingBoxDecorations flag)
            UpdateOriginDecorations();

            if (DrawCS)
            {
                if (Manipulator != null)
                {
                    // Manipulator already exists, just update its position
                    UpdateManipulatorTransformation();
                }
                else
                {
                    // Create new manipulator only if DrawCS is checked
                    try
                    {
                        Manipulator = new CoordSystemManipulator();
                        AttachManipulatorEvents();
                        UpdateManipulatorTransformation();
                    }
                    catch
                    {
                        Manipulator = null;
                    }
                }
            }
            else
            {
                // Don't draw CS: remove manipulator if it exists
                if (Manipulator != null)
                {
                    try
                    {
                        DetachManipulatorEvents();
                        Manipulator.Dispose();
                    }
                    catch
                    {
                    }
                    Manipulator = null;
                }
            }
        }

        /// <summary>
        /// Gets the model reference position in user units (mm, m, etc.).
        /// </summary>
        public Point3D GetReferencePositionInUserUnits()
        {
            if (Render == null)
                return null;

            try
            {
                var basePosition = Render.GetReferencePosition();
                if (basePosition == null)
                    return null;

                double coef = 1.0;
                if (Document != null)
                {
                    try
                    {
                        coef = Document.Properties.LinearUnit.CoefficientToBase;
                    }
                    catch
                    {
                        coef = 1.0;
                    }
                }

                // A near-zero coefficient would blow up the division, so the position is returned
                // unconverted in base units.
                if (Math.Abs(coef) < 1e-12)
                    return basePosition;

                return new Point3D(basePosition.X / coef, basePosition.Y / coef, basePosition.Z / coef);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Handler for TransformationChanged event from manipulator
        /// This is called during dragging - we need to apply transformation to model
        /// </summary>
        private void Manipulator_TransformationChanged(object sender, ManipulatorEventArgs e)
        {
            if (Manipulator == null || Render == null)
                return;

            try
            {
                // Get our transformation from manipulator using reflection
                var getTransformationMethod = Manipulator.GetType().GetMethod("GetPendingTransformation");
                if (getTransformationMethod != null)
                {
                    var transformationResult = getTransformationMethod.Invoke(Manipulator, null);
                    if (transformationResult != null)
                    {
                        // Apply transformation to model
                        ApplyTransformation(transformationResult);
                    }
                }
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Handler for TransformationCommitted event from manipulator
        /// </summary>
        private void Manipulator_TransformationCommitted(object sender, ManipulatorEventArgs e)
        {
            if (Manipulator == null || Render == null)
                return;

            try
            {
                // Get our transformation from manipulator using reflection
                var getTransformationMethod = Manipulator.GetType().GetMethod("GetCommitedTransformation");
                if (getTransformationMethod != null)
                {
                    var transformationResult = getTransformationMethod.Invoke(Manipulator, null);
                    if (transformationResult != null)
                    {
                        // Apply final transformation to model
                        ApplyTransformation(transformationResult);
                    }
                }

                // Update all views
                foreach (var view in Document.Views.OfType<View3D>())
                {
                    var updateMethod = view.GetType().GetMethod("Update");
                    if (updateMethod != null)
                    {
                        updateMethod.Invoke(view, null);
                    }
                }
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Applies transformation from manipulator to model.
        /// Uses the same transformation calculation as panel to ensure consistency.
        /// </summary>
        private void ApplyTransformation(object transformation)
        {
            if (PointCloudObject == null || transformation == null)
                return;

            try
            {
                // Extract matrix from transformation via dynamic member access
                float[] newMatrix = new float[16];
                // The transformation's M<row><col> members are written transposed into a
                // column-major array: rotation terms M11..M33 go to indices 0-10 and M14/M24/M34
                // go to 12-14, the slots TransformPoint reads as translation.
                newMatrix[0] = (float)(double)((dynamic)transformation).M11;
                newMatrix[4] = (float)(double)((dynamic)transformation).M12;
                newMatrix[8] = (float)(double)((dynamic)transformation).M13;
                newMatrix[1] = (float)(double)((dynamic)transformation).M21;
                newMatrix[5] = (float)(double)((dynamic)transformation).M22;
                newMatrix[9] = (float)(double)((dynamic)transformation).M23;
                newMatrix[2] = (float)(double)((dynamic)transformation).M31;
                newMatrix[6] = (float)(double)((dynamic)transformation).M32;
                newMatrix[10] = (float)(double)((dynamic)transformation).M33;
                newMatrix[3] = (float)(double)((dynamic)transformation).M41;
                newMatrix[7] = (float)(double)((dynamic)transformation).M42;
                newMatrix[11] = (float)(double)((dynamic)transformation).M43;
                newMatrix[12] = (float)(double)((dynamic)transformation).M14;
                newMatrix[13] = (float)(double)((dynamic)transformation).M24;
                newMatrix[14] = (float)(double)((dynamic)transformation).M34;
                newMatrix[15] = (float)(double)((dynamic)transformation).M44;

                // Apply matrix to all renders
                foreach (var renderItem in PointCloudObject.Renders)
                {
                    if (renderItem != null)
                    {
                        renderItem.SetModelTransformation(newMatrix);
                    }
                }

                // Update all views
                foreach (var view in Document.Views.OfType<View3D>())
                {
                    try
                    {
                        var updateMethod = view.GetType().GetMethod("Update");
                        if (updateMethod != null)
                        {
                            updateMethod.Invoke(view, null);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        var refreshMethod = view.GetType().GetMethod("Refresh");
                        if (refreshMethod != null)
                        {
                            refreshMethod.Invoke(view, null);
                        }
                    }
                    catch
                    {
                    }
                    
                    try
                    {
                        if (view.HWnd != IntPtr.Zero)
                        {
                            var control = System.Windows.Forms.Control.FromHandle(view.HWnd);
                            if (control != null)
                            {
                                control.Refresh();
                            }
                        }
                    }
                    catch
                    {
                        // Silently fail if window is not available
                    }
                }
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Updates manipulator position based on current model transformation.
        /// Uses same logic as CalculateTransformationMatrix to ensure consistency.
        /// </summary>
        private void UpdateManipulatorTransformation()
        {
            if (PointCloudObject == null || Render == null)
                return;

            // Store panel state into the current PointCloudObject before recalculating.
            if (TransformWindow?.Control != null)
            {
                TransformWindow.Control.SaveTransformationSettings();
            }

            // Apply transformation matrix to all renders (same as panel)
            foreach (var renderItem in PointCloudObject.Renders)
            {
                if (renderItem != null)
                {
                    // The panel state was saved just above, so every render is recalculated from
                    // that state. The matrix is computed per render because each render takes its
                    // own argument.
                    float[] matrix = PointCloudObject.CalculateTransformationMatrix(renderItem);
                    renderItem.SetModelTransformation(matrix);
                }
            }

            if (!DrawCS || Manipulator == null)
                return;

            // For manipulator position, use the same transformation matrix as for the model
            float[] transformMatrix = PointCloudObject.CalculateTransformationMatrix(Render);
            
            // Get source CS from PointCloud settings
            Point3D sourceCSOrigin;
            Direction sourceCSXAxis, sourceCSYAxis, sourceCSZAxis;
            PointCloudObject.GetSourceCoordinateSystem(Render, out sourceCSOrigin, out sourceCSXAxis, out sourceCSYAxis, out sourceCSZAxis);
            
            // Get target CS from PointCloud settings
            Point3D targetCSOrigin;
            Direction targetCSXAxis, targetCSYAxis, targetCSZAxis;
            PointCloudObject.GetTargetCoordinateSystem(out targetCSOrigin, out targetCSXAxis, out targetCSYAxis, out targetCSZAxis);

            // Transform source CS origin using same matrix as model transformation
            // Apply same transformation as used for model matrix (M * p)
            Point3D transformedSourceOrigin = TransformPoint(sourceCSOrigin, transformMatrix);
            // Apply same rotation to axes (M * axis)
            double m11 = transformMatrix[0], m12 = transformMatrix[4], m13 = transformMatrix[8];
            double m21 = transformMatrix[1], m22 = transformMatrix[5], m23 = transformMatrix[9];
            double m31 = transformMatrix[2], m32 = transformMatrix[6], m33 = transformMatrix[10];
            
            var transformedSourceXAxis = new Direction(
                m11 * sourceCSXAxis.X + m12 * sourceCSXAxis.Y + m13 * sourceCSXAxis.Z,
                m21 * sourceCSXAxis.X + m22 * sourceCSXAxis.Y + m23 * sourceCSXAxis.Z,
                m31 * sourceCSXAxis.X + m32 * sourceCSXAxis.Y + m33 * sourceCSXAxis.Z);
            var transformedSourceYAxis = new Direction(
                m11 * sourceCSYAxis.X + m12 * sourceCSYAxis.Y + m13 * sourceCSYAxis.Z,
                m21 * sourceCSYAxis.X + m22 * sourceCSYAxis.Y + m23 * sourceCSYAxis.Z,
                m31 * sourceCSYAxis.X + m32 * sourceCSYAxis.Y + m33 * sourceCSYAxis.Z);
            var transformedSourceZAxis = new Direction(
                m11 * sourceCSZAxis.X + m12 * sourceCSZAxis.Y + m13 * sourceCSZAxis.Z,
                m21 * sourceCSZAxis.X + m22 * sourceCSZAxis.Y + m23 * sourceCSZAxis.Z,
                m31 * sourceCSZAxis.X + m32 * sourceCSZAxis.Y + m33 * sourceCSZAxis.Z);

            // Normalize all direction vectors for consistent length
            transformedSourceXAxis = Utils.NormalizeDirection(transformedSourceXAxis);
            transformedSourceYAxis = Utils.NormalizeDirection(transformedSourceYAxis);
            transformedSourceZAxis = Utils.NormalizeDirection(transformedSourceZAxis);

            // Position manipulator at transformed source CS with transformation already applied to model
            // Manipulator position = transformed coordinate system origin
            Manipulator.ResetCoordSystem(transformedSourceOrigin, 
                transformedSourceXAxis, transformedSourceYAxis, transformedSourceZAxis);

            // Store base state for subsequent manipulator drags
            _manipulatorBaseOrigin = transformedSourceOrigin;
            _manipulatorBaseXAxis = transformedSourceXAxis;
            _manipulatorBaseYAxis = transformedSourceYAxis;
            _manipulatorBaseZAxis = transformedSourceZAxis;

            // Force view update to reflect manipulator change
            ForceViewUpdate();
        }

        /// <summary>
        /// Forces view update to reflect changes
        /// </summary>
        private void ForceViewUpdate()
        {
            if (Document == null)
                return;

            try
            {
                foreach (var view in Document.Views.OfType<View3D>())
                {
                    try
                    {
                        var updateMethod = view.GetType().GetMethod("Update");
                        if (updateMethod != null)
                        {
                            updateMethod.Invoke(view, null);
                        }
                    }
                    catch
                    {
                    }
                    
                    try
                    {
                        var refreshMethod = view.GetType().GetMethod("Refresh");
                        if (refreshMethod != null)
                        {
                            refreshMethod.Invoke(view, null);
                        }
                    }
                    catch
                    {
                    }
                    
                    try
                    {
                        if (view.HWnd != IntPtr.Zero)
                        {
                            var control = System.Windows.Forms.Control.FromHandle(view.HWnd);
                            if (control != null)
                            {
                                control.Refresh();
                            }
                        }
                    }
                    catch
                    {
                        // Silently fail if window is not available
                    }
                }
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Attaches manipulator events
        /// </summary>
        private void AttachManipulatorEvents()
        {
            if (Manipulator == null)
                return;

            Manipulator.ModificationEnqueued += Manipulator_ModificationEnqueued;
            Manipulator.ModificationCommited += Manipulator_ModificationCommited;
        }

        /// <summary>
        /// Detaches manipulator events
        /// </summary>
        private void DetachManipulatorEvents()
        {
            if (Manipulator == null)
                return;

            // Unsubscribing must happen before Dispose in each teardown so a disposed gizmo raises
            // no more events into this command.
            Manipulator.ModificationEnqueued -= Manipulator_ModificationEnqueued;
            Manipulator.ModificationCommited -= Manipulator_ModificationCommited;
        }

        /// <summary>
        /// Handles manipulator transformation enqueued event
        /// </summary>
        private void Manipulator_ModificationEnqueued(object sender, WelbeTor.Model.Model3D.Visual.Manipulators.ModificationEnqueuedEventArgs args)
        {
            if (PointCloudObject == null || Manipulator == null)
                return;

            // Cast to CoordSystemManipulator to get transformed axes
            var coordSystemManipulator = args.Manipulator as CoordSystemManipulator;
            if (coordSystemManipulator == null)
                return;

            // Get transformed coordinate system axes directly from manipulator
            // These axes already include all transformations applied by manipulator
            Point3D newOrigin = coordSystemManipulator.GetPendingOrigin();
            Direction newXAxis = coordSystemManipulator.GetPendingDirection(0);
            Direction newYAxis = coordSystemManipulator.GetPendingDirection(1);
            Direction newZAxis = coordSystemManipulator.GetPendingDirection(2);

            // Transform from base coordinate system to new coordinate system
            ApplyManipulatorTransform(newOrigin, newXAxis, newYAxis, newZAxis, commit: false);
        }

        /// <summary>
        /// Handles manipulator transformation committed event
        /// </summary>
        private void Manipulator_ModificationCommited(object sender, WelbeTor.Model.Model3D.Visual.Manipulators.ModificationCommitedEventArgs args)
        {
            if (PointCloudObject == null || Manipulator == null)
                return;

            // Cast to CoordSystemManipulator to get transformed axes
            var coordSystemManipulator = args.Manipulator as CoordSystemManipulator;
            if (coordSystemManipulator == null)
                return;

            // Get transformed coordinate system axes directly from manipulator
            // These axes already include all transformations applied by manipulator
            Point3D newOrigin = coordSystemManipulator.GetCommitedOrigin();
            Direction newXAxis = coordSystemManipulator.GetCommitedDirection(0);
            Direction newYAxis = coordSystemManipulator.GetCommitedDirection(1);
            Direction newZAxis = coordSystemManipulator.GetCommitedDirection(2);

            // Apply transformation and commit changes
            ApplyManipulatorTransform(newOrigin, newXAxis, newYAxis, newZAxis, commit: true);
        }

        /// <summary>
        /// Applies manipulator transformation to PointCloudObject
        /// </summary>
        private void ApplyManipulatorTransform(Point3D newOrigin, Direction newXAxis, Direction newYAxis, Direction newZAxis, bool commit)
        {
            if (PointCloudObject == null || newOrigin == null || Document == null)
                return;

            // Capture drag-start transformation state ONCE and reapply it each frame.
            if (!_isManipulatorDragging || _manipulatorBaseData == null)
            {
                _isManipulatorDragging = true;
                _manipulatorBaseData = PointCloudObject.Data.Clone() as PointCloudObjectData;
            }

            // Fallback for when no reset has stored a base origin yet: the first event becomes the
            // base, so its own movement counts as zero.
            if (_manipulatorBaseOrigin == null)
                _manipulatorBaseOrigin = newOrigin;

            newXAxis = Utils.NormalizeDirection(newXAxis);
            newYAxis = Utils.NormalizeDirection(newYAxis);
            newZAxis = Utils.NormalizeDirection(newZAxis);

            Point3D originMovementAbsolute = new Point3D(
                newOrigin.X - _manipulatorBaseOrigin.X,
                newOrigin.Y - _manipulatorBaseOrigin.Y,
                newOrigin.Z - _manipulatorBaseOrigin.Z);

            double coef = 1.0;
            try
            {
                coef = Document.Properties.LinearUnit.CoefficientToBase;
            }
            catch
            {
                coef = 1.0;
            }
            // A zero coefficient would make the division below produce infinities, so it falls
            // back to 1, meaning no unit conversion.
            if (Math.Abs(coef) < 1e-9)
                coef = 1.0;

            Matrix baseMatrix = new Matrix(new double[,]
            {
                { _manipulatorBaseXAxis.X, _manipulatorBaseYAxis.X, _manipulatorBaseZAxis.X },
                { _manipulatorBaseXAxis.Y, _manipulatorBaseYAxis.Y, _manipulatorBaseZAxis.Y },
                { _manipulatorBaseXAxis.Z, _manipulatorBaseYAxis.Z, _manipulatorBaseZAxis.Z }
            });

            Matrix targetMatrix = new Matrix(new double[,]
            {
                { newXAxis.X, newYAxis.X, newZAxis.X },
                { newXAxis.Y, newYAxis.Y, newZAxis.Y },
                { newXAxis.Z, newYAxis.Z, newZAxis.Z }
            });

            // Compute relative rotation in base CS coordinates:
            // targetAxes_base = transpose(baseAxes_latest) * targetAxes_latest
            Matrix deltaMatrix = baseMatrix.Transpose().Multiply(targetMatrix);

            // Fit Euler angles for assigning panel rotation fields
            double r02 = deltaMatrix[0, 2];
            double cosY = Math.Sqrt(Math.Max(0.0, 1.0 - r02 * r02));

            double rotX;
            double rotY;
            double rotZ;

            // The threshold keeps Atan2 away from two nearly-zero arguments, whose result would be
            // numerically meaningless.
            if (cosY > 1e-8)
            {
                rotX = Math.Atan2(-deltaMatrix[1, 2], deltaMatrix[2, 2]);
                rotY = Math.Atan2(r02, cosY);
                rotZ = Math.Atan2(-deltaMatrix[0, 1], deltaMatrix[0, 0]);
            }
            else
            {
                rotX = Math.Atan2(deltaMatrix[2, 1], deltaMatrix[1, 1]);
                rotY = Math.Atan2(r02, cosY);
                rotZ = 0.0;
            }

            double rotXDeg = rotX * 180.0 / Math.PI;
            double rotYDeg = rotY * 180.0 / Math.PI;
            double rotZDeg = rotZ * 180.0 / Math.PI;

            // The translation is projected onto the new axes, not the drag-start axes, and divided
            // by the unit coefficient, so the panel values are in user units. Example: a 2000
            // base-unit shift along new X with coef 1000 gives relXBase = 2.
            double relXBase = (originMovementAbsolute.X * newXAxis.X + originMovementAbsolute.Y * newXAxis.Y + originMovementAbsolute.Z * newXAxis.Z) / coef;
            double relYBase = (originMovementAbsolute.X * newYAxis.X + originMovementAbsolute.Y * newYAxis.Y + originMovementAbsolute.Z * newYAxis.Z) / coef;
            double relZBase = (originMovementAbsolute.X * newZAxis.X + originMovementAbsolute.Y * newZAxis.Y + originMovementAbsolute.Z * newZAxis.Z) / coef;

            // Reset data to drag-start snapshot and append relative transform
            PointCloudObject.Data.Transformations.Clear();
            if (_manipulatorBaseData?.Transformations != null)
            {
                foreach (var baseStep in _manipulatorBaseData.Transformations)
                {
                    PointCloudObject.Data.Transformations.Add(
                        new TransformationStep(baseStep.Type, baseStep.Axis, baseStep.Value));
                }
            }

            double epsilon = 1e-9;

            // Apply rotation in X, Y, Z order
            AddOrAccumulateTransformation(TransformationType.Rotation, TransformationAxis.X, rotXDeg, epsilon);
            AddOrAccumulateTransformation(TransformationType.Rotation, TransformationAxis.Y, rotYDeg, epsilon);
            AddOrAccumulateTransformation(TransformationType.Rotation, TransformationAxis.Z, rotZDeg, epsilon);

            // Apply translation in X, Y, Z order
            AddOrAccumulateTransformation(TransformationType.Translation, TransformationAxis.X, relXBase, epsilon);
            AddOrAccumulateTransformation(TransformationType.Translation, TransformationAxis.Y, relYBase, epsilon);
            AddOrAccumulateTransformation(TransformationType.Translation, TransformationAxis.Z, relZBase, epsilon);

            // Apply transformation matrices to renders
            foreach (var renderItem in PointCloudObject.Renders)
            {
                if (renderItem != null)
                {
                    float[] matrix = PointCloudObject.CalculateTransformationMatrix(renderItem);
                    renderItem.SetModelTransformation(matrix);
                }
            }

            PointCloudObject.UpdateClippingRegions();

            // Update origin decorations
            UpdateOriginDecorations();

            // Only the commit ends the drag. The gizmo is then reset, which also stores the new
            // base origin and axes for the next drag.
            if (commit)
            {
                _isManipulatorDragging = false;
                _manipulatorBaseData = null;

                // Synchronize panel UI with the updated model data
                TransformWindow?.Control?.LoadTransformationSettings();

                // Recreate manipulator gizmo at the committed exact transform
                UpdateManipulatorTransformation();
            }
        }

        /// <summary>
        /// Appends a step, or merges it into the last step when both type and axis match, so
        /// repeated drags on one axis do not grow the list. Values within epsilon are ignored, and
        /// a merged sum within epsilon removes the step. Example: last Rotation X 10 plus -10
        /// leaves no step.
        /// </summary>
        private void AddOrAccumulateTransformation(TransformationType type, TransformationAxis axis, double value, double epsilon)
        {
            if (Math.Abs(value) <= epsilon || PointCloudObject?.Data?.Transformations == null)
                return;

            var transformations = PointCloudObject.Data.Transformations;
            if (transformations.Count > 0)
            {
                var last = transformations[transformations.Count - 1];
                if (last.Type == type && last.Axis == axis)
                {
                    double newValue = last.Value + value;
                    transformations.RemoveAt(transformations.Count - 1);
                    if (Math.Abs(newValue) > epsilon)
                    {
                        transformations.Add(new TransformationStep(type, axis, newValue));
                    }
                    return;
                }
            }

            transformations.Add(new TransformationStep(type, axis, value));
        }

        #endregion

        #region Origin Decorations

        /// <summary>
        /// Updates origin decorations (bounding box lines and points) for point cloud.
        /// </summary>
        private void UpdateOriginDecorations()
        {
            if (_decorationManager == null || Document == null || Render == null || PointCloudObject == null)
                return;

            // Remove existing decorations
            _decorationManager.RemoveAllDecorations();
            // The point map is cleared together with the decorations. Hiding the decorations
            // leaves it empty, which turns off click picking.
            _originDecorations.Clear();

            // Get original bounding box (without transformations)
            if (Render.OriginalBox == null)
                return;

            var box = Render.OriginalBox;
            var min = box.Minimum;
            var max = box.Maximum;

            // Get transformation matrix for the render
            float[] transformationMatrix = PointCloudObject.CalculateTransformationMatrix(Render);

            // Draw bounding box if enabled
            if (ShowBoundingBoxDecorations)
            {
                DrawBoundingBox(min, max, transformationMatrix);
                
                // Draw all origin points
                var currentOrigin = PointCloudObject.Data.SourceOrigin;

                // One point per enum value except None. Values without a position case are skipped
                // because CalculateOriginPosition returns null for them.
                foreach (BoundingBoxOrigin origin in Enum.GetValues(typeof(BoundingBoxOrigin)))
                {
                    if (origin == BoundingBoxOrigin.None)
                        continue;

                    // Calculate original coordinates of the origin point
                    var originalPos = CalculateOriginPosition(origin, min, max);
                    if (originalPos == null) continue;

                    // Transform the coordinates using the rendering matrix
                    var transformedPos = TransformPoint(originalPos, transformationMatrix);

                    // Convert to FloatVector for decoration
                    var floatPos = new FloatVector((float)transformedPos.X, (float)transformedPos.Y, (float)transformedPos.Z);

                    // Determine if this is the current origin
                    bool isSelected = (origin == currentOrigin);

                    // Use larger size for selected origin, smaller for the others
                    const float selectedSize = 25.0f;
                    const float normalSize = 17.0f;
                    float pointSize = isSelected ? selectedSize : normalSize;

                    // Use different color for selected origin (Red) and the other points (Blue)
                    Color pointColor = isSelected ? Color.Red : Color.Blue;

                    // Create decoration point
                    string decorationName = string.Format("BoundingBoxOrigin_{0}_{1:N}", origin, Guid.NewGuid());
                    var point = new DecorationPoint(decorationName, floatPos, pointSize);
                    point.Color = pointColor;
                    _decorationManager.AddDecoration(point);

                    // Store data for click handling
                    _originDecorations[origin] = new OriginDecorationData
                    {
                        Decoration = point,
                        Position = transformedPos,
                        Size = pointSize
                    };
                }
            }
        }

        /// <summary>
        /// Draws bounding box lines based on user settings
        /// </summary>
        private void DrawBoundingBox(BasePoint3D min, BasePoint3D max, float[] transformationMatrix)
        {
            // Calculate 8 corners of the original bounding box
            // 0: min, 1: (max.X, min.Y, min.Z), 2: (min.X, max.Y, min.Z), 3: (max.X, max.Y, min.Z)
            // 4: (min.X, min.Y, max.Z), 5: (max.X, min.Y, max.Z), 6: (min.X, max.Y, max.Z), 7: max
            var corner000 = new Point3D(min.X, min.Y, min.Z);
            var corner100 = new Point3D(max.X, min.Y, min.Z);
            var corner010 = new Point3D(min.X, max.Y, min.Z);
            var corner110 = new Point3D(max.X, max.Y, min.Z);
            var corner001 = new Point3D(min.X, min.Y, max.Z);
            var corner101 = new Point3D(max.X, min.Y, max.Z);
            var corner011 = new Point3D(min.X, max.Y, max.Z);
            var corner111 = new Point3D(max.X, max.Y, max.Z);

            // Transform corners
            var t000 = TransformPointToFloatVector(corner000, transformationMatrix);
            var t100 = TransformPointToFloatVector(corner100, transformationMatrix);
            var t010 = TransformPointToFloatVector(corner010, transformationMatrix);
            var t110 = TransformPointToFloatVector(corner110, transformationMatrix);
            var t001 = TransformPointToFloatVector(corner001, transformationMatrix);
            var t101 = TransformPointToFloatVector(corner101, transformationMatrix);
            var t011 = TransformPointToFloatVector(corner011, transformationMatrix);
            var t111 = TransformPointToFloatVector(corner111, transformationMatrix);

            // Create 12 edges forming a closed box
            // Bottom face (Z=min): 4 edges
            // Top face (Z=max): 4 edges
            // Vertical edges connecting bottom and top: 4 edges
            CreateBoundingBoxLine("BB_Edge_000_100", t000, t100); // Bottom front
            CreateBoundingBoxLine("BB_Edge_100_110", t100, t110); // Bottom right
            CreateBoundingBoxLine("BB_Edge_110_010", t110, t010); // Bottom back
            CreateBoundingBoxLine("BB_Edge_010_000", t010, t000); // Bottom left
            
            CreateBoundingBoxLine("BB_Edge_001_101", t001, t101); // Top front
            CreateBoundingBoxLine("BB_Edge_101_111", t101, t111); // Top right
            CreateBoundingBoxLine("BB_Edge_111_011", t111, t011); // Top back
            CreateBoundingBoxLine("BB_Edge_011_001", t011, t001); // Top left
            
            // Vertical edges connecting bottom and top
            CreateBoundingBoxLine("BB_Edge_000_001", t000, t001);
            CreateBoundingBoxLine("BB_Edge_100_101", t100, t101);
            CreateBoundingBoxLine("BB_Edge_110_111", t110, t111);
            CreateBoundingBoxLine("BB_Edge_010_011", t010, t011);

            // Create face diagonal lines - only if enabled
            if (ShowBoundingBoxDiagonals)
            {
                // Bottom face diagonals (Z=min): 2 diagonals
                CreateBoundingBoxLine("BB_Diag_000_110", t000, t110);
                CreateBoundingBoxLine("BB_Diag_100_010", t100, t010);
                
                // Top face diagonals (Z=max): 2 diagonals
                CreateBoundingBoxLine("BB_Diag_001_111", t001, t111);
                CreateBoundingBoxLine("BB_Diag_101_011", t101, t011);
                
                // Side face diagonals (Y=min and Y=max)
                CreateBoundingBoxLine("BB_Diag_000_101", t000, t101);
                CreateBoundingBoxLine("BB_Diag_100_001", t100, t001);
                CreateBoundingBoxLine("BB_Diag_010_111", t010, t111);
                CreateBoundingBoxLine("BB_Diag_110_011", t110, t011);
                
                // Side face diagonals (X=min and X=max)
                CreateBoundingBoxLine("BB_Diag_000_011", t000, t011);
                CreateBoundingBoxLine("BB_Diag_010_001", t010, t001);
                CreateBoundingBoxLine("BB_Diag_100_111", t100, t111);
                CreateBoundingBoxLine("BB_Diag_110_101", t110, t101);
            }
        }

        /// <summary>
        /// Creates a bounding box line decoration
        /// </summary>
        private void CreateBoundingBoxLine(string name, FloatVector start, FloatVector end)
        {
            var lineName = string.Format("{0}_{1:N}", name, Guid.NewGuid());
            var line = new DecorationLine(lineName, start, end);
            // Use white color for bounding box edges and diagonals to make them more visible
            line.Color = Color.White;
            _decorationManager.AddDecoration(line);
        }

        /// <summary>
        /// Transforms a 3D point using transformation matrix
        /// </summary>
        private Point3D TransformPoint(Point3D point, float[] matrix)
        {
            // An absent or short matrix leaves the point unchanged, so decorations fall back to
            // the untransformed box.
            if (matrix == null || matrix.Length < 16)
                return point;

            // Matrix is stored column-major with translation in elements 12-14
            double x = point.X;
            double y = point.Y;
            double z = point.Z;

            // Only the affine part is applied (no perspective divide), which matches how axes and
            // origin are mapped elsewhere in this class.
            double newX = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
            double newY = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
            double newZ = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];

            return new Point3D(newX, newY, newZ);
        }

        /// <summary>
        /// Transforms a 3D point and returns as FloatVector
        /// </summary>
        private FloatVector TransformPointToFloatVector(Point3D point, float[] matrix)
        {
            var transformed = TransformPoint(point, matrix);
            return new FloatVector((float)transformed.X, (float)transformed.Y, (float)transformed.Z);
        }

        /// <summary>
        /// Calculates original coordinates of origin points in local coordinate system (before transformation)
        /// </summary>
        private Point3D CalculateOriginPosition(BoundingBoxOrigin origin, BasePoint3D min, BasePoint3D max)
        {
            double x, y, z;

            switch (origin)
            {
                case BoundingBoxOrigin.Center:
                    x = (min.X + max.X) * 0.5;
                    y = (min.Y + max.Y) * 0.5;
                    z = (min.Z + max.Z) * 0.5;
                    break;

                // Corner points (8 points)
                // All corners at Z=min are at bottom face, at Z=max are at top face
                case BoundingBoxOrigin.MinMinMin:
                    x = min.X; y = min.Y; z = min.Z;
                    break;
                case BoundingBoxOrigin.MaxMinMin:
                    x = max.X; y = min.Y; z = min.Z;
                    break;
                case BoundingBoxOrigin.MinMaxMin:
                    x = min.X; y = max.Y; z = min.Z;
                    break;
                case BoundingBoxOrigin.MaxMaxMin:
                    x = max.X; y = max.Y; z = min.Z;
                    break;
                case BoundingBoxOrigin.MinMinMax:
                    x = min.X; y = min.Y; z = max.Z;
                    break;
                case BoundingBoxOrigin.MaxMinMax:
                    x = max.X; y = min.Y; z = max.Z;
                    break;
                case BoundingBoxOrigin.MinMaxMax:
                    x = min.X; y = max.Y; z = max.Z;
                    break;
                case BoundingBoxOrigin.MaxMaxMax:
                    x = max.X; y = max.Y; z = max.Z;
                    break;

                // Face center points (6 points)
                // One coordinate is at min or max, the other two are at center
                case BoundingBoxOrigin.CenterMinX:
                    x = min.X; y = (min.Y + max.Y) * 0.5; z = (min.Z + max.Z) * 0.5;
                    break;
                case BoundingBoxOrigin.CenterMaxX:
                    x = max.X; y = (min.Y + max.Y) * 0.5; z = (min.Z + max.Z) * 0.5;
                    break;
                case BoundingBoxOrigin.CenterMinY:
                    x = (min.X + max.X) * 0.5; y = min.Y; z = (min.Z + max.Z) * 0.5;
                    break;
                case BoundingBoxOrigin.CenterMaxY:
                    x = (min.X + max.X) * 0.5; y = max.Y; z = (min.Z + max.Z) * 0.5;
                    break;

                case BoundingBoxOrigin.CenterMinZ:
                    x = (min.X + max.X) * 0.5; y = (min.Y + max.Y) * 0.5; z = min.Z;
                    break;
                case BoundingBoxOrigin.CenterMaxZ:
                    x = (min.X + max.X) * 0.5; y = (min.Y + max.Y) * 0.5; z = max.Z;
                    break;

                default:
                    return null;
            }

            return new Point3D(x, y, z);
        }

        #endregion

        #region Original State Management

        /// <summary>
        /// Saves original state of PointCloudObject and render transformation matrices
        /// </summary>
        private void SaveOriginalState()
        {
            if (PointCloudObject == null || PointCloudObject.Data == null)
                return;

            // Save data
            _originalData = PointCloudObject.Data.Clone() as PointCloudObjectData;

            // Save renderwrapper transformation matrices
            _originalTransformationMatrices.Clear();
            if (PointCloudObject.Renders != null)
            {
                foreach (var render in PointCloudObject.Renders)
                {
                    if (render != null)
                    {
                        // Identity by default: in a flat 4x4, indices 0, 5, 10 and 15 are the
                        // diagonal and are the only ones where i % 5 == 0 in 0..15. This value is
                        // kept if reading the render's matrix fails or gives a wrong length.
                        float[] originalMatrix = new float[16];
                        for (int i = 0; i < 16; i++)
                        {
                            originalMatrix[i] = (i % 5 == 0) ? 1.0f : 0.0f;
                        }

                        try
                        {
                            float[] renderedMatrix = null;
                            render.GetModelTransformation(ref renderedMatrix);
                            if (renderedMatrix != null && renderedMatrix.Length == 16)
                            {
                                // The matrix is cloned so later changes to the render's array
                                // cannot change the saved copy.
                                originalMatrix = (float[])renderedMatrix.Clone();
                            }
                        }
                        catch
                        {
                            // Fallback to identity matrix
                        }

                        _originalTransformationMatrices[render] = originalMatrix;
                    }
                }
            }
        }

        /// <summary>
        /// Restores original state of PointCloudObject and render transformation matrices
        /// </summary>
        private void RestoreOriginalState()
        {
            if (PointCloudObject == null || PointCloudObject.Data == null || _originalData == null)
                return;

            // Restore data
            var restoredData = _originalData.Clone() as PointCloudObjectData;
            if (restoredData != null)
            {
                PointCloudObject.Data = restoredData;
                restoredData.Renders = PointCloudObject.Renders;

                // Restore transformation matrices of renders
                if (PointCloudObject.Renders != null)
                {
                    foreach (var render in PointCloudObject.Renders)
                    {
                        // Matrices are keyed by render instance, so a render created after the
                        // save is left unchanged.
                        if (render != null && _originalTransformationMatrices.TryGetValue(render, out var originalMatrix))
                        {
                            try
                            {
                                render.SetModelTransformation(originalMatrix);
                            }
                            catch
                            {
                                // Silently fail
                            }
                        }
                    }
                }

                // Update views
                ForceViewUpdate();
            }
        }

        #endregion

        #region Cleanup

        public override void OnExit(ExitEventArgs e)
        {
            // Cleanup manipulator
            if (Manipulator != null)
            {
                try
                {
                    DetachManipulatorEvents();
                    Manipulator.Dispose();
                }
                catch
                {
                }
                Manipulator = null;
            }
            
            // Cleanup mark managers
            if (_markManager != null)
            {
                _markManager.Dispose();
                _markManager = null;
            }
            if (_sourceCSMarkManager != null)
            {
                _sourceCSMarkManager.Dispose();
                _sourceCSMarkManager = null;
            }
            if (_targetCSMarkManager != null)
            {
                _targetCSMarkManager.Dispose();
                _targetCSMarkManager = null;
            }
            
            // Cleanup decorations
            if (_decorationManager != null)
            {
                _decorationManager.RemoveAllDecorations();
                _decorationManager = null;
            }
            // The map is cleared on exit even when the decoration manager is already null.
            _originDecorations.Clear();

            base.OnExit(e);
        }

        #endregion
    }
}
