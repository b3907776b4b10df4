/*
 * Exposes the plugin's resource strings through public static properties, each forwarding to the
 * Resources member of the same name. The properties are grouped by the prefix of the dialog or
 * panel they serve. Every getter is expression-bodied, so it reads Resources on each access and
 * caches nothing here.
 */
namespace WELBETOR.Plugins.PointCloud.Properties
{
    /// <summary>
    /// A property here compiles only if Resources has a member with exactly that name, so a new
    /// string must be added to Resources before it is exposed here.
    /// </summary>
    public static class PublicResources
    {
        /// <summary>
        /// Common captions named Cancel and Ok.
        /// </summary>
        public static string IDS_Common_Cancel => Resources.IDS_Common_Cancel;
        public static string IDS_Common_Ok => Resources.IDS_Common_Ok;
        
        /// <summary>
        /// Strings for the HTTP edit dialog: the address label and the window title.
        /// </summary>
        public static string IDS_HttpEditDialog_AddressLabel => Resources.IDS_HttpEditDialog_AddressLabel;
        public static string IDS_HttpEditDialog_Title => Resources.IDS_HttpEditDialog_Title;
        
        /// <summary>
        /// Node list strings: the No, X, Y and Z column headers, the selected-points label, and the
        /// commands to clear all or remove the selection.
        /// </summary>
        public static string IDS_NodeList_ClearAll => Resources.IDS_NodeList_ClearAll;
        public static string IDS_NodeList_NoHeader => Resources.IDS_NodeList_NoHeader;
        public static string IDS_NodeList_RemoveSelected => Resources.IDS_NodeList_RemoveSelected;
        public static string IDS_NodeList_SelectedPointsLabel => Resources.IDS_NodeList_SelectedPointsLabel;
        public static string IDS_NodeList_XHeader => Resources.IDS_NodeList_XHeader;
        public static string IDS_NodeList_YHeader => Resources.IDS_NodeList_YHeader;
        public static string IDS_NodeList_ZHeader => Resources.IDS_NodeList_ZHeader;

        /// <summary>
        /// Plane list strings: the number, origin and normal column headers, the selected-planes
        /// label, the at-several-points checkbox, and the plane fit method label with its three
        /// choices.
        /// </summary>
        public static string IDS_PlaneList_NoHeader => Resources.IDS_PlaneList_NoHeader;
        public static string IDS_PlaneList_NormalXHeader => Resources.IDS_PlaneList_NormalXHeader;
        public static string IDS_PlaneList_NormalYHeader => Resources.IDS_PlaneList_NormalYHeader;
        public static string IDS_PlaneList_NormalZHeader => Resources.IDS_PlaneList_NormalZHeader;
        public static string IDS_PlaneList_OriginXHeader => Resources.IDS_PlaneList_OriginXHeader;
        public static string IDS_PlaneList_OriginYHeader => Resources.IDS_PlaneList_OriginYHeader;
        public static string IDS_PlaneList_OriginZHeader => Resources.IDS_PlaneList_OriginZHeader;
        public static string IDS_PlaneList_SelectedPlanesLabel => Resources.IDS_PlaneList_SelectedPlanesLabel;
        public static string IDS_PlaneList_AtSeveralPointsCheckbox => Resources.IDS_PlaneList_AtSeveralPointsCheckbox;
        public static string IDS_PlaneList_PlaneFitMethodLabel => Resources.IDS_PlaneList_PlaneFitMethodLabel;
        public static string IDS_PlaneList_PlaneFitMethod_CrossProducts => Resources.IDS_PlaneList_PlaneFitMethod_CrossProducts;
        public static string IDS_PlaneList_PlaneFitMethod_LsCovarianceEigen => Resources.IDS_PlaneList_PlaneFitMethod_LsCovarianceEigen;
        public static string IDS_PlaneList_PlaneFitMethod_LsSvdGram => Resources.IDS_PlaneList_PlaneFitMethod_LsSvdGram;

        /// <summary>
        /// Point selection dialog title and its index column header.
        /// </summary>
        public static string IDS_PointSelection_IndexHeader => Resources.IDS_PointSelection_IndexHeader;
        public static string IDS_PointSelection_Title => Resources.IDS_PointSelection_Title;
        
        /// <summary>
        /// Transform strings start here and continue in a second block further down, so a new
        /// Transform entry may be found or placed in either block.
        /// </summary>
        public static string IDS_Transform_AddTransformTooltip => Resources.IDS_Transform_AddTransformTooltip;
        public static string IDS_Transform_AxisHeader => Resources.IDS_Transform_AxisHeader;
        public static string IDS_Transform_MoveRelativeToReferencePointLabel => Resources.IDS_Transform_MoveRelativeToReferencePointLabel;
        public static string IDS_Transform_GroundControlPointLabel => Resources.IDS_Transform_GroundControlPointLabel;
        public static string IDS_Transform_NoneText => Resources.IDS_Transform_NoneText;
        
        /// <summary>
        /// Cut panel strings: the apply-all-views, add, remove and clear commands, the sections
        /// label, and the name, type and orientation headers.
        /// </summary>
        public static string IDS_Cut_ApplyAllViews => Resources.IDS_Cut_ApplyAllViews;
        public static string IDS_Cut_AddSelected => Resources.IDS_Cut_AddSelected;
        public static string IDS_Cut_RemoveSelected => Resources.IDS_Cut_RemoveSelected;
        public static string IDS_Cut_Clear => Resources.IDS_Cut_Clear;
        public static string IDS_Cut_SectionsLabel => Resources.IDS_Cut_SectionsLabel;
        public static string IDS_Cut_NameHeader => Resources.IDS_Cut_NameHeader;
        public static string IDS_Cut_TypeHeader => Resources.IDS_Cut_TypeHeader;
        public static string IDS_Cut_OrientationHeader => Resources.IDS_Cut_OrientationHeader;
        
