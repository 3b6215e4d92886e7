// The members of LiraTableImporter that the first commit lost, written from their callers in the other five parts: the
// three LIRA table readers (nodes, four-node elements, plate reinforcement As1..As4), the grid helpers they feed, the
// texts, the info and warning members, the manual merge mode, the zone selection and the zones JSON.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

public partial class LiraTableImporter
{
    public struct LayerBackgroundInfo
    {
        public int DiameterMm;
        public int StepMm;
        public double AsCm2;
        public string ShortLabel;
    }

    private struct ZoneRectSink
    {
        public float linearToleranceM;
        public List<ZoneBaseRect> result;
    }

    private struct SourceFile
    {
        public string path;
    }

    private class Element
    {
        public int Id;
        public int[] Nodes;
    }

    // LIRA plate reinforcement, cm²/m: As1 bottom X, As2 top X, As3 bottom Y, As4 top Y.
    private struct Rebar4
    {
        public double AsxBot, AsxTop, AsyBot, AsyTop;
    }

    private struct Rec
    {
        public double MinX, MaxX, MinZ, MaxZ;
        public double AsxTop, AsyTop, AsxBot, AsyBot;
    }

    // The zones list under the name the other parts read it by.
    private List<RebarZoneData> has => zones;

    // ---------- The tables: ';' (or tab) separated, decimal comma or point; rows not starting with an integer are headers.

