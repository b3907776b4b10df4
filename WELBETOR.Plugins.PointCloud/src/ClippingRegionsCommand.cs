/*
 * Runs an interactive editing session for point cloud clipping regions. On initialize it records
 * each point cloud's regions and each render's active region name, opens a properties window and
 * listens to the window's control. A selection change picks a manipulator for the chosen region
 * through a factory, attaches it to the render of the active 3D view, and passes left-button
 * presses to it. OK writes the control's edits to the point cloud and marks the document changed.
 * Cancel, or any exit without OK, puts the recorded state back, and a static reference to the
 * running instance lets other code ask the open panel to apply its preview.
 */
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using WelbeTor.Command;
using System;
using System.Collections.Generic;

namespace WELBETOR.Plugins.PointCloud
{
    internal class ClippingRegionsCommand : PluginCommand
    {
        /// <summary>
        /// Set in OnInitialize and cleared in OnExit only while it still points at this instance,
        /// so one command's exit cannot clear a reference held by a newer one.
        /// </summary>
        private static ClippingRegionsCommand _activeInstance;
        /// <summary>
        /// Tree item that was selected when a circular manipulator was created; during placement it
        /// is reselected after each handled click so the tree stays on the region being placed.
        /// </summary>
        private ClippingRegionTreeItem _circularEditableTreeItem;
        /// <summary>
        /// Snapshot per point cloud, holding Clone() results rather than live regions, taken once
        /// per object and used by RestoreOriginalClippingRegions.
        /// </summary>
        private readonly Dictionary<PointCloudObject, List<NamedClippingRegion>> _originalClippingRegions;
        /// <summary>
        /// Snapshot of each render's active region name per point cloud, restored together with the
        /// region lists.
        /// </summary>
        private readonly Dictionary<PointCloudObject, Dictionary<RenderWrapper, string>> _originalActiveClippingRegionNames;
        /// <summary>
        /// Set only by OnOk; OnExit restores the snapshots whenever it is still false.
        /// </summary>
        private bool _changesCommitted;
        /// <summary>
        /// At most one manipulator at a time; DeactivateManipulator disposes it before another is
        /// created.
        /// </summary>
        private IClippingRegionManipulator _activeManipulator;
        private RenderWrapper _activeRender;

        public WelbeTor.Model.Document Document { get; private set; }
        public ExternalOperation ExternalOperation { get; private set; }
        private PointCloudObject PointCloudObject { get; set; }

        public ClippingRegionsCommand(WelbeTor.Plugin plugin, WelbeTor.Model.Document document, ExternalOperation externalOperation) : base(plugin)
        {
            _originalClippingRegions = new Dictionary<PointCloudObject, List<NamedClippingRegion>>();
            _originalActiveClippingRegionNames = new Dictionary<PointCloudObject, Dictionary<RenderWrapper, string>>();
            Document = document;
            ExternalOperation = externalOperation;
            // Null when there is no operation or its object is not a PointCloudObject.
            this.PointCloudObject = externalOperation?.ConstObject as PointCloudObject;
        }

        public override int ID => (int)Commands.ClippingRegions;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            _activeInstance = this;
            // Snapshots are taken before the window and its control exist, so they hold the
            // regions as they were when the command started.
            CaptureAllPointCloudClippingRegions();
            CreatePropertiesWindow();
            // Needs the window created first, because it reaches the control through
            // ClippingRegionsWindow and silently does nothing when the control is missing.
            WireControlEvents();
        }

        public override void OnExit(ExitEventArgs e)
        {
            DeactivateManipulator();
            // Cleared before restoring, so the restored regions reach the renders instead of the
            // panel's preview.
            if (ReferenceEquals(_activeInstance, this))
                _activeInstance = null;
            // Cancel ends up here as well, because _changesCommitted is false on every path except
            // OnOk.
            if (!_changesCommitted)
                RestoreOriginalClippingRegions();
            base.OnExit(e);
        }