        /// <summary>
        /// Clipping region strings: the tree and active-region labels, commands to turn off, add,
        /// add an operand, replace, wrap or unwrap inverted, the 3D, 2D and composite group
        /// captions, and the inside header.
        /// </summary>
        public static string IDS_ClippingRegions_TreeLabel => Resources.IDS_ClippingRegions_TreeLabel;
        public static string IDS_ClippingRegions_ActiveRegionLabel => Resources.IDS_ClippingRegions_ActiveRegionLabel;
        public static string IDS_ClippingRegions_TurnOff => Resources.IDS_ClippingRegions_TurnOff;
        public static string IDS_ClippingRegions_AddRegion => Resources.IDS_ClippingRegions_AddRegion;
        public static string IDS_ClippingRegions_AddOperand => Resources.IDS_ClippingRegions_AddOperand;
        public static string IDS_ClippingRegions_ReplaceRegion => Resources.IDS_ClippingRegions_ReplaceRegion;
        public static string IDS_ClippingRegions_WrapInverted => Resources.IDS_ClippingRegions_WrapInverted;
        public static string IDS_ClippingRegions_UnwrapInverted => Resources.IDS_ClippingRegions_UnwrapInverted;
        public static string IDS_ClippingRegions_Group3D => Resources.IDS_ClippingRegions_Group3D;
        public static string IDS_ClippingRegions_Group2D => Resources.IDS_ClippingRegions_Group2D;
        public static string IDS_ClippingRegions_GroupComposite => Resources.IDS_ClippingRegions_GroupComposite;
        public static string IDS_ClippingRegions_InsideHeader => Resources.IDS_ClippingRegions_InsideHeader;
        
        /// <summary>
        /// Button caption and tooltip pairs for the Open and Convert commands.
        /// </summary>
        public static string IDS_Commands_Open_Button => Resources.IDS_Commands_Open_Button;
        public static string IDS_Commands_Open_Tooltip => Resources.IDS_Commands_Open_Tooltip;
        public static string IDS_Commands_Convert_Button => Resources.IDS_Commands_Convert_Button;
        public static string IDS_Commands_Convert_Tooltip => Resources.IDS_Commands_Convert_Tooltip;

        /// <summary>
        /// Point cloud properties dialog: the title, the general and display tab names, the display
        /// setting labels, and the name and path labels.
        /// </summary>
        public static string IDS_PointCloudProperties_GeneralTab => Resources.IDS_PointCloudProperties_GeneralTab;
        public static string IDS_PointCloudProperties_Title => Resources.IDS_PointCloudProperties_Title;
        public static string IDS_PointCloudProperties_DisplayTab => Resources.IDS_PointCloudProperties_DisplayTab;
        public static string IDS_PointCloudProperties_PointSize => Resources.IDS_PointCloudProperties_PointSize;
        public static string IDS_PointCloudProperties_Brightness => Resources.IDS_PointCloudProperties_Brightness;
        public static string IDS_PointCloudProperties_Contrast => Resources.IDS_PointCloudProperties_Contrast;
        public static string IDS_PointCloudProperties_Transparency => Resources.IDS_PointCloudProperties_Transparency;
        public static string IDS_PointCloudProperties_XRayContrast => Resources.IDS_PointCloudProperties_XRayContrast;
        public static string IDS_PointCloudProperties_NameLabel => Resources.IDS_PointCloudProperties_NameLabel;
        public static string IDS_PointCloudProperties_PathLabel => Resources.IDS_PointCloudProperties_PathLabel;
        
        /// <summary>
        /// The rest of the Transform strings, continuing the block that starts further up.
        /// </summary>
        public static string IDS_Transform_PointCloudLabel => Resources.IDS_Transform_PointCloudLabel;
        public static string IDS_Transform_RemoveAllTransformsTooltip => Resources.IDS_Transform_RemoveAllTransformsTooltip;
        public static string IDS_Transform_RemoveTransformTooltip => Resources.IDS_Transform_RemoveTransformTooltip;
        public static string IDS_Transform_SourceCSLabel => Resources.IDS_Transform_SourceCSLabel;
        public static string IDS_Transform_SourceOriginLabel => Resources.IDS_Transform_SourceOriginLabel;
        public static string IDS_Transform_TargetCSLabel => Resources.IDS_Transform_TargetCSLabel;
        public static string IDS_Transform_TransformationsLabel => Resources.IDS_Transform_TransformationsLabel;
        public static string IDS_Transform_TypeHeader => Resources.IDS_Transform_TypeHeader;
        public static string IDS_Transform_ValueHeader => Resources.IDS_Transform_ValueHeader;

        /// <summary>
        /// Classification list strings: the no-classification entry, the show-all and hide-all
        /// commands, and the name, count and visible headers.
        /// </summary>
        public static string IDS_Classes_NoClassification => Resources.IDS_Classes_NoClassification;
        public static string IDS_Classes_ShowAll => Resources.IDS_Classes_ShowAll;
        public static string IDS_Classes_HideAll => Resources.IDS_Classes_HideAll;
        public static string IDS_Classes_NameHeader => Resources.IDS_Classes_NameHeader;
        public static string IDS_Classes_CountHeader => Resources.IDS_Classes_CountHeader;
        public static string IDS_Classes_VisibleHeader => Resources.IDS_Classes_VisibleHeader;
    }
}