    private static List<double[]> ReadTableRows(string path, int minColumns)
    {
        var source = new SourceFile { path = path };
        var rows = new List<double[]>();
        foreach (string line in ReadNonEmptyLines(Encoding.UTF8, ref source))
        {
            string[] fields = line.Split(';', '\t');
            // A row is dropped if it has fewer than minColumns fields or its first field is not an
            // integer.
            if (fields.Length < minColumns || !int.TryParse(fields[0].Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                continue;
            var values = new double[fields.Length];
            bool ok = true;
            for (int i = 0; i < fields.Length && ok; i++)
            {
                // A decimal comma becomes a point before parsing.
                string f = fields[i].Trim().Trim('"').Replace(',', '.');
                // Fields past minColumns are not parsed and stay 0; one bad value among the first
                // minColumns drops the whole row without a message.
                ok = i >= minColumns || double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
            }
            if (ok) rows.Add(values);
        }
        // An empty file, or one holding only headers, throws.
        if (rows.Count == 0)
            throw new Exception("Нет строк данных в таблице " + Path.GetFileName(path) + " (нужно " + minColumns + " столбцов через ';')");
        return rows;
    }

    // Nodes: NodeId;X;Y[;Z] in metres; LIRA's plan Y is the scene's Z.
    private static Dictionary<int, (double, double)> LoadNodesMetersByIdFromNodCsv(string path)
    {
        var nodes = new Dictionary<int, (double, double)>();
        foreach (double[] r in ReadTableRows(path, 3))
            nodes[(int)r[0]] = (r[1], r[2]);
        return nodes;
    }

    // Elements: ElemId;N1;N2;N3;N4.
    private static List<Element> LoadElementsCsvWith4(string path)
    {
        return ReadTableRows(path, 5).Select(r => new Element { Id = (int)r[0], Nodes = new[] { (int)r[1], (int)r[2], (int)r[3], (int)r[4] } }).ToList();
    }

    // Reinforcement: ElemId;As1;As2;As3;As4 in cm²/m; an element given twice keeps the larger values.
    private static Dictionary<int, Rebar4> LoadRebarCsvPerElem(string path)
    {
        var rebar = new Dictionary<int, Rebar4>();
        foreach (double[] r in ReadTableRows(path, 5))
        {
            var v = new Rebar4 { AsxBot = r[1], AsxTop = r[2], AsyBot = r[3], AsyTop = r[4] };
            // Per layer, not per row: 2.5;3;1;1 and then 4;1;1;1 become 4;3;1;1.
            if (rebar.TryGetValue((int)r[0], out Rebar4 old))
                v = new Rebar4 { AsxBot = Math.Max(v.AsxBot, old.AsxBot), AsxTop = Math.Max(v.AsxTop, old.AsxTop), AsyBot = Math.Max(v.AsyBot, old.AsyBot), AsyTop = Math.Max(v.AsyTop, old.AsyTop) };
            rebar[(int)r[0]] = v;
        }
        return rebar;
    }

    private class ElementBoundsCollector
    {
        public List<Element> Elements;
        public Dictionary<int, Rebar4> RebarById;
        public Dictionary<int, (double, double)> NodeCoordinatesById;
        public ConcurrentBag<Rec> BoundsResults;
        public ConcurrentBag<Vector2> CentersResults;
        public ConcurrentBag<int> IdResults;

        public void CollectRange(Tuple<int, int> range)
        {
            for (int i = range.Item1; i < range.Item2; i++)
            {
                Element e = Elements[i];
                // Skips elements with a repeated node, a node without coordinates, or no
                // reinforcement row.
                if (e.Nodes.Distinct().Count() != 4 || !e.Nodes.All(NodeCoordinatesById.ContainsKey) || !RebarById.TryGetValue(e.Id, out Rebar4 r))
                    continue;
                var xs = e.Nodes.Select(n => NodeCoordinatesById[n].Item1).ToArray();
                var zs = e.Nodes.Select(n => NodeCoordinatesById[n].Item2).ToArray();
                // The element is reduced to the axis-aligned box of its four nodes, so a skewed or
                // rotated quad covers more cells than its area.
                var rec = new Rec { MinX = xs.Min(), MaxX = xs.Max(), MinZ = zs.Min(), MaxZ = zs.Max(), AsxTop = r.AsxTop, AsyTop = r.AsyTop, AsxBot = r.AsxBot, AsyBot = r.AsyBot };
                // The centre and the Id go in together, so that the two lists keep one order.
                lock (this)
                {
                    BoundsResults.Add(rec);
                    // The centre is the mean of the four nodes, which is not always the centre of
                    // the box.
                    CentersResults.Add(new Vector2((float)xs.Average(), (float)zs.Average()));
                    IdResults.Add(e.Id);
                }
            }
        }
    }

    private class GridBuilder
    {
        public List<Rec> Bounds;
        public double CellSize, OriginX, OriginZ;
        public int GridWidth, GridHeight;
        public ConcurrentBag<Dictionary<int, (double, double, double, double)>> PartialGrids;

        public void AccumulateRange(Tuple<int, int> range)
        {
            // Each range fills its own dictionary without locking; the partial grids are merged
            // after all ranges finish.
            var partial = new Dictionary<int, (double, double, double, double)>();
            for (int i = range.Item1; i < range.Item2; i++)
            {
                Rec r = Bounds[i];
                for (int ix = 0; ix < GridWidth; ix++)
                {
                    // An element covers a cell when the cell's centre lies in its box, edges
                    // included, so a centre on a shared edge counts for both elements.
                    double x = OriginX + (ix + 0.5) * CellSize;
                    if (x < r.MinX || x > r.MaxX) continue;
                    for (int iz = 0; iz < GridHeight; iz++)
                    {
                        double z = OriginZ + (iz + 0.5) * CellSize;
                        if (z < r.MinZ || z > r.MaxZ) continue;
                        // One key per cell: with GridHeight 10, cell (2, 3) gets 23.
                        int key = ix * GridHeight + iz;
                        // The tuple order is top X, top Y, bottom X, bottom Y, unlike Rebar4;
                        // whatever reads PartialGrids must use this order.
                        var v = (r.AsxTop, r.AsyTop, r.AsxBot, r.AsyBot);
                        if (partial.TryGetValue(key, out var o))
                            v = (Math.Max(v.Item1, o.Item1), Math.Max(v.Item2, o.Item2), Math.Max(v.Item3, o.Item3), Math.Max(v.Item4, o.Item4));
                        partial[key] = v;
                    }
                }
            }
            PartialGrids.Add(partial);
        }
    }

    private class ColumnSelectors
    {
        public static readonly ColumnSelectors Shared = new ColumnSelectors();
        public double GetMinX(Rec r) => r.MinX;
        public double GetMaxX(Rec r) => r.MaxX;
        public double GetMinZ(Rec r) => r.MinZ;
        public double GetMaxZ(Rec r) => r.MaxZ;
        public bool IsNotNullText(string s) => !string.IsNullOrWhiteSpace(s);
    }

    // NaN-aware max: a cell several elements cover keeps the larger value.
    private static double MaxIgnoringNaN(double a, double b)
    {
        // The result is NaN only when both inputs are.
        if (double.IsNaN(a)) return b;
        if (double.IsNaN(b)) return a;
        return Math.Max(a, b);
    }

    // Moves the camera over CameraFocusDuration to a top-down view that frames the bounds.
    private class CameraFocusRoutine : IEnumerator
    {
        public LiraTableImporter Owner;
        public Camera TargetCamera;
        public Bounds FocusBounds;
        /// <summary>
        /// -1 means the start pose has not been taken yet; it is taken on the first MoveNext, so
        /// the camera starts from wherever it is on that frame.
        /// </summary>
        float t = -1f;
        Vector3 from, to;
        Quaternion fromRot, toRot;

        public CameraFocusRoutine(int state) { }
        public object Current => null;
        public void Reset() { }

        public bool MoveNext()
        {
            if (TargetCamera == null) return false;
            if (t < 0f)
            {
                // Half the larger plan extent, widened by the padding (never below 1). Extent 10
                // with padding 1.2 gives 12; with a 60° field of view, distance = 12 / tan 30° ≈
                // 20.8.
                float half = Mathf.Max(FocusBounds.extents.x, FocusBounds.extents.z) * Mathf.Max(1f, Owner.CameraFocusPadding);
                float distance = half / Mathf.Tan(TargetCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                from = TargetCamera.transform.position;
                fromRot = TargetCamera.transform.rotation;
                // The distance is measured from the top face of the bounds, not from their centre.
                to = FocusBounds.center + Vector3.up * (FocusBounds.extents.y + distance);
                toRot = Quaternion.Euler(90f, Owner.CameraTopDownYaw, 0f);
                t = 0f;
            }
            // A duration of zero or less jumps to the end in one step.
            t = Owner.CameraFocusDuration > 0f ? Mathf.Clamp01(t + Time.deltaTime / Owner.CameraFocusDuration) : 1f;
            TargetCamera.transform.position = Vector3.Lerp(from, to, t);
            TargetCamera.transform.rotation = Quaternion.Slerp(fromRot, toRot, t);
            // The final pose is set on the same call that returns false.
            return t < 1f;
        }
    }

    // A frame after a layer is shown, its legend takes the layer's "min-max" range.
    private class BuildRoutine : IEnumerator
    {
        public LiraTableImporter owner;
        public GameObject target;
        bool waited;

        public BuildRoutine(int state) { }
        public object Current => null;
        public void Reset() { }

        public bool MoveNext()
        {
            // The first call only yields, so the legend is read one frame later.
            if (!waited) { waited = true; return true; }
            if (target == null) return false;
            string separator = owner.Tr("DrawRange.Separator", "-");
            foreach (Transform child in target.transform)
            {
                // A name must split into exactly two invariant numbers, as "0.5-3.2"; with "-" as
                // separator a negative minimum gives three parts and is skipped. Each matching
                // child updates the legend, so the last one wins.
                string[] parts = child.name.Split(separator);
                if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float min)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float max))
                    owner.UpdateLegendLabels(min, max);
            }
            return false;
        }
    }

