using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model2D;
using WelbeTor.Model.Model3D;
using System;
using System.Collections.Generic;

namespace WELBETOR.Plugins.PointCloud
{
    internal class ProjectionCommand : PluginCommand
    {
        #region Layout

        /// <summary>
        /// Layout.
        /// This class stores all input command parameters.
        /// </summary>
        public ProjectionLayout Layout { get; set; } = new ProjectionLayout();


        #endregion

        /// <summary>
        /// Command Construction.
        /// </summary>
        /// <param name="i_plugin">Plugin.</param>
        /// <param name="i_document">Document.</param> 
        public ProjectionCommand(Plugin i_plugin, Document i_document) : base(i_plugin)
        {
            Layout.Document = i_document;

            FindDefaultPointCloud();
            Layout.View2D = FindView2D();
            UpdateProjections();
        }

        private List<Projection> Projections { get; set; } = new List<Projection>();

        /// <summary>
        /// Only the front workplane is projected; nothing is built when either the view or the
        /// point cloud is missing, leaving Projections empty.
        /// </summary>
        private void UpdateProjections()
        {
            if (Layout.View2D == null || Layout.PointCloudOperation == null)
                return;

            Projections = new List<Projection>();
            {
                Projection projection = new Projection(Layout, StandardWorkplane.StandardType.Wp_Front);
                projection.UpdateParameters();
                Projections.Add(projection);
            }
        }

        #region Search
        /// <summary>
        /// Select the active 2D view.
        /// </summary>
        private View2D FindView2D()
        {
            Document document = Layout.Document;

            View2D activeView = document.ActiveView as View2D;
            if (activeView != null)
                return activeView;

            return null;
        }

        /// <summary>
        /// Finding a viable instance of the point cloud in the document.
        /// </summary>
        internal void FindDefaultPointCloud()
        {
            // Remembered choices are keyed by the document's file path; unsaved documents share
            // whatever key that path yields.
            string localFile = Layout.Document.FilePath;
            Tuple<string, string> recent;
            RecentPointCloud.TryGetValue(localFile, out recent);
            
            foreach (ExternalOperation operation in Document3D.GetExternalOperations(Layout.Document))
            {
                // With no remembered entry the first external operation is taken; with one, only
                // the operation whose id text matches it.
                if ((recent == null || operation.ObjectId.ToString() == recent.Item1))
                {
                    Layout.PointCloudOperation = operation;
                    break;
                }
            }

            // find first enabled render mode
            if (Layout.PointCloudOperation != null)
            {
                PointCloudObject ptCloud = Layout.PointCloudOperation.ConstObject as PointCloudObject;
                if (ptCloud != null)
                {
                    foreach (RenderMode mode in ptCloud.Modes)
                    {
                        // Same rule for render modes: first mode, or the remembered mode by name.
                        if (recent == null || mode.Name == recent.Item2)
                        {
                            Layout.RenderMode = mode;
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Command ID.
        /// </summary>
        public override int ID => (int)Commands.Projection;

        /// <summary>
        /// Initialization of the "properties" panel.
        /// </summary>
        /// <param name="e">
        /// The <see cref="E:OnInitialize(WelbeTor.Command.InitializeEventArgs)" /> instance containing the event data.
        /// </param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            CreatePropertiesWindow();
        }

        /// <summary>
        /// Event handler command completion.
        /// </summary>
        /// <param name="e">The instance containing the event data.</param>
        public override void OnExit(ExitEventArgs e)
        {
            // If there are still selected model components.
            if (Application.ActiveDocument != null)
                Application.ActiveDocument.Selection.DeselectAll();

            base.OnExit(e);
        }

        /// <summary>Обработка кнопок в панели параметров команды</summary>
        /// <param name="sender">Источник события.</param>
        /// <param name="e">Аргументы события.</param>
        private void propertiesWindow_HeaderButtonPressed(object sender, PropetiesWindowHeaderButtonPressedEventArgs e)
        {
            switch (e.Button)
            {
                case PropertiesWindowHeaderButton.Ok: OnOk(); break;
                case PropertiesWindowHeaderButton.Cancel: OnCancel(); break;
            }
        }

        /// <summary>Создание панели параметров</summary>
        protected void CreatePropertiesWindow()
        {
            PropertiesWindow = new ProjectionPropertiesWindow(this);
            PropertiesWindow.HeaderButtonPressed += new PropetiesWindowHeaderButtonPressedEventHandler(propertiesWindow_HeaderButtonPressed);
        }

        /// <summary>Обработка нажатия на кнопку ОК в параметрах команды</summary>
        internal void OnOk()
        {
            CreateModelProjections();
            Terminate();
        }

        /// <summary>Обработка нажатия на кнопку Cancel в параметрах команды</summary>
        internal void OnCancel()
        {
            Terminate();
        }

        private void CreateModelProjections()
        {
            // All projections form one undoable change; BeginChanges and EndChanges must stay
            // paired around the work.
            Layout.Document.BeginChanges(Properties.Resources.IDS_CreatePointCloudProjection);

            ProgressWrapper.ExecuteWithProgress(() =>
            {
                // Projections is empty if the constructor found no view or point cloud.
                foreach (var projection in Projections)
                {
                    projection.CreateProjection();
                }

            }, null, Properties.Resources.IDS_Projection_ProgressMessage);

            Layout.Document.EndChanges();
        }
        /// <summary>
        /// Shared across all commands for the plugin's lifetime, mapping a document path to the
        /// last point cloud id and render mode name.
        /// </summary>
        public static Dictionary<string, Tuple<string, string>> RecentPointCloud { get; } =
            new Dictionary<string, Tuple<string, string>>();
    }
}
