/*
 * Holds the stored settings of one point cloud object: its folder and link, views with their
 * sections and active clipping region names, render modes, named clipping regions, source and
 * target coordinate system references, transformation steps, display parameters and hidden class
 * indices. Read fills the object from a binary stream and gates each block on a version number,
 * resetting some fields and keeping others for older data. Write emits every block
 * unconditionally, in the order Read expects for version 15 or later. Clone copies the settings
 * with shared or separate render lists. CalculateTransformationMatrix joins the source frame, the
 * target frame, an optional reference-point shift and the transformation steps into one OpenGL 4x4
 * matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;
using System.Xml.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// ICloneable.Clone returns the form with separate lists. The typed Clone overload can share
    /// the render-related lists instead.
    /// </summary>
    public class PointCloudObjectData : ICloneable
    {
        // MEMBERS

        public string Folder { get; set; } = null;

        /// <summary>
        /// Read sets this to null when the stored string is empty or whitespace, and Write stores
        /// null as an empty string, so null survives a round trip.
        /// </summary>
        public Uri Link { get; set; } = null;

        /// <summary>
        /// Not serialized by Read or Write. A clone made without sharing starts with an empty list
        /// here.
        /// </summary>
        public List<RenderWrapper> Renders { get; set; } = new List<RenderWrapper>();

        // seznam renderovacích režimů dostupných v objektu
        public List<RenderMode> Modes { get; set; } = new List<RenderMode>();

        /// <summary>
        /// Each entry is serialized with its index, optional mode, sections and active clipping
        /// region name. ResolveActiveClippingRegion can turn that name into a region from
        /// ClippingRegions.
        /// </summary>
        public List<ViewInfo> Views { get; set; } = new List<ViewInfo>();

        /// <summary>
        /// Entries are looked up by exact, case-sensitive name in ResolveActiveClippingRegion. A
        /// null entry is written as an empty name with no region.
        /// </summary>
        public List<NamedClippingRegion> ClippingRegions { get; set; } = new List<NamedClippingRegion>();

        /// <summary>
        /// When this holds a value and names an LCS in the document, GetSourceCoordinateSystem
        /// takes the whole source frame from that LCS and SourceOrigin is ignored.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint? _sourceCoordinateSystemObjectId = null;
        /// <summary>
        /// Serialized since version 6, behind a presence flag, after the transformation steps.
        /// </summary>
        public uint? SourceCoordinateSystemObjectId { get => _sourceCoordinateSystemObjectId; set => _sourceCoordinateSystemObjectId = value; }

        // zdroj souřadnic v objektu
        public BoundingBoxOrigin SourceOrigin { get; set; } = BoundingBoxOrigin.None;

        /// <summary>
        /// When null, or when the id does not resolve to an LCS, GetTargetCoordinateSystem returns
        /// the world frame at the zero origin.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint? _targetCoordinateSystemObjectId = null;
        /// <summary>
        /// Serialized since version 6, behind a presence flag, before the transformation steps.
        /// </summary>
        public uint? TargetCoordinateSystemObjectId { get => _targetCoordinateSystemObjectId; set => _targetCoordinateSystemObjectId = value; }

        // transformace objektu
        public List<TransformationStep> Transformations { get; set; } = new List<TransformationStep>();

        // true = cloud se bude posouvat relativně k referenčnímu bodu v souboru. false = cloud se
        // bude posouvat přesně do cílové souřadnice.
        public bool MoveRelativeToReferencePoint { get; set; } = false;

        // ZAPISOVANÉ PROMĚNNÉ

        // viditelnost mraku v modelovém prostoru
        public bool Visible { get; set; } = true;

        // aktuální velikost pointu
        public double PointSize { get; set; } = 50.0;

        // nastavená maximální velikost pointu
        public double MaxPointSize { get; set; } = 50.0;

        // nastavená defaultní velikost pointu
        public double DefaultPointSize { get; set; } = 50.0;

        /// <summary>
        /// Serialized since version 11. Older data leaves the current value in place.
        /// </summary>
        public double Brightness { get; set; } = 0.0;

        /// <summary>
        /// On Read, a stored value below Constants.MinContrast is replaced with 1.0.
        /// </summary>
        public double Contrast { get; set; } = 1.0;

        public double Transparency { get; set; } = 0.0;

        /// <summary>
        /// Copied by Clone and CopyDisplaySettingsFrom with the other display parameters.
        /// </summary>
        public double XRayContrast { get; set; } = 10.0;

        /// <summary>
        /// Serialized since version 11. Clone copies it, but CopyDisplaySettingsFrom does not.
        /// </summary>
        public bool PropertiesAreDefined { get; set; } = false;

        /// <summary>
        /// Serialized since version 15. Write treats a null list as a count of zero.
        /// </summary>
        public List<int> HiddenClassIndices { get; set; } = new List<int>();

        // HELPERS

        internal static Matrix CreateRotationMatrix(TransformationAxis axis, double angleDegrees)
        {
            // Converts degrees to radians. For example, 90 becomes π/2, which gives cos 0 and sin
            // 1.
            double angle = angleDegrees * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            // Right-handed rotations about one coordinate axis. For example, Z at 90 degrees gives
            // rows (0,-1,0), (1,0,0), (0,0,1), which maps (1,0,0) onto (0,1,0).
            switch (axis)
            {
                case TransformationAxis.X:
                    return new Matrix(new double[,] { { 1, 0, 0 }, { 0, cos, -sin }, { 0, sin, cos } });
                case TransformationAxis.Y:
                    return new Matrix(new double[,] { { cos, 0, sin }, { 0, 1, 0 }, { -sin, 0, cos } });
                case TransformationAxis.Z:
                    return new Matrix(new double[,] { { cos, -sin, 0 }, { sin, cos, 0 }, { 0, 0, 1 } });
                default:
                    // An axis value outside X, Y and Z yields the identity, so a rotation step
                    // with such an axis leaves the frame unchanged.
                    return Matrix.Identity(3);
            }
        }

        // CORE

        public ClippingRegion ResolveActiveClippingRegion(string activeName)
        {
            // A null or empty name, or a null list, means no active region, and the method returns
            // null.
            if (string.IsNullOrEmpty(activeName) || ClippingRegions == null)
                return null;
            foreach (NamedClippingRegion namedRegion in ClippingRegions)
            {
                // Skipping unnamed entries means an empty name can never match, including the
                // entries Write produces for null regions.
                if (namedRegion == null || string.IsNullOrEmpty(namedRegion.Name))
                    continue;
                // The match is ordinal, so case counts. If names repeat, the first entry in list
                // order wins. The result may still be null when the matching entry carries no
                // Region.
                if (string.Equals(namedRegion.Name, activeName, StringComparison.Ordinal))
                    return namedRegion.Region;
            }
            return null;
        }

        /// <summary>
        /// Uses the non-sharing form, so renders start empty and the Views list is rebuilt.
        /// </summary>
        public object Clone() => Clone(false);

        /// <summary>
        /// With shareRendersAndModes the clone uses the same Renders, Modes and Views lists as this
        /// object, so changes through either object affect both. Otherwise Views are copied per
        /// entry, Modes into a new list, and Renders start empty. The other lists are always
        /// rebuilt, and null source lists give empty ones.
        /// </summary>
        public PointCloudObjectData Clone(bool shareRendersAndModes = false)
        {
            var clone = new PointCloudObjectData();
            // Scalar and reference fields are assigned directly. Folder and Link end up referring
            // to the same string and Uri instances.
            clone.Folder = Folder;
            clone.Link = Link;
            clone.SourceCoordinateSystemObjectId = SourceCoordinateSystemObjectId;
            clone.SourceOrigin = SourceOrigin;
            clone.TargetCoordinateSystemObjectId = TargetCoordinateSystemObjectId;
            clone.MoveRelativeToReferencePoint = MoveRelativeToReferencePoint;
            clone.Visible = Visible;
            clone.PointSize = PointSize;
            clone.MaxPointSize = MaxPointSize;
            clone.DefaultPointSize = DefaultPointSize;
            clone.Brightness = Brightness;
            clone.Contrast = Contrast;
            clone.Transparency = Transparency;
            clone.XRayContrast = XRayContrast;
            clone.PropertiesAreDefined = PropertiesAreDefined;
            // A fresh list, so later edits to the clone's hidden classes do not reach this object.
            clone.HiddenClassIndices = new List<int>();
            if (HiddenClassIndices != null)
                clone.HiddenClassIndices.AddRange(HiddenClassIndices);
            // Each non-null entry is copied through NamedClippingRegion.Clone, and null entries
            // are dropped.
            clone.ClippingRegions = CloneClippingRegions(ClippingRegions);
            clone.Transformations = new List<TransformationStep>();
            if (Transformations != null)
            {
                // Each step is rebuilt from its Type, Axis and Value, so editing a clone's step
                // leaves the original untouched.
                foreach (TransformationStep step in Transformations)
                    clone.Transformations.Add(new TransformationStep(step.Type, step.Axis, step.Value));
            }
            if (shareRendersAndModes)
            {
                // In this branch both objects hold the same list instances, so adding a view or
                // mode through one shows up in the other.
                clone.Renders = Renders;
                clone.Modes = Modes;
                clone.Views = Views;
            }
            else
            {
                // Renders are never copied, so a caller using this branch has to supply renders
                // before anything render-dependent runs, such as CalculateTransformationMatrix,
                // which returns identity for a null render.
                clone.Renders = new List<RenderWrapper>();
                // Only the list is new. The RenderMode entries themselves are the same objects in
                // both lists, so changing a mode's contents affects both.
                clone.Modes = Modes != null ? new List<RenderMode>(Modes) : new List<RenderMode>();
                clone.Views = new List<ViewInfo>();
                if (Views != null)
                {
                    foreach (ViewInfo view in Views)
                    {
                        // Each view is rebuilt with deep-copied sections. A null Sections list
                        // becomes an empty one, and null sections are dropped.
                        clone.Views.Add(new ViewInfo()
                        {
                            Index = view.Index, Mode = view.Mode,
                            Sections = CloneSections(view.Sections),
                            ActiveClippingRegionName = view.ActiveClippingRegionName
                        });
                    }
                }
            }
            return clone;
        }

        /// <summary>
        /// Returns a new list holding a new SectionInfo for each non-null section, with the same Id
        /// and Reverse. A null input gives an empty list.
        /// </summary>
        private static List<SectionInfo> CloneSections(List<SectionInfo> sections)
        {
            var clone = new List<SectionInfo>();
            if (sections == null)
                return clone;
            foreach (SectionInfo section in sections)
            {
                if (section == null)
                    continue;
                clone.Add(new SectionInfo(section.Id, section.Reverse));
            }
            return clone;
        }

        /// <summary>
        /// Returns a new list holding NamedClippingRegion.Clone of each non-null entry. A null
        /// input gives an empty list.
        /// </summary>
        private static List<NamedClippingRegion> CloneClippingRegions(List<NamedClippingRegion> clippingRegions)
        {
            var clone = new List<NamedClippingRegion>();
            if (clippingRegions == null)
                return clone;
            foreach (NamedClippingRegion namedRegion in clippingRegions)
            {
                if (namedRegion != null)
                    clone.Add(namedRegion.Clone());
            }
            return clone;
        }

        /// <summary>
        /// Fields must be read in exactly the order Write produces them, and each block is read
        /// only when i_version is at least the version that added it. Blocks absent from older data
        /// either get reset, as Link, Visible and MoveRelativeToReferencePoint do, or keep their
        /// current values, as the display parameters and HiddenClassIndices do.
        /// </summary>
        public void Read(BinaryReader reader, int i_version)
        {
            this.Folder = reader.ReadString();
            // Whitespace is normalized to null, which undoes Write storing a null folder as an
            // empty string.
            if (String.IsNullOrWhiteSpace(this.Folder)) this.Folder = null;
            if (i_version >= 1)
            {
                // Clearing first makes Read replace the views rather than append to them.
                Views.Clear();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    ViewInfo view = new ViewInfo();
                    view.Index = reader.ReadInt32();
                    // From version 10 a presence flag comes before the mode, so an empty string
                    // reads back as an empty mode. Between versions 3 and 9 an empty string stands
                    // for no mode. Before version 3 the mode stays at the ViewInfo default.
                    if (i_version >= 3)
                    {
                        if (i_version >= 10)
                        {
                            bool hasMode = reader.ReadBoolean();
                            view.Mode = hasMode ? reader.ReadString() : null;
                        }
                        else
                        {
                            string mode = reader.ReadString();
                            view.Mode = string.IsNullOrEmpty(mode) ? null : mode;
                        }
                    }
                    // Sections exist from version 5. Version 9 added a reverse flag per section,
                    // so older section ids get Reverse false.
                    if (i_version >= 5)
                    {
                        int sectionCount = reader.ReadInt32();
                        view.Sections.Clear();
                        if (i_version >= 9)
                        {
                            for (int j = 0; j < sectionCount; j++)
                            {
                                uint id = reader.ReadUInt32();
                                bool reverse = reader.ReadBoolean();
                                view.Sections.Add(new SectionInfo(id, reverse));
                            }
                        }
                        else
                        {
                            for (int j = 0; j < sectionCount; j++)
                            {
                                uint id = reader.ReadUInt32();
                                view.Sections.Add(new SectionInfo(id, false));
                            }
                        }
                    }
                    // verze 13+: aktivní pojmenovaná ClippingRegion pro tento pohled.
                    if (i_version >= 13)
                    {
                        // The active name is stored per view only from version 13. Version 12 data
                        // sets it later from a single shared value.
                        bool hasActiveName = reader.ReadBoolean();
                        view.ActiveClippingRegionName = hasActiveName ? reader.ReadString() : null;
                    }
                    Views.Add(view);
                }
            }
            // Reset before the version check, so data older than version 2 ends with no link.
            this.Link = null;
            if (i_version >= 2)
            {
                string link;
                link = reader.ReadString();
                if (!String.IsNullOrWhiteSpace(link))
                    this.Link = new Uri(link);
            }
            if (i_version >= 3)
            {
                // Each RenderMode reads its own fields, given the same version, so its layout must
                // match RenderMode.Write.
                Modes.Clear();
                int modeCount = reader.ReadInt32();
                ClippingRegionTrace.LogStream("read.before-modes", reader.BaseStream, $"count={modeCount}");
                for (int i = 0; i < modeCount; i++)
                {
                    RenderMode mode = new RenderMode();
                    mode.Read(reader, i_version);
                    Modes.Add(mode);
                }
                ClippingRegionTrace.LogStream("read.after-modes", reader.BaseStream);
            }
            if (i_version >= 6)
            {
                // The integer is cast to the enum unchecked. An unknown value reaches the default
                // branch of GetSourceCoordinateSystem and yields the box centre.
                this.SourceOrigin = (BoundingBoxOrigin)reader.ReadInt32();
                bool hasTarget = reader.ReadBoolean();
                if (hasTarget)
                    this.TargetCoordinateSystemObjectId = reader.ReadUInt32();
                else
                    this.TargetCoordinateSystemObjectId = null;
                // Steps are read as type, axis and value, the same order Write uses. The list is
                // cleared first, so the stored steps replace the current ones.
                int transCount = reader.ReadInt32();
                this.Transformations.Clear();
                for (int i = 0; i < transCount; i++)
                {
                    TransformationStep step = new TransformationStep();
                    step.Type = (TransformationType)reader.ReadInt32();
                    step.Axis = (TransformationAxis)reader.ReadInt32();
                    step.Value = reader.ReadDouble();
                    this.Transformations.Add(step);
                }
                // The source id comes after the transformation steps, not next to the source
                // origin, to match the order Write uses.
                bool hasSource = reader.ReadBoolean();
                if (hasSource)
                    this.SourceCoordinateSystemObjectId = reader.ReadUInt32();
                else
                    this.SourceCoordinateSystemObjectId = null;
            }
            // verze 7: viditelnost mraku v modelovém prostoru
            if (i_version >= 7)
                this.Visible = reader.ReadBoolean();
            else
                this.Visible = true;
            // verze 8: příznak posouvání relativně k referenčnímu bodu
            if (i_version >= 8)
                this.MoveRelativeToReferencePoint = reader.ReadBoolean();
            else
                this.MoveRelativeToReferencePoint = false;
            // Version 11 added the display parameters. Older data leaves whatever the object
            // already held, for example the 50.0 point sizes of a new instance.
            if (i_version >= 11)
            {
                this.PointSize = reader.ReadDouble();
                this.MaxPointSize = reader.ReadDouble();
                this.DefaultPointSize = reader.ReadDouble();
                this.Brightness = reader.ReadDouble();
                this.Contrast = reader.ReadDouble();
                // For example, a stored contrast of 0 becomes 1.0 when Constants.MinContrast is
                // greater than 0.
                if (this.Contrast < Constants.MinContrast)
                    this.Contrast = 1.0;
                this.Transparency = reader.ReadDouble();
                this.XRayContrast = reader.ReadDouble();
                this.PropertiesAreDefined = reader.ReadBoolean();
            }
            // Named clipping regions exist from version 12. The list is cleared, so it is replaced
            // rather than extended.
            if (i_version >= 12)
            {
                ClippingRegions.Clear();
                int count = reader.ReadInt32();
                ClippingRegionTrace.LogStream("read.before-clipping", reader.BaseStream, $"count={count}");
                for (int i = 0; i < count; i++)
                {
                    NamedClippingRegion namedRegion = new NamedClippingRegion();
                    namedRegion.Name = reader.ReadString();
                    // A presence flag lets a named entry exist without geometry, and such an entry
                    // keeps a null Region.
                    bool hasRegion = reader.ReadBoolean();
                    ClippingRegionTrace.LogStream("read.before-region", reader.BaseStream, $"index={i} name='{namedRegion.Name}' hasRegion={hasRegion}");
                    if (hasRegion)
                        namedRegion.Region = ClippingRegion.Read(reader);
                    ClippingRegions.Add(namedRegion);
                    ClippingRegionTrace.LogRegion("read.after-region", i, namedRegion.Name, namedRegion.Region);
                    ClippingRegionTrace.LogStream("read.after-region", reader.BaseStream, $"index={i}");
                }
                ClippingRegionTrace.LogRegions("read.memory-final", ClippingRegions);
                ClippingRegionTrace.LogStream("read.after-clipping", reader.BaseStream);
                // Only version 12 data has this extra shared name after the regions. Views are
                // already loaded at this point, so each one gets the same name.
                if (i_version == 12)
                {
                    // v12 uložil jednu globální aktivní region; použít pro všechny pohledy.
                    string shared = reader.ReadBoolean() ? reader.ReadString() : null;
                    foreach (ViewInfo view in Views)
                        view.ActiveClippingRegionName = shared;
                }
                // Data before version 14 gets each region wrapped in a union, so every loaded
                // named region holds a UnionClippingRegion afterwards, even one whose region was
                // absent.
                if (i_version < 14)
                {
                    foreach (NamedClippingRegion namedRegion in ClippingRegions)
                        WrapLegacyClippingRegion(namedRegion);
                }
            }
            // Hidden class indices exist from version 15. Older data keeps the current list.
            if (i_version >= 15)
            {
                HiddenClassIndices.Clear();
                int hiddenCount = reader.ReadInt32();
                for (int i = 0; i < hiddenCount; i++)
                    HiddenClassIndices.Add(reader.ReadInt32());
            }
        }

        /// <summary>
        /// Replaces the region with a new union that contains the old region, or with an empty
        /// union when there was none. A null entry is left alone.
        /// </summary>
        private static void WrapLegacyClippingRegion(NamedClippingRegion namedRegion)
        {
            if (namedRegion == null)
                return;
            UnionClippingRegion union = new UnionClippingRegion();
            if (namedRegion.Region != null)
                union.AddRegion(namedRegion.Region);
            namedRegion.Region = union;
        }

        /// <summary>
        /// Writes no version number. Every block is written unconditionally, so the output is only
        /// valid for Read with a version of 15 or later, where no version 12 shared name is
        /// expected.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(this.Folder ?? String.Empty);
            int viewCount = Views.Count;
            writer.Write(viewCount);
            for (int i = 0; i < viewCount; i++)
            {
                writer.Write(Views[i].Index);
                // A presence flag comes before the mode, so null and an empty mode stay distinct
                // on Read.
                writer.Write(Views[i].Mode != null);
                if (Views[i].Mode != null)
                    writer.Write(Views[i].Mode);
                writer.Write(Views[i].Sections.Count);
                foreach (SectionInfo section in Views[i].Sections)
                {
                    writer.Write(section.Id);
                    writer.Write(section.Reverse);
                }
                // An empty name is written as absent, so it reads back as null rather than as an
                // empty string.
                bool hasActiveName = !string.IsNullOrEmpty(Views[i].ActiveClippingRegionName);
                writer.Write(hasActiveName);
                if (hasActiveName)
                    writer.Write(Views[i].ActiveClippingRegionName);
            }
            // A null link is written as an empty string, which Read turns back into null.
            writer.Write(this.Link?.ToString() ?? String.Empty);
            int modeCount = Modes.Count;
            writer.Write(modeCount);
            ClippingRegionTrace.LogStream("write.before-modes", writer.BaseStream, $"count={modeCount}");
            for (int i = 0; i < modeCount; i++)
                Modes[i].Write(writer);
            ClippingRegionTrace.LogStream("write.after-modes", writer.BaseStream);
            // The source origin, target flag and id, steps, and source flag and id follow the
            // version 6 order that Read expects.
            writer.Write((int)this.SourceOrigin);
            writer.Write(this.TargetCoordinateSystemObjectId.HasValue);
            if (this.TargetCoordinateSystemObjectId.HasValue)
                writer.Write(this.TargetCoordinateSystemObjectId.Value);
            writer.Write(this.Transformations.Count);
            foreach (TransformationStep step in this.Transformations)
            {
                writer.Write((int)step.Type);
                writer.Write((int)step.Axis);
                writer.Write(step.Value);
            }
            writer.Write(this.SourceCoordinateSystemObjectId.HasValue);
            if (this.SourceCoordinateSystemObjectId.HasValue)
                writer.Write(this.SourceCoordinateSystemObjectId.Value);
            // verze 7: viditelnost mraku v modelovém prostoru
            writer.Write(this.Visible);
            // verze 8: příznak posouvání relativně k referenčnímu bodu
            writer.Write(this.MoveRelativeToReferencePoint);
            writer.Write(this.PointSize);
            writer.Write(this.MaxPointSize);
            writer.Write(this.DefaultPointSize);
            writer.Write(this.Brightness);
            writer.Write(this.Contrast);
            writer.Write(this.Transparency);
            writer.Write(this.XRayContrast);
            writer.Write(this.PropertiesAreDefined);
            // A null entry is written as an empty name with no region. It reads back as an unnamed
            // entry, which ResolveActiveClippingRegion skips.
            writer.Write(this.ClippingRegions.Count);
            ClippingRegionTrace.LogRegions("write.memory-before", ClippingRegions);
            ClippingRegionTrace.RememberWriteCoords(ClippingRegions);
            ClippingRegionTrace.LogStream("write.before-clipping", writer.BaseStream, $"count={ClippingRegions.Count}");
            int clippingIndex = 0;
            foreach (NamedClippingRegion namedRegion in this.ClippingRegions)
            {
                ClippingRegionTrace.LogRegion("write.before-region", clippingIndex, namedRegion?.Name, namedRegion?.Region);
                ClippingRegionTrace.LogRoundTrip("write.roundtrip", namedRegion?.Name, namedRegion?.Region);
                writer.Write(namedRegion?.Name ?? string.Empty);
                writer.Write(namedRegion?.Region != null);
                if (namedRegion?.Region != null)
                    namedRegion.Region.Write(writer);
                ClippingRegionTrace.LogStream("write.after-region", writer.BaseStream, $"index={clippingIndex} name='{namedRegion?.Name}'");
                clippingIndex++;
            }
            ClippingRegionTrace.LogStream("write.after-clipping", writer.BaseStream);
            // A null list is written as zero entries, so it reads back as an empty list.
            int hiddenCount = HiddenClassIndices?.Count ?? 0;
            writer.Write(hiddenCount);
            if (HiddenClassIndices != null)
            {
                foreach (int index in HiddenClassIndices)
                    writer.Write(index);
            }
        }

        // Updatuje display-only parametry z jiného datového objektu.
        public void CopyDisplaySettingsFrom(PointCloudObjectData source)
        {
            // A null source is ignored. Only the seven display values are copied. Visible,
            // PropertiesAreDefined, HiddenClassIndices and all geometry settings stay as they are.
            if (source == null) return;
            this.PointSize = source.PointSize;
            this.MaxPointSize = source.MaxPointSize;
            this.DefaultPointSize = source.DefaultPointSize;
            this.Brightness = source.Brightness;
            this.Contrast = source.Contrast;
            this.Transparency = source.Transparency;
            this.XRayContrast = source.XRayContrast;
        }

        // Zjistí souřadný systém pro mrak podle nastaveného SourceCoordinateSystemObjectId (LCS).
        // Jinak vypočítá souřadný systém z obálky a nastaveného SourceOrigin.
        public void GetSourceCoordinateSystem(Document document, RenderWrapper render,
            out Point3D origin, out Direction xAxis, out Direction yAxis, out Direction zAxis)
        {
            // Defaults to the world frame at the zero origin, which is returned whenever neither
            // an LCS nor a bounding box rule applies.
            origin = new Point3D(0, 0, 0);
            xAxis = new Direction(1, 0, 0);
            yAxis = new Direction(0, 1, 0);
            zAxis = new Direction(0, 0, 1);
            // An id that does not resolve to an LCS falls through to the bounding box rule below
            // rather than failing.
            if (SourceCoordinateSystemObjectId.HasValue && document != null)
            {
                object obj = document.GetObjectById((ObjectId)SourceCoordinateSystemObjectId.Value);
                if (obj is LCS lcs)
                {
                    origin = new Point3D(lcs.Geometry.Origin.X, lcs.Geometry.Origin.Y, lcs.Geometry.Origin.Z);
                    xAxis = new Direction(lcs.Geometry.DirectionX.X, lcs.Geometry.DirectionX.Y, lcs.Geometry.DirectionX.Z);
                    yAxis = new Direction(lcs.Geometry.DirectionY.X, lcs.Geometry.DirectionY.Y, lcs.Geometry.DirectionY.Z);
                    zAxis = new Direction(lcs.Geometry.DirectionZ.X, lcs.Geometry.DirectionZ.Y, lcs.Geometry.DirectionZ.Z);
                    // The LCS axes are returned as stored. Normalizing them is left to
                    // CalculateTransformationMatrix.
                    return;
                }
            }
            // With no origin rule the world frame is kept.
            if (SourceOrigin == BoundingBoxOrigin.None)
                return;
            // Without a render or its original box the origin stays at zero.
            if (render == null || render.OriginalBox == null)
                return;
            Box box = render.OriginalBox;
            BasePoint3D min = box.Minimum;
            BasePoint3D max = box.Maximum;
            double x, y, z;
            // Only the origin is taken from the box, and the axes stay the world axes. For
            // example, a box from (0,0,0) to (10,20,4) with CenterMinZ gives the origin (5,10,0).
            switch (SourceOrigin)
            {
                case BoundingBoxOrigin.Center:
                    x = (min.X + max.X) * 0.5; y = (min.Y + max.Y) * 0.5; z = (min.Z + max.Z) * 0.5;
                    break;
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
                // Any other enum value, including one cast from an unknown stored integer, uses
                // the box centre.
                default:
                    x = (min.X + max.X) * 0.5; y = (min.Y + max.Y) * 0.5; z = (min.Z + max.Z) * 0.5;
                    break;
            }
            origin = new Point3D(x, y, z);
        }

        // Zjistí souřadný systém pro mrak podle nastaveného TargetCoordinateSystemObjectId (LCS).
        public void GetTargetCoordinateSystem(Document document,
            out Point3D origin, out Direction xAxis, out Direction yAxis, out Direction zAxis)
        {
            // Unlike the source frame, there is no bounding box fallback. Without a resolvable LCS
            // the result is the world frame at zero.
            origin = new Point3D(0, 0, 0);
            xAxis = new Direction(1, 0, 0);
            yAxis = new Direction(0, 1, 0);
            zAxis = new Direction(0, 0, 1);
            if (TargetCoordinateSystemObjectId.HasValue && document != null)
            {
                object obj = document.GetObjectById((ObjectId)TargetCoordinateSystemObjectId.Value);
                if (obj is LCS lcs)
                {
                    origin = new Point3D(lcs.Geometry.Origin.X, lcs.Geometry.Origin.Y, lcs.Geometry.Origin.Z);
                    xAxis = new Direction(lcs.Geometry.DirectionX.X, lcs.Geometry.DirectionX.Y, lcs.Geometry.DirectionX.Z);
                    yAxis = new Direction(lcs.Geometry.DirectionY.X, lcs.Geometry.DirectionY.Y, lcs.Geometry.DirectionY.Z);
                    zAxis = new Direction(lcs.Geometry.DirectionZ.X, lcs.Geometry.DirectionZ.Y, lcs.Geometry.DirectionZ.Z);
                }
            }
        }


        // HELPERS

        // Transformace modelu bodu mraku s absolutními souřadnicemi na model bodu mraku s relativními souřadnicemi transformovanými podle nastavení objektu.
        public float[] CalculateTransformationMatrix(Document document, RenderWrapper render)
        {
            // Without a render the source frame cannot come from its box, and identity is returned
            // without applying any transformation steps.
            if (render == null)
                return Matrix.Identity4x4OpenGL();

            // source coordinate system
            Point3D inOrigin;
            Direction inXAxis, inYAxis, inZAxis;
            GetSourceCoordinateSystem(document, render, out inOrigin, out inXAxis, out inYAxis, out inZAxis);

            // target coordinate system
            Point3D outOrigin;
            Direction outXAxis, outYAxis, outZAxis;
            GetTargetCoordinateSystem(document, out outOrigin, out outXAxis, out outYAxis, out outZAxis);

            // The length unit coefficient scales only translation step values. The LCS origins,
            // the box and the reference position are used unscaled. Any exception while reading it
            // leaves 1.0.
            double factor = 1.0;
            if (document != null)
            {
                try
                {
                    factor = document.Properties.LinearUnit.CoefficientToBase;
                }
                catch
                {
                    factor = 1.0;
                }
            }

            // transform axes to unit axes
            inXAxis = Utils.NormalizeDirection(inXAxis);
            // Normalizing here means the later matrices combine pure directions, and axis lengths
            // cannot scale the cloud.
            inYAxis = Utils.NormalizeDirection(inYAxis);
            inZAxis = Utils.NormalizeDirection(inZAxis);
            outXAxis = Utils.NormalizeDirection(outXAxis);
            outYAxis = Utils.NormalizeDirection(outYAxis);
            outZAxis = Utils.NormalizeDirection(outZAxis);

            Point3D targetPoint = outOrigin;
            Direction targetXAxis = outXAxis;
            Direction targetYAxis = outYAxis;
            Direction targetZAxis = outZAxis;

            // The columns are the target axes. Rotation steps update this matrix, and translation
            // steps move along its current columns.
            Matrix dsMatrix = new Matrix(new double[,] {
                { targetXAxis.X, targetYAxis.X, targetZAxis.X },
                { targetXAxis.Y, targetYAxis.Y, targetZAxis.Y },
                { targetXAxis.Z, targetYAxis.Z, targetZAxis.Z }
            });

            // pokud posunuji bod mraku relativně, posunu cílový bod o XYZ reference point filu
            if (MoveRelativeToReferencePoint && render != null)
            {
                // The reference position is added before the transformation steps run, so later
                // rotations turn the axes but do not move this shift.
                Point3D referencePosition = render.GetReferencePosition();
                if (referencePosition != null)
                {
                    // X, Y and Z are the target axes, the columns of dsMatrix. The reference
                    // position is added component by component along them.
                    Direction X = new Direction(dsMatrix[0, 0], dsMatrix[1, 0], dsMatrix[2, 0]);
                    Direction Y = new Direction(dsMatrix[0, 1], dsMatrix[1, 1], dsMatrix[2, 1]);
                    Direction Z = new Direction(dsMatrix[0, 2], dsMatrix[1, 2], dsMatrix[2, 2]);
                    X = Utils.NormalizeDirection(X);
                    Y = Utils.NormalizeDirection(Y);
                    Z = Utils.NormalizeDirection(Z);
                    // For example, with world target axes, a target origin of (100,0,0) and a
                    // reference position of (5,6,7), the target point becomes (105,6,7).
                    targetPoint = new Point3D(targetPoint.X + X.X * referencePosition.X, targetPoint.Y + X.Y * referencePosition.X, targetPoint.Z + X.Z * referencePosition.X);
                    targetPoint = new Point3D(targetPoint.X + Y.X * referencePosition.Y, targetPoint.Y + Y.Y * referencePosition.Y, targetPoint.Z + Y.Z * referencePosition.Y);
                    targetPoint = new Point3D(targetPoint.X + Z.X * referencePosition.Z, targetPoint.Y + Z.Y * referencePosition.Z, targetPoint.Z + Z.Z * referencePosition.Z);
                }
            }

            // Aplikovat posuny objektu (dX, dY, dZ, Rx, Ry, Rz)
            foreach (TransformationStep step in Transformations)
            {
                // Rotations multiply on the right, so each one turns about the frame's current
                // axis, and the step order matters. A rotation changes only the axes, never
                // targetPoint.
                if (step.Type == TransformationType.Rotation)
                {
                    // A positive value turns the frame counter-clockwise about the axis.
                    Matrix rtMatrix = CreateRotationMatrix(step.Axis, step.Value);
                    dsMatrix = dsMatrix.Multiply(rtMatrix);
                    targetXAxis = Utils.NormalizeDirection(new Direction(dsMatrix[0, 0], dsMatrix[1, 0], dsMatrix[2, 0]));
                    targetYAxis = Utils.NormalizeDirection(new Direction(dsMatrix[0, 1], dsMatrix[1, 1], dsMatrix[2, 1]));
                    targetZAxis = Utils.NormalizeDirection(new Direction(dsMatrix[0, 2], dsMatrix[1, 2], dsMatrix[2, 2]));
                }
                else if (step.Type == TransformationType.Translation)
                {
                    // For example, a value of 10 with a factor of 0.001 moves by 0.01. After a Z
                    // rotation of 90 degrees, an X translation of 10 with a factor of 1 moves
                    // targetPoint by +10 along world Y.
                    double dist = step.Value * factor;
                    Direction axis;
                    switch (step.Axis)
                    {
                        case TransformationAxis.X:
                            axis = new Direction(dsMatrix[0, 0], dsMatrix[1, 0], dsMatrix[2, 0]);
                            break;
                        case TransformationAxis.Y:
                            axis = new Direction(dsMatrix[0, 1], dsMatrix[1, 1], dsMatrix[2, 1]);
                            break;
                        case TransformationAxis.Z:
                            axis = new Direction(dsMatrix[0, 2], dsMatrix[1, 2], dsMatrix[2, 2]);
                            break;
                        default:
                            // A translation with an axis outside X, Y and Z is skipped entirely.
                            continue;
                    }
                    axis = Utils.NormalizeDirection(axis);
                    targetPoint = new Point3D(targetPoint.X + axis.X * dist, targetPoint.Y + axis.Y * dist, targetPoint.Z + axis.Z * dist);
                }
            }

            // Transformation uložit
            outOrigin = targetPoint;
            outXAxis = targetXAxis;
            outYAxis = targetYAxis;
            outZAxis = targetZAxis;

            // The target axes as columns times the source axes as rows: each source axis is turned
            // onto the target axis of the same name. With identical frames it is the identity.
            Matrix matrix = new Matrix(new double[,] {
                { outXAxis.X, outYAxis.X, outZAxis.X },
                { outXAxis.Y, outYAxis.Y, outZAxis.Y },
                { outXAxis.Z, outYAxis.Z, outZAxis.Z }
            }).Multiply(new Matrix(new double[,] {
                { inXAxis.X, inXAxis.Y, inXAxis.Z },
                { inYAxis.X, inYAxis.Y, inYAxis.Z },
                { inZAxis.X, inZAxis.Y, inZAxis.Z }
            }));
            // The translation is outOrigin minus the rotated inOrigin, so the source origin lands
            // on the target origin. For example, with world axes on both sides, a source origin of
            // (5,10,0) and a target origin of (0,0,0), the translation is (-5,-10,0).
            Point3D prMatrix = matrix.Multiply(inOrigin);
            Point3D tMatrix = new Point3D(outOrigin.X - prMatrix.X, outOrigin.Y - prMatrix.Y, outOrigin.Z - prMatrix.Z);

            // create OpenGL transformation matrix
            double M03 = tMatrix.X;
            double M13 = tMatrix.Y;
            double M23 = tMatrix.Z;
            // The rotation and this translation are handed to the matrix's OpenGL 4x4 conversion,
            // whose float array is the result.
            return matrix.ToOpenGLMatrix4x4(M03, M13, M23);
        }
    }
}