    // ---------- Texts

    private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
    {
        { "ZoneReader.EnterDiametersNumber", "Введите диаметры и шаги группы {0}." },
        { "ZoneReader.EnterDiametersForGroup", "Введите диаметры для группы {0}." },
        { "ZoneReader.EnterStepsForGroup", "Введите шаги для группы {0}." },
        { "ZoneReader.NoValidDiameters", "Нет допустимых диаметров в группе {0}." },
        { "ZoneReader.NoValidSteps", "Нет допустимых шагов в группе {0}." },
        { "ZoneReader.NoValidOptions", "Нет допустимых сочетаний диаметр/шаг." },
        { "ZoneReader.ErrorNoGrid", "Сначала импортируйте таблицы LIRA." },
        { "ZoneReader.EnterCutLengths", "Введите длины нарезки." },
        { "ZoneReader.AllowedOptions", "Допустимых вариантов: {0}: " },
        { "ZoneReader.Overlaps", "Шаг={0} м, макс. ширина As1..As4={1}/{2}/{3}/{4} мм, перекрытие={5}%, разрыв={6} мм, длина={7}..{8} мм, мин. ячеек={9}, зазор слияния={10} мм, смещение центров={11} мм, перекрытие соседей={12}%" },
        { "ZoneReader.Rule1", "Угол X=" },
        { "ZoneReader.Rule1YAngle", "°, угол Y=" },
        { "ZoneReader.Rule1Suffix", "°" },
        { "ZoneReader.MeshAmbiguity", "Зон с недостаточным As: {0}" },
        { "ZoneReader.MeshAmbiguitySuffix", "." },
        { "ZoneReader.MeshAmbiguityLog", "Зон с недостаточным As: {0}" },
        { "ZoneReader.NoZones", "Зоны не построены." },
        { "ZoneReader.TableApproximationZones", "Зон с замечаниями: {0} из {1}." },
        { "ZoneReader.Generated", "Построено зон: {0}" },
        { "ZoneExport.NoZonesCannotSave", "Нет зон: сохранять нечего." },
        { "ZoneExportLog.NoZonesToExport", "Нет зон для экспорта." },
        { "ZoneExport.SaveCancelledByUser", "Сохранение отменено." },
        { "ZoneExport.ZonesSaveFailed", "Не удалось сохранить зоны: " },
        { "ZoneExportLog.ZonesSavedSize", "Зоны сохранены: {0} ({1} байт)" },
        { "ZoneExportLog.SaveZonesJsonButtonClickFailed", "Ошибка сохранения JSON: " },
    };