        /// <summary>
        /// Only a manipulator that handles screen input sees the event, and only LeftButtonDown is
        /// passed to it; everything else, or an event the manipulator declines, goes to the base
        /// handler.
        /// </summary>
        public override void OnKeyPressed(KeyEventArgs e)
        {
            IClippingRegionScreenInputHandler screenInputHandler = _activeManipulator as IClippingRegionScreenInputHandler;
            if (e.Handled || screenInputHandler == null)
            {
                base.OnKeyPressed(e);
                return;
            }

            // Prefers the window carried by the event and falls back to the document's active
            // view; a non-3D view ends handling here.
            View3D view3D = (e as CommandEventArgs)?.Window as View3D ?? Document?.ActiveView as View3D;
            if (view3D == null)
            {
                base.OnKeyPressed(e);
                return;
            }

            // Screen coordinates are truncated to whole pixels before they reach the manipulator.
            int screenX = (int)e.X;
            int screenY = (int)e.Y;

            switch (e.Code)
            {
                case WelbeTor.KeyCode.LeftButtonDown:
                    if (screenInputHandler.HandleViewMouseDown(view3D, screenX, screenY))
                    {
                        e.Handled = true;
                        // A click during circular placement can move the tree selection, so the
                        // remembered item is reselected to keep the panel on that region.
                        if (IsCircularPlacementInProgress)
                            ClippingRegionsWindow?.Control?.TryReselectTreeItem(_circularEditableTreeItem);
                    }

                    break;
            }

            if (!e.Handled)
                base.OnKeyPressed(e);
        }

        private void CreatePropertiesWindow()
        {
            PropertiesWindow = new ClippingRegionsPropertiesWindow(this);
            PropertiesWindow.HeaderButtonPressed += new PropetiesWindowHeaderButtonPressedEventHandler(PropertiesWindow_HeaderButtonPressed);
        }

        private void WireControlEvents()
        {
            var control = ClippingRegionsWindow?.Control;
            if (control == null)
                return;
            control.RegionSelectionChanged += new EventHandler(Control_RegionSelectionChanged);
            control.PointCloudObjectChanged += new EventHandler(Control_PointCloudObjectChanged);
        }

        private void Control_RegionSelectionChanged(object sender, EventArgs e)
        {
            // During circular placement a selection change only refreshes the preview and keeps
            // the manipulator, so the placement is not cut off halfway.
            if (IsCircularPlacementInProgress)
            {
                ClippingRegionsWindow?.Control?.ApplyPreview();
                return;
            }
            UpdateActiveManipulator();
        }

        private void Control_PointCloudObjectChanged(object sender, EventArgs e)
        {
            UpdateActiveManipulator();
        }

