/*
 * Wraps a PlaneListControl in a properties-window form and re-exposes the control's state and
 * events. The constructor builds the control through a static helper, passes it to the base class,
 * then subscribes to each of its seven events. Each handler re-raises the matching form event with
 * the form as sender and the original arguments. The getters and setters forward straight to the
 * control.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelbeTor.Command;

namespace WELBETOR.Plugins.PointCloud
{
    public class PlaneListForm : PropertiesWindowWpfForm
    {
        public PlaneListControl Control { get; private set; }

        public event EventHandler<SelectedPlaneEventArgs> SelectedPlaneChanged;
        public event EventHandler<SelectedPlaneEventArgs> PlaneRemoved;
        public event EventHandler<SeveralPointsModeChangedEventArgs> SeveralPointsModeChanged;
        public event EventHandler<SelectedPointEventArgs> SeveralPointsSelectionChanged;
        public event EventHandler<SelectedPointEventArgs> SeveralPointRemoved;
        public event EventHandler SeveralPointsClearRequested;
        public event EventHandler<SeveralPointsPlaneFitMethodEventArgs> SeveralPointsPlaneFitMethodChanged;

        /// <summary>
        /// These reads return null when Control is null. The constructor always assigns Control, so
        /// after construction they return the control's values.
        /// </summary>
        public SelectedPlane SelectedPlane => Control?.SelectedPlane;
        public SelectedPoint SelectedSeveralPoint => Control?.SelectedSeveralPoint;

        /// <summary>
        /// These setters forward to the control and skip the call when Control is null.
        /// </summary>
        public void SetSelectedPlane(SelectedPlane plane) => Control?.SetSelectedPlane(plane);
        public void SetSelectedSeveralPoint(SelectedPoint point) => Control?.SetSelectedSeveralPoint(point);
        public void SetSeveralPointsModeWithoutNotify(bool atSeveral) => Control?.SetSeveralPointsModeWithoutNotify(atSeveral);
        public void SetSeveralPointsFitMethodWithoutNotify(SeveralPointsPlaneFitMethod method) => Control?.SetSeveralPointsFitMethodWithoutNotify(method);

        /// <summary>
        /// The control must exist before the base constructor runs, and instance members cannot be
        /// used in a base initializer. A static helper therefore builds the control, returns it as
        /// the base argument, and also hands it out through an out variable that stays in scope for
        /// the body.
        /// </summary>
        public PlaneListForm(ObservableCollection<SelectedPlane> selectedPlanes, ObservableCollection<SelectedPoint> severalModePoints)
            : base(CreateControl(selectedPlanes, severalModePoints, out PlaneListControl control))
        {
            Control = control;
            // Each control event is wired to a handler below that re-raises it from the form.
            Control.SelectedPlaneChanged += Control_SelectedPlaneChanged;
            Control.PlaneRemoved += Control_PlaneRemoved;
            Control.SeveralPointsModeChanged += Control_SeveralPointsModeChanged;
            Control.SeveralPointsSelectionChanged += Control_SeveralPointsSelectionChanged;
            Control.SeveralPointRemoved += Control_SeveralPointRemoved;
            Control.SeveralPointsClearRequested += Control_SeveralPointsClearRequested;
            Control.SeveralPointsPlaneFitMethodChanged += Control_SeveralPointsPlaneFitMethodChanged;
        }

        private static UIElement CreateControl(ObservableCollection<SelectedPlane> selectedPlanes, ObservableCollection<SelectedPoint> severalModePoints, out PlaneListControl control)
        {
            control = new PlaneListControl(selectedPlanes, severalModePoints);
            // Stretching on both axes lets the list fill the space the host gives it.
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            control.VerticalAlignment = VerticalAlignment.Stretch;
            return control;
        }

        /// <summary>
        /// Handlers replace the sender with this form, so subscribers see the form rather than the
        /// control. Event data passes through unchanged, and ?. skips raising when nobody is
        /// subscribed.
        /// </summary>
        private void Control_SelectedPlaneChanged(object sender, SelectedPlaneEventArgs e) => SelectedPlaneChanged?.Invoke(this, e);
        private void Control_PlaneRemoved(object sender, SelectedPlaneEventArgs e) => PlaneRemoved?.Invoke(this, e);
        private void Control_SeveralPointsModeChanged(object sender, SeveralPointsModeChangedEventArgs e) => SeveralPointsModeChanged?.Invoke(this, e);
        private void Control_SeveralPointsSelectionChanged(object sender, SelectedPointEventArgs e) => SeveralPointsSelectionChanged?.Invoke(this, e);
        private void Control_SeveralPointRemoved(object sender, SelectedPointEventArgs e) => SeveralPointRemoved?.Invoke(this, e);
        private void Control_SeveralPointsClearRequested(object sender, EventArgs e) => SeveralPointsClearRequested?.Invoke(this, e);
        private void Control_SeveralPointsPlaneFitMethodChanged(object sender, SeveralPointsPlaneFitMethodEventArgs e) => SeveralPointsPlaneFitMethodChanged?.Invoke(this, e);
    }
}