    private string Tr(string key, string fallback = null)
    {
        // An unknown key gives the fallback, or else the key itself.
        return Texts.TryGetValue(key, out string text) ? text : fallback ?? key;
    }

    private void LogMessage(string message)
    {
        // Plain messages are logged only with DebugVerbose; warnings always are.
        if (DebugVerbose) Debug.Log(message, this);
    }

    private void LogWarningMessage(string message)
    {
        Debug.LogWarning(message, this);
    }

    private void UpdateLoadInfo(string text)
    {
        statusText = text;
        UpdateInfoText();
    }

    private void ShowLoadWarning(string text)
    {
        AddWarning(text, true);
    }

    private void SetDiagramVisible(bool visible)
    {
        if (zoneDiagramRoot != null) zoneDiagramRoot.SetActive(visible);
    }

    private string BuildZoneInfoText(RebarZoneData z)
    {
        var b = new StringBuilder();
        b.AppendLine("Зона " + z.Id + " (" + z.Layer + ", " + z.Direction + ")");
        b.AppendLine(string.Format(CultureInfo.InvariantCulture, "As треб.: {0:0.##} см²/м, As факт.: {1:0.##} см²/м", z.AsRequiredMax, z.AsProvided));
        // A diameter of 0 means nothing was selected.
        b.AppendLine(z.SelectedDiameterMm > 0 ? string.Format("Ø{0} шаг {1} мм", z.SelectedDiameterMm, z.SelectedStepMm) : "Арматура не подобрана");
        b.AppendLine(string.Format("Размер: {0} x {1} мм, анкеровка 2x{2} мм, стержень {3} мм", z.BaseZoneLengthMm, z.BaseZoneWidthMm, z.AnchorageLengthOneSideMm, z.FullBarLengthAfterCutMm));
        if (HasIssue(z)) b.AppendLine(BuildErrorDetail(z));
        return b.ToString().TrimEnd();
    }

    // ---------- Zone selection and the manual merge mode