        /// <summary>
        /// Chooses what to do with the manipulator from the control's current editable region. If
        /// circular placement is running and the selection is empty or the same region, it keeps
        /// the manipulator and refreshes the preview. With no region it removes the manipulator.
        /// With the same region it only re-resolves the render. Otherwise it replaces the
        /// manipulator and attaches the new one to the active view's render.
        /// </summary>
        private void UpdateActiveManipulator()
        {
            var control = ClippingRegionsWindow?.Control;
            var pointCloudObject = control?.GetSelectedPointCloudObject();
            if (control == null || pointCloudObject == null || Document == null)
                return;

            View3D view3D = Document.ActiveView as View3D;
            if (view3D == null)
                return;

            ClippingRegion userSelectedRegion = control.TryGetEditableClippingRegion();

            CircularClippingRegionManipulator circularManipulatorInProgress = _activeManipulator as CircularClippingRegionManipulator;
            if (circularManipulatorInProgress != null && circularManipulatorInProgress.IsPlacementInProgress)
            {
                EnsureActiveRender(control, pointCloudObject, view3D);
                // A different region chosen during placement falls through and replaces the
                // circular manipulator.
                if (userSelectedRegion == null || ReferenceEquals(_activeManipulator.Region, userSelectedRegion))
                {
                    control.ApplyPreview();
                    Document?.Redraw();
                    return;
                }
            }

            if (userSelectedRegion == null)
            {
                if (_activeManipulator is CircularClippingRegionManipulator circularManipulator && circularManipulator.IsPlacementInProgress)
                {
                    control.ApplyPreview();
                    Document?.Redraw();
                    return;
                }

                DeactivateManipulator();
                control.ApplyPreview();
                Document?.Redraw();
                return;
            }

            // The region is already being edited; only the render is looked up again, in case the
            // active view has changed.
            if (_activeManipulator != null && ReferenceEquals(_activeManipulator.Region, userSelectedRegion))
            {
                EnsureActiveRender(control, pointCloudObject, view3D);
                return;
            }

            DeactivateManipulator();
            EnsureActiveRender(control, pointCloudObject, view3D);

            // Without a render for the active view, no manipulator is created and the old one has
            // already been disposed.
            if (_activeRender == null)
                return;

            var activeManipulator = ClippingRegionManipulatorFactory.TryCreate(userSelectedRegion);

            // The factory gives null for regions it has no manipulator for; the preview is still
            // applied, but no on-screen editing is available.
            if (activeManipulator == null)
            {
                _circularEditableTreeItem = null;
                control.ApplyPreview();
                return;
            }

            _activeManipulator = activeManipulator;

            // Only circular manipulators need the tree item remembered, for reselecting during
            // placement.
            _circularEditableTreeItem = _activeManipulator is CircularClippingRegionManipulator
                ? control.GetSelectedTypedTreeItem()
                : null;

            // The local callbacks capture this control and reach the manipulator through the
            // context, so it can refresh the hint and preview without knowing the panel.
            void onControlRequestPreviewUpdate()
            {
                control.UpdateScreenRegionHint();
                control.ApplyPreview();
            }

            void onScreenClickHandled()
            {
                if (IsCircularPlacementInProgress)
                    control.TryReselectTreeItem(_circularEditableTreeItem);
                control.UpdateScreenRegionHint();
            }

            ClippingRegionManipulatorContext context = new ClippingRegionManipulatorContext
            {
                Document = Document,
                PointCloudObject = pointCloudObject,
                ExternalOperation = ExternalOperation,
                Render = _activeRender,
                ActiveView = view3D,
                RequestPreviewUpdate = onControlRequestPreviewUpdate,
                NotifyScreenClickHandled = onScreenClickHandled
            };

            // Attach comes after the context is complete; the hint, redraw and preview then show
            // the newly attached state.
            _activeManipulator.Attach(context, userSelectedRegion);
            control.UpdateScreenRegionHint();
            Document?.Redraw();
            control.ApplyPreview();
        }

        /// <summary>
        /// Finds the render whose ID matches the view's session ID. If none exists, or the session
        /// has no GL render for it, a render is added to the view and the search is repeated.
        /// _activeRender can still be null afterwards.
        /// </summary>
        private void EnsureActiveRender(ClippingRegionsControl control, PointCloudObject pointCloudObject, View3D view3D)
        {
            string viewId = Session.GetViewID(view3D);
            _activeRender = pointCloudObject.Renders?.Find(render => render != null && render.ID == viewId);

            if (_activeRender == null || !Session.HasGLRender(view3D, _activeRender))
            {
                pointCloudObject.AddRenderToView(view3D, null, true);
                _activeRender = pointCloudObject.Renders?.Find(render => render != null && render.ID == viewId);
            }
        }

