/*
 * Writes clipping-region diagnostics to one log file in the temp folder, and every write to that
 * file is gated by a registry flag that is read again on each check. Save and load paths record
 * tagged coordinate lines (COORDS_BEFORE_SAVE, COORDS_WRITE, COORDS_READ).
 * CompareReadWithLastWrite later scans the same file for the last tagged lines to judge whether
 * coordinates survived the trip. LogRoundTrip checks a binary write and read of a box region in
 * memory. All appends share the Sync lock, so lines from different threads of this process don't
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>Diagnostics for clipping-region transport, enabled by a registry flag.</summary>
    internal static class ClippingRegionTrace
    {
        /// <summary>
        /// The registry value is read as a DWORD, where nonzero enables, or as the string "1" or
        /// "true".
        /// </summary>
        private const string ValueName = "ClipRegionTrace";
        private const string RegistryKeyPath = @"SOFTWARE\welbeTor\Applications\PointCloud";
        /// <summary>
        /// This path is also checked so the flag can be set under the 32-bit registry view; either
        /// key enabling the value turns tracing on.
        /// </summary>
        private const string RegistryKeyPathWow6432 = @"SOFTWARE\WOW6432Node\welbeTor\Applications\PointCloud";

        public static bool IsEnabled
        {
            // There is no caching: each access opens the registry again, so the flag can be
            // toggled while the application runs. The WOW6432Node path is consulted only when the
            // first key yields false.
            get { return ReadRegistryFlag(RegistryKeyPath) || ReadRegistryFlag(RegistryKeyPathWow6432); }
        }

        /// <summary>
        /// Guards each file append and the whole read-then-append sequence in
        /// CompareReadWithLastWrite, within this process only.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// The file has a fixed name in the user's temp folder and is only ever appended to. Lines
        /// from earlier sessions therefore remain and are still searched by FindLastCoordsLine.
        /// </summary>
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "welbetor-pointcloud-clip-trace.log");

        public static void BeginSession(string operation)
        {
            if (!IsEnabled)
                return;
            lock (Sync)
            {
                // Starts with a blank line and an ISO 8601 round-trip timestamp, so separate
                // sessions stand apart in the shared file.
                File.AppendAllText(LogPath,
                    Environment.NewLine + "=== Clip trace " + operation + " " + DateTime.Now.ToString("O") + Environment.NewLine);
            }
        }

        public static void Log(string stage, string message)
        {
            if (!IsEnabled)
                return;
            // Built outside the lock. The timestamp has time of day with milliseconds but no date,
            // so BeginSession headers are the only dated lines.
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [" + stage + "] " + message;
            lock (Sync)
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }

        public static void LogStream(string stage, Stream stream, string note = null)
        {
            // Only the stream's Position is recorded, or -1 for a null stream; a non-empty note is
            // added in parentheses.
            string suffix = string.IsNullOrEmpty(note) ? string.Empty : " (" + note + ")";
            Log(stage, "stream.Position=" + (stream != null ? stream.Position : -1L) + suffix);
        }

        public static void LogRegions(string stage, IEnumerable<NamedClippingRegion> regions, string note = null)
        {
            if (regions == null)
            {
                Log(stage, "regions=null");
                return;
            }
            // The index also counts null entries, so each logged index equals the item's position
            // in the sequence.
            int i = 0;
            foreach (NamedClippingRegion nr in regions)
            {
                if (nr == null)
                {
                    Log(stage, "[" + i + "] <null>");
                    i++;
                    continue;
                }
                LogRegion(stage, i, nr.Name, nr.Region, note);
                i++;
            }
            // "regions=empty" is logged only when the enumeration produced no items at all; a list
            // of nulls logs each null instead.
            if (i == 0)
                Log(stage, "regions=empty");
        }

        public static void LogRegion(string stage, int index, string name, ClippingRegion region, string note = null)
        {
            string suffix = string.IsNullOrEmpty(note) ? string.Empty : " note=" + note;
            // Only bounding boxes have their corners logged, with six decimals in the invariant
            // culture so the output doesn't depend on the user's locale. Any other region type
            // logs just its type name, or "<null>".
            BoundingBoxClippingRegion bb = region as BoundingBoxClippingRegion;
            if (bb != null)
            {
                Log(stage,
                    "[" + index + "] name='" + name + "' type=BoundingBox " +
                    "min=(" + bb.Minimum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                    bb.Minimum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                    bb.Minimum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                    "max=(" + bb.Maximum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                    bb.Maximum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                    bb.Maximum.Z.ToString("F6", CultureInfo.InvariantCulture) + ")" + suffix);
            }
            else
            {
                Log(stage,
                    "[" + index + "] name='" + name + "' type=" + (region != null ? region.TypeName() : "<null>") + suffix);
            }
        }

        /// <summary>Write → read binary round-trip comparison (precision / layout check).</summary>
        public static void LogRoundTrip(string stage, string name, ClippingRegion region)
        {
            BoundingBoxClippingRegion src = region as BoundingBoxClippingRegion;
            // Only box regions are round-tripped; other types return without logging anything.
            if (src == null)
                return;
            try
            {
                Log(stage,
                    "name='" + name + "' csharp-float-rt " +
                    "src=(" + src.Minimum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                    src.Minimum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                    src.Minimum.Z.ToString("F6", CultureInfo.InvariantCulture) + ")");

                // Disposing the writer also disposes the memory stream, so the read-back below has
                // to stay inside this using block.
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    region.Write(w);
                    // Flushing pushes every written byte into the memory stream before its length
                    // is checked and it is read back.
                    w.Flush();
                    ms.Position = 0;
                    // 28 bytes is one 4-byte int plus six 4-byte floats. The dump logs bytes 0–3
                    // as "kind" and each following 4-byte slice as f0 to f5, so f5 comes from
                    // bytes 24–27. Shorter output skips the dump but is still read back.
                    if (IsEnabled && ms.Length >= 28)
                    {
                        byte[] raw = ms.ToArray();
                        int kind = BitConverter.ToInt32(raw, 0);
                        Log(stage,
                            "name='" + name + "' stream kind=" + kind + " " +
                            "f0=" + BitConverter.ToSingle(raw, 4).ToString("F6", CultureInfo.InvariantCulture) + " " +
                            "f1=" + BitConverter.ToSingle(raw, 8).ToString("F6", CultureInfo.InvariantCulture) + " " +
                            "f2=" + BitConverter.ToSingle(raw, 12).ToString("F6", CultureInfo.InvariantCulture) + " " +
                            "f3=" + BitConverter.ToSingle(raw, 16).ToString("F6", CultureInfo.InvariantCulture) + " " +
                            "f4=" + BitConverter.ToSingle(raw, 20).ToString("F6", CultureInfo.InvariantCulture) + " " +
                            "f5=" + BitConverter.ToSingle(raw, 24).ToString("F6", CultureInfo.InvariantCulture));
                        // Rewinds so ClippingRegion.Read starts at byte 0, where Write began.
                        ms.Position = 0;
                    }
                    ClippingRegion read = ClippingRegion.Read(new BinaryReader(ms));
                    BoundingBoxClippingRegion rt = read as BoundingBoxClippingRegion;
                    // A read that yields another type or null counts as a failed round trip and
                    // returns before any comparison.
                    if (rt == null)
                    {
                        Log(stage, "name='" + name + "' roundtrip failed: type=" + (read != null ? read.TypeName() : "<null>"));
                        return;
                    }
                    // Each of the six coordinates must match within AlmostEqual's absolute 0.0001.
                    // For example, 1.00005 against 1.0 passes, while 1.0002 against 1.0 logs
                    // MISMATCH.
                    bool ok =
                        AlmostEqual(src.Minimum.X, rt.Minimum.X) &&
                        AlmostEqual(src.Minimum.Y, rt.Minimum.Y) &&
                        AlmostEqual(src.Minimum.Z, rt.Minimum.Z) &&
                        AlmostEqual(src.Maximum.X, rt.Maximum.X) &&
                        AlmostEqual(src.Maximum.Y, rt.Maximum.Y) &&
                        AlmostEqual(src.Maximum.Z, rt.Maximum.Z);
                    Log(stage,
                        "name='" + name + "' roundtrip=" + (ok ? "OK" : "MISMATCH") + " " +
                        "src min=(" + src.Minimum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        src.Minimum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        src.Minimum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                        "src max=(" + src.Maximum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        src.Maximum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        src.Maximum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                        "rt min=(" + rt.Minimum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        rt.Minimum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        rt.Minimum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                        "rt max=(" + rt.Maximum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        rt.Maximum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        rt.Maximum.Z.ToString("F6", CultureInfo.InvariantCulture) + ")");
                }
            }
            catch (Exception ex)
            {
                // An exception from writing, reading or formatting is logged with its message and
                // not rethrown, so tracing can't interrupt the caller.
                Log(stage, "name='" + name + "' roundtrip error: " + ex.Message);
            }
        }

        public static void LogApply(string stage, string regionName, ClippingRegion region, float[] modelMatrix)
        {
            LogRegion(stage, 0, regionName, region, "before-apply");
            // At least 16 entries are needed because elements 12 to 14 are read as the translation
            // of a column-major 4x4 matrix, the layout Matrix.ToOpenGLMatrix4x4 produces. Elements
            // 0 to 2 are its first column.
            if (modelMatrix == null || modelMatrix.Length < 16)
            {
                Log(stage, "modelMatrix=<null or invalid>");
                return;
            }
            Log(stage,
                "modelMatrix translation=(" +
                modelMatrix[12].ToString("F6", CultureInfo.InvariantCulture) + "," +
                modelMatrix[13].ToString("F6", CultureInfo.InvariantCulture) + "," +
                modelMatrix[14].ToString("F6", CultureInfo.InvariantCulture) + ") " +
                "col0=(" +
                modelMatrix[0].ToString("F6", CultureInfo.InvariantCulture) + "," +
                modelMatrix[1].ToString("F6", CultureInfo.InvariantCulture) + "," +
                modelMatrix[2].ToString("F6", CultureInfo.InvariantCulture) + ")");
        }

        public static void LogMatrixDelta(string stage, float[] calculatedMatrix, float[] renderMatrix)
        {
            // Both arrays must have 16 elements; otherwise only a placeholder line is written.
            if (calculatedMatrix == null || calculatedMatrix.Length < 16 || renderMatrix == null || renderMatrix.Length < 16)
            {
                Log(stage, "matrixDelta=<missing matrix>");
                return;
            }
            float maxDelta = 0f;
            // Keeps the largest absolute difference over all 16 elements. For example, if only
            // element 12 differs, 5.0 against 5.25, the logged max is 0.250000.
            for (int i = 0; i < 16; i++)
                maxDelta = Math.Max(maxDelta, Math.Abs(calculatedMatrix[i] - renderMatrix[i]));
            Log(stage,
                "matrixDelta max=" + maxDelta.ToString("F6", CultureInfo.InvariantCulture) + " " +
                "calcT=(" +
                calculatedMatrix[12].ToString("F6", CultureInfo.InvariantCulture) + "," +
                calculatedMatrix[13].ToString("F6", CultureInfo.InvariantCulture) + "," +
                calculatedMatrix[14].ToString("F6", CultureInfo.InvariantCulture) + ") " +
                "renderT=(" +
                renderMatrix[12].ToString("F6", CultureInfo.InvariantCulture) + "," +
                renderMatrix[13].ToString("F6", CultureInfo.InvariantCulture) + "," +
                renderMatrix[14].ToString("F6", CultureInfo.InvariantCulture) + ")");
        }

        public static void LogWorldBounds(string stage, BoundingBoxClippingRegion box, float[] modelMatrix)
        {
            if (box == null)
            {
                Log(stage, "globalBounds=<null>");
                return;
            }
            Log(stage,
                "global min=(" +
                box.Minimum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Minimum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Minimum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                "max=(" +
                box.Maximum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Maximum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Maximum.Z.ToString("F6", CultureInfo.InvariantCulture) + ")");
            // Logs the same box coordinates a second time under the "qbitec-world" label, tagged
            // passthrough because the values are written unchanged.
            Log(stage,
                "qbitec-world min=(" +
                box.Minimum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Minimum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Minimum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                "max=(" +
                box.Maximum.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Maximum.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                box.Maximum.Z.ToString("F6", CultureInfo.InvariantCulture) + ") (passthrough)");
        }

        public static void LogRenderBounds(string stage, RenderWrapper render)
        {
            if (render == null)
            {
                Log(stage, "renderBounds render=null");
                return;
            }
            // Each box is read in its own try block, so an exception from OriginalBox still lets
            // TransformedBox be logged.
            try
            {
                Box original = render.OriginalBox;
                if (original != null)
                {
                    BasePoint3D minO = original.Minimum;
                    BasePoint3D maxO = original.Maximum;
                    Log(stage,
                        "originalBox min=(" +
                        minO.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        minO.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        minO.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                        "max=(" +
                        maxO.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        maxO.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        maxO.Z.ToString("F6", CultureInfo.InvariantCulture) + ")");
                }
                else
                {
                    Log(stage, "originalBox=<null>");
                }
            }
            catch (Exception ex)
            {
                Log(stage, "originalBox error=" + ex.Message);
            }
            try
            {
                Box transformed = render.TransformedBox;
                if (transformed != null)
                {
                    BasePoint3D minT = transformed.Minimum;
                    BasePoint3D maxT = transformed.Maximum;
                    Log(stage,
                        "transformedBox min=(" +
                        minT.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        minT.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        minT.Z.ToString("F6", CultureInfo.InvariantCulture) + ") " +
                        "max=(" +
                        maxT.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        maxT.Y.ToString("F6", CultureInfo.InvariantCulture) + "," +
                        maxT.Z.ToString("F6", CultureInfo.InvariantCulture) + ")");
                }
                else
                {
                    Log(stage, "transformedBox=<null>");
                }
            }
            catch (Exception ex)
            {
                Log(stage, "transformedBox error=" + ex.Message);
            }
        }

        public static void RememberBeforeSaveCoords(IEnumerable<NamedClippingRegion> regions)
        {
            // This tag string must match exactly the one CompareReadWithLastWrite searches for.
            RememberCoords("COORDS_BEFORE_SAVE", regions);
        }

        public static void RememberWriteCoords(IEnumerable<NamedClippingRegion> regions)
        {
            // This tag is the one the read-vs-write comparison looks up, so renaming it on one
            // side alone breaks that comparison.
            RememberCoords("COORDS_WRITE", regions);
        }

        private static void RememberCoords(string tag, IEnumerable<NamedClippingRegion> regions)
        {
            // Returns before any formatting when tracing is off; a null region list writes
            // nothing.
            if (!IsEnabled)
                return;
            string line = FormatCoordsPayload(tag, regions);
            if (line == null)
                return;
            lock (Sync)
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }

        public static void CompareReadWithLastWrite(IEnumerable<NamedClippingRegion> regions)
        {
            if (!IsEnabled)
                return;
            // The read line is appended first. Its COORDS_READ tag is never searched below, so it
            // can't be mistaken for a write or before-save line.
            string readLine = FormatCoordsPayload("COORDS_READ", regions);
            if (readLine == null)
                return;
            // The lock covers the append, the file scans and the result lines, so no other trace
            // line from this process lands between the comparison header and its echoed lines.
            lock (Sync)
            {
                File.AppendAllText(LogPath, readLine + Environment.NewLine);
                // The log is never truncated, so if nothing was saved in this session the last
                // matching line may come from an earlier session or process.
                string writeLine = FindLastCoordsLine("COORDS_WRITE");
                string beforeSaveLine = FindLastCoordsLine("COORDS_BEFORE_SAVE");
                // The comparison is skipped with a hint line only when neither tagged line exists.
                if (string.IsNullOrEmpty(writeLine) && string.IsNullOrEmpty(beforeSaveLine))
                {
                    File.AppendAllText(LogPath,
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [compare] no prior SAVE/WRITE coords in log — save document in same run before reload" + Environment.NewLine);
                    return;
                }
                // When only a before-save line exists, writeLine is null and CoordsEqual returns
                // false, so this entry reads MISMATCH while the before-save comparison still runs.
                string cmp = CoordsEqual(readLine, writeLine) ? "MATCH" : "MISMATCH";
                File.AppendAllText(LogPath,
                    "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [compare.read-vs-write] " + cmp + Environment.NewLine);
                File.AppendAllText(LogPath, "  read:   " + readLine + Environment.NewLine);
                // The echoed lines keep their original "[COORDS_WRITE]" or "[COORDS_BEFORE_SAVE]"
                // tags, so later scans may find these echoes. NormalizeCoordsLine drops everything
                // before "min=(", so an echo compares the same as the line it copies.
                if (!string.IsNullOrEmpty(writeLine))
                    File.AppendAllText(LogPath, "  write:  " + writeLine + Environment.NewLine);
                if (!string.IsNullOrEmpty(beforeSaveLine))
                {
                    string cmpSave = CoordsEqual(readLine, beforeSaveLine) ? "MATCH" : "MISMATCH";
                    File.AppendAllText(LogPath,
                        "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [compare.read-vs-before-save] " + cmpSave + Environment.NewLine);
                    File.AppendAllText(LogPath, "  before-save: " + beforeSaveLine + Environment.NewLine);
                }
            }
        }

        private static string FormatCoordsPayload(string tag, IEnumerable<NamedClippingRegion> regions)
        {
            if (regions == null)
                return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [" + tag + "]");
            // i counts every entry, including nulls and non-box regions, so the bracketed indices
            // stay positional even though only boxes are written.
            int i = 0;
            foreach (NamedClippingRegion nr in regions)
            {
                // The null-conditional lets null entries fall through as non-boxes instead of
                // throwing.
                BoundingBoxClippingRegion bb = nr?.Region as BoundingBoxClippingRegion;
                if (bb != null)
                {
                    // Six decimals in the invariant culture make these strings the basis of the
                    // comparison: differences smaller than half a millionth vanish in rounding.
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                        " [{0}] name='{1}' min=({2:F6},{3:F6},{4:F6}) max=({5:F6},{6:F6},{7:F6})",
                        i,
                        nr.Name,
                        bb.Minimum.X, bb.Minimum.Y, bb.Minimum.Z,
                        bb.Maximum.X, bb.Maximum.Y, bb.Maximum.Z);
                }
                i++;
            }
            // A list holding only non-box regions leaves just the timestamp and tag, without
            // "regions=empty".
            if (i == 0)
                sb.Append(" regions=empty");
            return sb.ToString();
        }

        private static string FindLastCoordsLine(string tag)
        {
            if (!File.Exists(LogPath))
                return null;
            string last = null;
            // Reads every line and keeps the last match, so the most recent occurrence of the
            // bracketed tag wins; matching is an ordinal substring test.
            foreach (string line in File.ReadLines(LogPath))
            {
                if (line.IndexOf("[" + tag + "]", StringComparison.Ordinal) >= 0)
                    last = line;
            }
            return last;
        }

        private static bool CoordsEqual(string readLine, string writeLine)
        {
            // A missing line on either side never counts as equal.
            if (string.IsNullOrEmpty(readLine) || string.IsNullOrEmpty(writeLine))
                return false;
            return string.Equals(
                NormalizeCoordsLine(readLine),
                NormalizeCoordsLine(writeLine),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Drops the timestamp, tag, index and name before the first "min=(" so only coordinates
        /// are compared; a line without boxes keeps only what follows its tag. Names after the
        /// first region still take part in the comparison.
        /// </summary>
        private static string NormalizeCoordsLine(string line)
        {
            // For example, "[10:00:00.000] [COORDS_WRITE] [0] name='A' min=(1.000000,…" is
            // compared from "min=(1.000000,…", and "[10:00:00.000] [COORDS_READ] regions=empty" is
            // compared as " regions=empty".
            int idx = line.IndexOf("min=(", StringComparison.Ordinal);
            if (idx < 0)
                return line.Substring(line.LastIndexOf(']') + 1);
            return line.Substring(idx);
        }

        private static bool ReadRegistryFlag(string subKeyPath)
        {
            try
            {
                // Opens the key read-only under LocalMachine; a missing key or value yields false,
                // and any exception is caught below and also yields false.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyPath, false))
                {
                    if (key == null)
                        return false;
                    object v = key.GetValue(ValueName);
                    if (v == null)
                        return false;
                    // A DWORD value arrives as an int, and nonzero enables. A string enables only
                    // for "1" or, ignoring case, "true"; any other value type returns false.
                    if (v is int)
                        return (int)v != 0;
                    string s = v as string;
                    if (s != null)
                        return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // no registry
            }
            return false;
        }

        private static bool AlmostEqual(float a, float b)
        {
            // The tolerance is absolute, not relative: large coordinates get the same 0.0001 bound
            // as small ones.
            return Math.Abs(a - b) <= 0.0001f;
        }
    }
}