    public void OnZoneClicked(ZoneView view)
    {
        if (view == null || view.Data == null) return;
        // Outside merge mode a click just moves the single selection.
        if (!isHighlightActive)
        {
            if (selectedZone != null) selectedZone.SetSelected(false);
            selectedZone = view;
            view.SetSelected(true);
            UpdateInfoText();
            return;
        }

        // The first click in merge mode, or a click on the same zone again, picks the first zone
        // and restarts the auto-close deadline.
        if (highlightedZone == null || highlightedZone == view)
        {
            highlightedZone = view;
            view.SetSelected(true);
            autoCloseDeadline = Time.unscaledTime + TenthStepFactor;
            return;
        }

        RebarZoneData first = highlightedZone.Data, second = view.Data;
        if (first.Layer != second.Layer)
        {
            Debug.LogWarning("Зоны из разных слоёв не объединяются.", this);
            return;
        }

        bool alongX = first.Layer == LiraZoneLayer.BottomX || first.Layer == LiraZoneLayer.TopX;
        LayerBackgroundInfo background = first.Layer == LiraZoneLayer.BottomX ? BuildBackgroundInfo(BgBottomXDiameterDropdown, BgBottomXStepDropdown)
            : first.Layer == LiraZoneLayer.TopX ? BuildBackgroundInfo(BgTopXDiameterDropdown, BgTopXStepDropdown)
            : first.Layer == LiraZoneLayer.BottomY ? BuildBackgroundInfo(BgBottomYDiameterDropdown, BgBottomYStepDropdown)
            : BuildBackgroundInfo(BgTopYDiameterDropdown, BgTopYStepDropdown);
        // With no cut-length input, an empty string is parsed.
        RebarZoneData merged = MergeZones(first, second, alongX, (int)first.Layer, first.Center.y, background,
            ParseDiameterList(ZoneCutLengthsInput != null ? ZoneCutLengthsInput.text : ""));
        // The merged zone keeps the first zone's Id; the second Id survives only in Source.
        merged.Id = first.Id;
        merged.Source = manualMergeTagPrefix + first.Id + "+" + second.Id;
        ValidateRebarSelection(merged, merged.Source);
        merged.LabelShort = BuildZoneLabel(merged);

        // The parent is read before both views are destroyed.
        Transform parent = view.transform.parent;
        // Replacing first in place before removing second keeps the merged zone at first's
        // position in the list.
        zones[zones.IndexOf(first)] = merged;
        zones.Remove(second);
        foreach (ZoneView old in new[] { highlightedZone, view })
        {
            DestroyIfExists(old.LabelRoot);
            DestroyIfExists(old.gameObject);
        }
        CreateZoneObject(parent, merged);
        Debug.Log("Зоны объединены: " + merged.Source, this);
        // One merge ends merge mode.
        CancelManualMergeSelectionMode(false);
        UpdateInfoText();
    }

    // Clears the selection and the highlight.
    private void ClearSelection(bool notify)
    {
        if (selectedZone != null) selectedZone.SetSelected(false);
        if (highlightedZone != null) highlightedZone.SetSelected(false);
        selectedZone = null;
        highlightedZone = null;
        if (notify) UpdateInfoText();
    }

    // Shows the merge mode's hint popup.
    private void bza()
    {
        // The popup is created once and then reused.
        if (infoPopup == null)
        {
            infoPopup = new GameObject("MergeHint");
            infoPopup.transform.SetParent(transform, false);
            infoPopupText = infoPopup.AddComponent<TextMeshProUGUI>();
        }
        infoPopup.SetActive(true);
    }

    private void bzb(string text)
    {
        if (infoPopupText != null) infoPopupText.text = text;
    }

    private void UpdateCoveredAreaHintText()
    {
        // Rounded up and never below zero, so 0.2 s left shows as 1.
        int seconds = Mathf.CeilToInt(Mathf.Max(0f, autoCloseDeadline - Time.unscaledTime));
        bzb(highlightedZone == null
            ? Localization.StringTable.daz() + " (" + seconds + " c)"
            : string.Format(CultureInfo.InvariantCulture, "Выбрана {0}: {1:0.##} м². Выберите вторую зону того же слоя ({2} c).",
                highlightedZone.Data.Id, highlightedZone.Data.AreaMeters2, seconds));
    }