        private void DeactivateManipulator()
        {
            if (_activeManipulator != null)
            {
                _activeManipulator.Dispose();
                _activeManipulator = null;
            }

            _circularEditableTreeItem = null;
            // The render is cleared with the manipulator, so the next activation always resolves
            // it again through EnsureActiveRender.
            _activeRender = null;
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

        private ClippingRegionsPropertiesWindow ClippingRegionsWindow => PropertiesWindow as ClippingRegionsPropertiesWindow;

        internal bool IsCircularPlacementInProgress => _activeManipulator is CircularClippingRegionManipulator circularManipulator && circularManipulator.IsPlacementInProgress;

        /// <summary>
        /// Gives a hint for the centre or radius step of circular placement, and the general
        /// circular hint for any other phase or manipulator type.
        /// </summary>
        internal string GetCircularPlacementHint()
        {
            if (_activeManipulator is CircularClippingRegionManipulator circularManipulator)
            {
                switch (circularManipulator.PlacementPhase)
                {
                    case CircularPlacementPhase.NeedCenter:
                        return Properties.Resources.IDS_ClippingRegions_CircularHintCenter;
                    case CircularPlacementPhase.NeedRadius:
                        return Properties.Resources.IDS_ClippingRegions_CircularHintRadius;
                }
            }

            return Properties.Resources.IDS_ClippingRegions_CircularHint;
        }

        /// <summary>
        /// Returns true and applies the panel's preview only when a command is running for the same
        /// document and its control currently shows the given point cloud. Otherwise it returns
        /// false and does nothing.
        /// </summary>
        internal static bool TryApplyCommandPreview(WelbeTor.Model.Document document, PointCloudObject pointCloudObject)
        {
            ClippingRegionsCommand instance = _activeInstance;
            if (instance == null || instance.Document != document || pointCloudObject == null)
                return false;

            ClippingRegionsControl control = instance.ClippingRegionsWindow?.Control;
            if (control?.GetSelectedPointCloudObject() != pointCloudObject)
                return false;

            control.ApplyPreview();
            return true;
        }

        private void OnOk()
        {
            // The manipulator is disposed before the control's edits are written to the point
            // cloud.
            DeactivateManipulator();
            if (ClippingRegionsWindow?.Control != null)
            {
                ClippingRegionsWindow.Control.ApplyToPointCloud();
                // The document is marked changed only when there was a control to apply.
                // _changesCommitted is still set either way, so exiting skips the restore.
                Document.Changed = true;
            }

            _changesCommitted = true;
            Terminate();
        }

        private void OnCancel()
        {
            DeactivateManipulator();
            // Restores explicitly before Terminate, because _changesCommitted stays false on this
            // path.
            RestoreOriginalClippingRegions();
            Terminate();
        }

        private void CaptureAllPointCloudClippingRegions()
        {
            if (Document == null)
                return;

            // Every external operation is visited; those without a point cloud give null and are
            // ignored by CaptureOriginalClippingRegions.
            var operations = Document3D.GetExternalOperations(Document);
            foreach (var op in operations)
            {
                CaptureOriginalClippingRegions(op.ConstObject as PointCloudObject);
            }
        }

        /// <summary>
        /// Only the first capture for an object counts, and later calls leave the existing snapshot
        /// alone. Null regions and null renders are skipped, and region lists are stored as Clone()
        /// results.
        /// </summary>
        internal void CaptureOriginalClippingRegions(PointCloudObject pointCloudObject)
        {
            if (pointCloudObject == null)
                return;

            if (!_originalClippingRegions.ContainsKey(pointCloudObject))
            {
                var clippingRegions = new List<NamedClippingRegion>();
                if (pointCloudObject.Data?.ClippingRegions != null)
                {
                    foreach (var region in pointCloudObject.Data.ClippingRegions)
                    {
                        if (region != null)
                            clippingRegions.Add(region.Clone());
                    }
                }

                _originalClippingRegions[pointCloudObject] = clippingRegions;
            }

            if (!_originalActiveClippingRegionNames.ContainsKey(pointCloudObject))
            {
                // Keyed by render object, so only renders that existed at capture time get their
                // name restored.
                var activeNames = new Dictionary<RenderWrapper, string>();
                if (pointCloudObject.Renders != null)
                {
                    foreach (var render in pointCloudObject.Renders)
                    {
                        if (render != null)
                            activeNames[render] = render.ActiveClippingRegionName;
                    }
                }

                _originalActiveClippingRegionNames[pointCloudObject] = activeNames;
            }
        }

        /// <summary>
        /// For each recorded point cloud with data, it replaces the live region list with fresh
        /// clones of the snapshot and resets the recorded active names. It then calls
        /// UpdateClippingRegions and finishes with one document redraw.
        /// </summary>
        private void RestoreOriginalClippingRegions()
        {
            foreach (var pair in _originalClippingRegions)
            {
                var pointCloudObject = pair.Key;
                var originalRegions = pair.Value;
                if (pointCloudObject?.Data == null || originalRegions == null)
                    continue;

                // The list is emptied in place, so the same collection object stays attached to
                // the data.
                pointCloudObject.Data.ClippingRegions.Clear();
                foreach (var region in originalRegions)
                {
                    if (region != null)
                        pointCloudObject.Data.ClippingRegions.Add(region.Clone());
                }

                if (_originalActiveClippingRegionNames.TryGetValue(pointCloudObject, out var activeNames) && activeNames != null)
                {
                    foreach (var renderEntry in activeNames)
                    {
                        if (renderEntry.Key == null)
                            continue;
                        renderEntry.Key.ActiveClippingRegionName = renderEntry.Value;
                    }
                }

                pointCloudObject.UpdateClippingRegions();
            }

            Document?.Redraw();
        }

    }
}