    private void CancelManualMergeSelectionMode(bool notify)
    {
        // Kept so the close is logged only when the mode was actually on.
        bool wasActive = isHighlightActive;
        isHighlightActive = false;
        ClearSelection(false);
        if (infoPopup != null) infoPopup.SetActive(false);
        if (notify && wasActive) Debug.Log("Режим объединения зон закрыт.", this);
    }

    // ---------- The zones JSON that SmartRebar reads (RebarZonesDocument): Layers[] As1..As4, each with its Zones[].

    private string BuildZonesJsonFileName()
    {
        return ZonesJsonDefaultFileName;
    }

    // No dialog here: the path typed into LastSavedZonesJsonPath, or the setting FEMNET_SAVE_PATH, is the one chosen.
    private bool ResolveSaveTargetFile(string defaultName, out string path, out bool canceled)
    {
        // A path remembered from the last save wins over FEMNET_SAVE_PATH.
        path = !string.IsNullOrWhiteSpace(LastSavedZonesJsonPath) ? LastSavedZonesJsonPath : Environment.GetEnvironmentVariable("FEMNET_SAVE_PATH");
        canceled = false;
        // canceled is always false here; false is returned only when no path is set.
        return !string.IsNullOrWhiteSpace(path);
    }

    private string ResolveExportTargetPath(string path, string defaultName, bool special)
    {
        if (!special)
        {
            // With no path chosen, this throws unless the persistentDataPath fallback is on.
            if (!ZonesJsonFallbackToPersistentDataPath) throw new Exception("Не выбран файл для сохранения.");
            return Path.Combine(Application.persistentDataPath, defaultName);
        }
        // A folder gets the default file name, and ".json" is appended if missing: "out" becomes
        // "out.json".
        if (Directory.Exists(path)) path = Path.Combine(path, defaultName);
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) path += ".json";
        return path;
    }

    private static readonly LiraZoneLayer[] JsonLayers = { LiraZoneLayer.BottomX, LiraZoneLayer.TopX, LiraZoneLayer.BottomY, LiraZoneLayer.TopY };

    private string WriteZonesJson(string path)
    {
        // The names As1..As4 follow JsonLayers' order; reordering that array relabels the layers
        // in the file.
        var layers = JsonLayers.Select((layer, i) => new
        {
            Layer = "As" + (i + 1),
            ModelLayerName = layer.ToString(),
            ModelLayerIndex = i + 1,
            AngleDeg = GetLayerAngle(layer),
            Zones = zones.Where(z => z.Layer == layer).Select(z => new
            {
                z.Id,
                z.AngleDeg,
                z.SelectedDiameterMm,
                z.SelectedStepMm,
                Status = z.Status.ToString(),
                z.AsRequiredMax,
                z.AsProvided,
                z.BaseZoneLengthMm,
                z.BaseZoneWidthMm,
                z.FullBarLengthAfterCutMm,
                Contour = new
                {
                    CornersXZ = new[] { (z.MainMin, z.PerpMin), (z.MainMin, z.PerpMax), (z.MainMax, z.PerpMax), (z.MainMax, z.PerpMin) }
                        .Select(c => z.MainAxis * c.Item1 + z.PerpAxis * c.Item2)
                        .Select(p => new { X = Math.Round((double)p.x, 4), Z = Math.Round((double)p.y, 4) }).ToArray()
                }
            }).ToArray()
        }).ToArray();

        // GetFullPath lets a bare file name resolve to the working folder; creating a folder that
        // exists does nothing.
        string dir = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(dir);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(path, JsonConvert.SerializeObject(new { Layers = layers }, ZonesJsonPrettyPrint ? Formatting.Indented : Formatting.None), new UTF8Encoding(false));
        // Remembered, so ResolveSaveTargetFile picks this same file on the next save.
        LastSavedZonesJsonPath = path;
        return path;
    }
}
