using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.UI;
#if UNITY_EDITOR
using UnityEditor;
#endif

public partial class LiraTableImporter : MonoBehaviour, IImportSource
{
    static System.Type FindTypeByName(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return null;
        foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies()) {
            if (assembly == null) continue;
            System.Type directType = assembly.GetType(typeName, false);
            if (directType != null) return directType;
            try {
                System.Type[] types = assembly.GetTypes();
                foreach (System.Type type in types) {
                    if (type == null) continue;
                    if (!string.Equals(type.Name, typeName, System.StringComparison.Ordinal)) continue;
                    return type;
                }
            } catch (System.Reflection.ReflectionTypeLoadException loadException) {
                System.Type[] loadedTypes = loadException.Types;
                if (loadedTypes == null) continue;
                for (int index = 0; index < loadedTypes.Length; index++) {
                    System.Type candidate = loadedTypes[index];
                    if (candidate == null) continue;
                    if (!string.Equals(candidate.Name, typeName, System.StringComparison.Ordinal)) continue;
                    return candidate;
                }
            }
        }
        return null;
    }

    private void ComputeTotals(double summaryValue)
    {
        int cellCount;
        double gridArea;
        CountGridCells(out cellCount, out gridArea);
        double zonesWeight = ComputeTotalWeight();
        LayerBackgroundInfo topX = BuildBackgroundInfo(BgTopXDiameterDropdown, BgTopXStepDropdown);
        LayerBackgroundInfo topY = BuildBackgroundInfo(BgTopYDiameterDropdown, BgTopYStepDropdown);
        LayerBackgroundInfo bottomX = BuildBackgroundInfo(BgBottomXDiameterDropdown, BgBottomXStepDropdown);
        LayerBackgroundInfo bottomY = BuildBackgroundInfo(BgBottomYDiameterDropdown, BgBottomYStepDropdown);
        double backgroundWeight = ComputeBackgroundWeightTotal(gridArea, topX, topY, bottomX, bottomY);
        double totalWeight = zonesWeight + backgroundWeight;
        double weightPerArea = gridArea > 1e-9 ? totalWeight / gridArea : 0d;
        double bottomXWeight = ComputeLayerWeight(LiraZoneLayer.BottomX) + ComputeLayerBackgroundWeight(gridArea, bottomX);
        double topXWeight = ComputeLayerWeight(LiraZoneLayer.TopX) + ComputeLayerBackgroundWeight(gridArea, topX);
        double bottomYWeight = ComputeLayerWeight(LiraZoneLayer.BottomY) + ComputeLayerBackgroundWeight(gridArea, bottomY);
        double topYWeight = ComputeLayerWeight(LiraZoneLayer.TopY) + ComputeLayerBackgroundWeight(gridArea, topY);
        int activeZoneCount = zones.Count(IsZoneActive);
        BuildSummary(summaryValue, cellCount, gridArea, zonesWeight, backgroundWeight, bottomXWeight, topXWeight, bottomYWeight, topYWeight, totalWeight, weightPerArea, activeZoneCount);
    }

    public void RefreshTotals(double summaryValue)
    {
        summaryValue = System.Math.Max(0d, summaryValue);
        ComputeTotals(summaryValue);
        UpdateInfoText();
    }

    public void ResetZones()
    {
        SetDiagramVisible(false);
        DestroyChildren(bottomXLabelsRoot != null ? bottomXLabelsRoot.transform : null);
        DestroyChildren(topXLabelsRoot != null ? topXLabelsRoot.transform : null);
        DestroyChildren(bottomYLabelsRoot != null ? bottomYLabelsRoot.transform : null);
        DestroyChildren(topYLabelsRoot != null ? topYLabelsRoot.transform : null);
        zones.Clear();
        selectedZone = null;
        ClearWarnings();
        ResetSummary();
        if (SelectedZoneInfoText != null)
            SelectedZoneInfoText.text = "";
    }

    private LayerBackgroundInfo BuildBackgroundInfo(TMP_Dropdown diameterDropdown, TMP_Dropdown stepDropdown)
    {
        int diameterMm = ParseDiameterFromDropdown(diameterDropdown);
        int stepMm = ParseDiameterFromDropdown(stepDropdown);
        if (diameterMm <= 0 || stepMm <= 0)
        {
            return new LayerBackgroundInfo
            {
                DiameterMm = 0,
                StepMm = 0,
                AsCm2 = 0.0,
                ShortLabel = ""
            };
        }

        double asCm2 = Math.PI * diameterMm * diameterMm / 4.0 / 100.0 * 1000.0 / stepMm;
        return new LayerBackgroundInfo
        {
            DiameterMm = diameterMm,
            StepMm = stepMm,
            AsCm2 = asCm2,
            ShortLabel = string.Format("Ф{0}/s={1} As={2}", diameterMm, stepMm, asCm2.ToString("0.00000", CultureInfo.InvariantCulture))
        };
    }

    private int ParseDiameterFromDropdown(TMP_Dropdown dropdown)
    {
        if (dropdown == null || dropdown.options == null || dropdown.options.Count == 0) return 0;
        int optionIndex = Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1);
        string optionText = dropdown.options[optionIndex].text;
        if (string.IsNullOrWhiteSpace(optionText)) return 0;
        Match match = Regex.Match(optionText, @"\d+");
        if (!match.Success) return 0;
        if (int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            return result;
        if (int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.GetCultureInfo("ru-RU"), out result))
            return result;
        return 0;
    }

    private int ReadPositiveInt(TMP_InputField input, int fallback)
    {
        if (input == null || string.IsNullOrWhiteSpace(input.text)) return fallback;

        string text = input.text.Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0)
            return value;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.GetCultureInfo("ru-RU"), out value) && value > 0)
            return value;
        return fallback;
    }

    private int ReadNonNegativeInt(TMP_InputField input, int fallback)
    {
        if (input == null || string.IsNullOrWhiteSpace(input.text)) return fallback;

        string text = input.text.Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0)
            return value;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.GetCultureInfo("ru-RU"), out value) && value >= 0)
            return value;
        return fallback;
    }

    private float ReadPercentage(TMP_InputField input, float fallback)
    {
        float value = fallback;
        if (input != null && !string.IsNullOrWhiteSpace(input.text)) {
            string text = input.text.Trim().Replace("%", "").Trim();
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out value)) {
                    value = fallback;
                }
            }
        }
        return Mathf.Clamp(value, 0f, 100f) / 100f;
    }

    private void EnsureZoneObjects()
    {
        Transform parent = ParentDiagrams != null ? ParentDiagrams.transform : null;
        if (labelsRoot == null)
        {
            labelsRoot = new GameObject("Rebar Diagram");
            if (parent != null) labelsRoot.transform.SetParent(parent, false);
        }

        bottomXLabelsRoot = FindOrCreateChild(labelsRoot.transform, "As Кх.в");
        topXLabelsRoot = FindOrCreateChild(labelsRoot.transform, "As Кх.н");
        bottomYLabelsRoot = FindOrCreateChild(labelsRoot.transform, "As Кy.в");
        topYLabelsRoot = FindOrCreateChild(labelsRoot.transform, "As Кy.н");
        zoneDiagramRoot = FindOrCreateChild(labelsRoot.transform, "Labels");
    }

    private static GameObject FindOrCreateChild(Transform parent, string childName)
    {
        Transform existing = parent.Find(childName);
        if (existing != null) return existing.gameObject;

        GameObject created = new GameObject(childName);
        created.transform.SetParent(parent, false);
        return created;
    }

    private void EnsureMaterials()
    {
        if (layerMaterialOne == null)
        {
            layerMaterialOne = CreateZoneMaterial(new Color(0.6f, 0.6f, 0.6f, 0.15f), ZoneMaterialTemplate, false, UseZoneMaterialTemplateAsIs);
        }

        if (errorFillMaterial == null)
        {
            Material errorTemplate = ZoneErrorMaterialTemplate != null ? ZoneErrorMaterialTemplate : ZoneMaterialTemplate;
            bool errorUsesFallback = ZoneErrorMaterialTemplate == null;
            bool errorAsIs = ZoneErrorMaterialTemplate != null ? UseZoneErrorMaterialTemplateAsIs : UseZoneMaterialTemplateAsIs;
            errorFillMaterial = CreateZoneMaterial(new Color(1f, 0.18f, 0.18f, 0.23f), errorTemplate, errorUsesFallback, errorAsIs);
        }

        if (cutLengthFillMaterial == null)
        {
            Material cutTemplate = ZoneCutLengthProblemMaterialTemplate != null ? ZoneCutLengthProblemMaterialTemplate : ZoneMaterialTemplate;
            bool cutUsesFallback = ZoneCutLengthProblemMaterialTemplate == null;
            bool cutAsIs = ZoneCutLengthProblemMaterialTemplate != null ? UseZoneCutLengthProblemMaterialTemplateAsIs : UseZoneMaterialTemplateAsIs;
            cutLengthFillMaterial = CreateZoneMaterial(new Color(1f, 0.55f, 0.10f, 0.23f), cutTemplate, cutUsesFallback, cutAsIs);
        }

        cachedScaleX = GetMaterialOpacity(layerMaterialOne);
        cachedScaleY = GetMaterialOpacity(errorFillMaterial);

        if (layerMaterialFour == null)
            layerMaterialFour = CreateZoneLineMaterial(new Color(0.33f, 0.33f, 0.33f, 0.95f), false);
        if (errorOutlineMaterial == null)
            errorOutlineMaterial = CreateZoneLineMaterial(new Color(0.95f, 0.10f, 0.10f, 0.98f), true);
        if (cutLengthOutlineMaterial == null)
            cutLengthOutlineMaterial = CreateZoneLineMaterial(new Color(1.00f, 0.55f, 0.10f, 0.98f), true);
        if (hoverOutlineMaterial == null)
            hoverOutlineMaterial = CreateZoneLineMaterial(new Color(1.00f, 0.86f, 0.12f, 0.98f), true);
        if (layerMaterialEight == null)
            layerMaterialEight = CreateZoneLineMaterial(new Color(0.15f, 0.40f, 1.00f, 0.98f), true);

        ApplyClampedOpacity();
    }

    private float ReadFloatInput(TMP_InputField input, float fallback)
    {
        if (input == null || string.IsNullOrWhiteSpace(input.text)) return fallback;
        string text = input.text.Trim().Replace(',', '.');
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return value;
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out value)) return value;
        return fallback;
    }

    private float GetLayerAngle(LiraZoneLayer layer)
    {
        float xAngle = ReadFloatInput(RebarXAngleInput, 0f);
        float yAngle = xAngle + 90f;

        switch (layer)
        {
            case LiraZoneLayer.TopX:
            case LiraZoneLayer.BottomX:
                return xAngle;
            case LiraZoneLayer.TopY:
            case LiraZoneLayer.BottomY:
                return yAngle;
            default:
                return xAngle;
        }
    }

    private static Vector2 AngleToDirection(float angleDeg)
    {
        float angleRad = angleDeg * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)).normalized;
    }

    private static float ComputeProjectedHalfExtent(float size, Vector2 direction)
    {
        return 0.5f * size * (Mathf.Abs(direction.x) + Mathf.Abs(direction.y));
    }

    private static float NormalizeAngleDeg(float angleDeg)
    {
        float normalized = Mathf.Repeat(angleDeg, 360f);
        if (normalized > 180f) normalized -= 360f;
        if (normalized > 90f) normalized -= 180f;
        if (normalized < -90f) normalized += 180f;
        return normalized;
    }

    private float ReadZoneLabelSize()
    {
        if (ZoneLabelSizeInput == null || string.IsNullOrWhiteSpace(ZoneLabelSizeInput.text)) return FifteenthStepFactor;

        string text = ZoneLabelSizeInput.text.Trim().Replace(',', '.');
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float size) ||
            float.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out size))
        {
            if (size > 0f) return Mathf.Clamp(size, 1f, 200f);
        }

        return FifteenthStepFactor;
    }

    private Quaternion GetZoneRotation(RebarZoneData zone)
    {
        if (zone == null)
            return Quaternion.Euler(90f, 0f, 0f);

        switch (zone.Layer)
        {
            case LiraZoneLayer.TopY:
            case LiraZoneLayer.BottomY:
                return Quaternion.Euler(90f, -90f, 0f);
            case LiraZoneLayer.TopX:
            default:
                return Quaternion.Euler(90f, 0f, 0f);
        }
    }

    private void ClearWarnings()
    {
        warningLog.Clear();
    }

    private void AddWarning(string message, bool writeToLog = true)
    {
        if (string.IsNullOrWhiteSpace(message)) return;

        if (!warningLog.Contains(message))
            warningLog.Add(message);

        if (writeToLog)
            Debug.LogWarning("LIRA-Ex: " + message, this);

        UpdateInfoText();
    }

    private string BuildWarningText()
    {
        if (warningLog.Count == 0) return "";

        StringBuilder builder = new StringBuilder();
        builder.AppendLine("ПРЕДУПРЕЖДЕНИЯ:");
        for (int index = 0; index < warningLog.Count; index++)
        {
            builder.AppendLine("- " + warningLog[index]);
        }
        return builder.ToString().TrimEnd();
    }

    private string BuildInfoText()
    {
        StringBuilder builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(statusText))
            builder.AppendLine(statusText.TrimEnd());

        if (warningLog.Count > 0)
        {
            if (builder.Length > 0) builder.AppendLine();
            builder.AppendLine("ПРЕДУПРЕЖДЕНИЯ:");
            for (int i = 0; i < warningLog.Count; i++)
            {
                builder.AppendLine("- " + warningLog[i]);
            }
        }

        if (builder.Length == 0)
            builder.Append("Нажмите на зону схемы, чтобы увидеть нормативные данные.");

        return builder.ToString().TrimEnd();
    }

    private void ResetSummary()
    {
        statusText = "";
        cachedMinX = 0.0;
        cachedMaxX = 0.0;
        cachedMinZ = 0.0;
        cachedMaxZ = 0.0;
        cachedCellSize = 0.0;
        cachedOffset = 0.0;
        selectedZoneIndex = 0;
    }

    private static double ComputeBarAreaM2(int diameterMm)
    {
        if (diameterMm <= 0) return 0.0;
        return Math.PI * diameterMm * diameterMm / 4.0 * 1e-6;
    }

    private static double ComputeMassKg(double volumeM3)
    {
        return volumeM3 * 7850.0;
    }

    private static int ComputeBarCount(double widthMm, int stepMm)
    {
        if (widthMm <= 0.0 || stepMm <= 0) return 0;
        return Math.Max(1, (int)Math.Floor(widthMm / stepMm) + 1);
    }

    private static double GetZoneLengthMeters(RebarZoneData zone)
    {
        if (zone == null) return 0.0;

        if (zone.FullBarLengthAfterCutMm > 0)
            return zone.FullBarLengthAfterCutMm / 1000.0;

        if (zone.FullBarLengthBeforeCutMm > 0)
            return zone.FullBarLengthBeforeCutMm / 1000.0;

        if (zone.BaseZoneLengthMm > 0)
            return zone.BaseZoneLengthMm / 1000.0;

        if (zone.VisualZoneLengthMm > 0)
            return zone.VisualZoneLengthMm / 1000.0;

        return Math.Max(0d, zone.LengthMeters);
    }

    private double ComputeZoneWeight(RebarZoneData zone)
    {
        if (zone == null) return 0.0;
        if (zone.SelectedDiameterMm <= 0 || zone.SelectedStepMm <= 0) return 0.0;

        double barArea = ComputeBarAreaM2(zone.SelectedDiameterMm);
        double barLength = GetZoneLengthMeters(zone);
        int barCount = ComputeBarCount(zone.BaseZoneWidthMm > 0 ? zone.BaseZoneWidthMm : zone.VisualZoneWidthMm, zone.SelectedStepMm);
        if (barCount <= 0 || barLength <= 0.0 || barArea <= 0.0) return 0.0;

        double volume = barArea * barLength * barCount;
        return ComputeMassKg(volume);
    }

    private double ComputeTotalWeight()
    {
        double total = 0.0;
        for (int index = 0; index < zones.Count; index++)
            total += ComputeZoneWeight(zones[index]);
        return total;
    }

    private double ComputeLayerWeight(LiraZoneLayer layer)
    {
        double total = 0.0;
        for (int index = 0; index < zones.Count; index++)
        {
            RebarZoneData zone = zones[index];
            if (zone != null && zone.Layer == layer)
                total += ComputeZoneWeight(zone);
        }
        return total;
    }

    private double ComputeBackgroundWeight(LayerBackgroundInfo background)
    {
        if (background.DiameterMm <= 0 || background.StepMm <= 0) return 0.0;
        double barArea = ComputeBarAreaM2(background.DiameterMm);
        double barsPerMeter = 1000.0 / background.StepMm;
        double volume = barArea * barsPerMeter * 1.0;
        return ComputeMassKg(volume);
    }

    private double ComputeLayerBackgroundWeight(double area, LayerBackgroundInfo background)
    {
        if (area <= 0d) return 0.0;
        return ComputeBackgroundWeight(background) * area * 1.1;
    }

    private double ComputeBackgroundWeightTotal(double area, params LayerBackgroundInfo[] backgrounds)
    {
        if (area <= 0d || backgrounds == null || backgrounds.Length == 0) return 0.0;
        double total = 0.0;
        for (int index = 0; index < backgrounds.Length; index++)
            total += ComputeBackgroundWeight(backgrounds[index]);
        return total * area * 1.1;
    }

    private void CountGridCells(out int cellCount, out double area)
    {
        cellCount = 0;
        area = 0.0;

        double[,] grid = GridAsxTop ?? GridAsyTop ?? GridAsxBot ?? GridAsyBot;
        if (grid == null || StepMeters <= 0f) return;

        int rows = grid.GetLength(0);
        int columns = grid.GetLength(1);

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                bool hasValue = (GridAsxTop != null && !double.IsNaN(GridAsxTop[row, column])) ||
                                (GridAsyTop != null && !double.IsNaN(GridAsyTop[row, column])) ||
                                (GridAsxBot != null && !double.IsNaN(GridAsxBot[row, column])) ||
                                (GridAsyBot != null && !double.IsNaN(GridAsyBot[row, column]));
                if (hasValue) cellCount++;
            }
        }

        area = cellCount * StepMeters * StepMeters;
    }

    private void BuildSummary(double summaryValue, int cellCount, double gridArea, double zonesWeight, double backgroundWeight, double bottomXWeight, double topXWeight, double bottomYWeight, double topYWeight, double totalWeight, double weightPerArea, int activeZoneCount)
    {
        cachedMinX = summaryValue;
        selectedZoneIndex = cellCount;
        cachedCellSize = gridArea;
        cachedMaxX = zonesWeight;
        cachedMinZ = backgroundWeight;
        cachedMaxZ = totalWeight;
        cachedOffset = weightPerArea;

        int thicknessMm = ReadPositiveInt(SlabThicknessInput, 0);
        double volume = (thicknessMm > 0 && gridArea > 1e-9) ? gridArea * thicknessMm / 1000.0 : 0.0;
        double weightPerVolume = (volume > 1e-9) ? totalWeight / volume : 0.0;
        int zoneCount = zones.Count(zone => zone != null && zone.Layer != LiraZoneLayer.None);
        double zonesPerArea = (gridArea > 1e-9) ? zoneCount / gridArea : 0.0;
        
        string volumeText = (volume > 1e-9) ? string.Format("{0:F2} м²", volume) : "н/д";
        string densityText = (volume > 1e-9) ? string.Format("{0:0.00} кг/м²", weightPerVolume) : "н/д"; 

        StringBuilder summary = new StringBuilder();
        summary.AppendLine("НОРМАТИВНЫЕ ДАННЫЕ:");
        summary.AppendLine(string.Format("Площадь узловой сетки: {0:F2} м²", summaryValue));
        summary.AppendLine(string.Format("Площадь узловой сетки Кх: {0:F2} м²", gridArea));
        summary.AppendLine(string.Format("Элементов диафрагмы APlateT/APlateB: {0}", zones.Count));
        summary.AppendLine(string.Format("Элементов поверхностной сетки APlateN: {0}", activeZoneCount));
        summary.AppendLine(string.Format("Суммарная длина X: {0:F2} м | Кх.в: {1:F2}", gridArea, volumeText));
        summary.AppendLine(string.Format("Суммарная длина Y: {0:F2} м", zonesWeight));
        summary.AppendLine(string.Format("Усл. длина зон с ШС X: {0:F2} м", backgroundWeight));
        summary.AppendLine(string.Format("Усл. длина зон с ШС Y: {0:F2} м | Кy.н: {1:F2}", bottomXWeight, bottomYWeight));
        summary.AppendLine(string.Format("Сумма As: {0:F2} см² | {1:F2}", topXWeight, topYWeight));
        summary.AppendLine(string.Format("Требуемый min %: {0:F2} %", totalWeight));
        summary.AppendLine(string.Format("Зона подбора АРМ: h =  {0} мм | {1}", thicknessMm, densityText));
        summary.AppendLine(string.Format("КОЛИЧЕСТВО ЭЛЕМЕНТОВ СЕТКИ НА ЕД. ПЛОЩАДИ : {0:F4}", zonesPerArea));
        
        statusText = summary.ToString().TrimEnd();
    }

    private void UpdateInfoText()
    {
        if (SelectedZoneInfoText == null) return;

        if (selectedZone != null && selectedZone.Data != null)
        {
            SelectedZoneInfoText.text = BuildZoneInfoText(selectedZone.Data);
            return;
        }

        SelectedZoneInfoText.text = BuildInfoText();
    }

    private static float ComputeIntervalGap(float firstMin, float firstMax, float secondMin, float secondMax)
    {
        if (firstMax < secondMin) return secondMin - firstMax;
        if (secondMax < firstMin) return firstMin - secondMax;
        return 0f;
    }

    private static double ComputeProvidedArea(int diameterMm, int stepMm)
    {
        if (diameterMm <= 0 || stepMm <= 0) return 0.0;
        return Math.PI * diameterMm * diameterMm / 4.0 / 100.0 * 1000.0 / stepMm;
    }

    private static bool IsAreaSufficient(RebarZoneData zone, double tolerance = 1e-6)
    {
        if (zone == null || zone.SelectedDiameterMm <= 0 || zone.SelectedStepMm <= 0) return false;
        return ComputeProvidedArea(zone.SelectedDiameterMm, zone.SelectedStepMm) + tolerance >= Math.Max(0.0, zone.AsRequiredMax);
    }

    private static bool AreZonesEquivalent(RebarZoneData first, RebarZoneData second)
    {
        if (first == null || second == null) return false;
        if (first.Status != second.Status) return false;
        if (first.Layer != second.Layer) return false;
        if (first.Status != LiraZoneStatus.Error)
        {
            if (!IsAreaSufficient(first) || !IsAreaSufficient(second)) return false;
        }

        if (first.Status == LiraZoneStatus.Ok)
            return first.SelectedDiameterMm == second.SelectedDiameterMm && first.SelectedStepMm == second.SelectedStepMm;

        if (first.SelectedDiameterMm > 0 || second.SelectedDiameterMm > 0 || first.SelectedStepMm > 0 || second.SelectedStepMm > 0)
            return first.SelectedDiameterMm == second.SelectedDiameterMm && first.SelectedStepMm == second.SelectedStepMm;

        return string.Equals(first.ErrorMessageShort ?? "", second.ErrorMessageShort ?? "", StringComparison.Ordinal);
    }

    private void ComputeZoneBounds(RebarZoneData zone, out float mainMin, out float mainMax, out float perpMin, out float perpMax)
    {
        Vector2 center = new Vector2(zone.Center.x, zone.Center.z);
        float mainCenter = Vector2.Dot(center, zone.MainAxis);
        float perpCenter = Vector2.Dot(center, zone.PerpAxis);
        float length = zone.BaseZoneLengthMm / 1000f;
        float width = zone.BaseZoneWidthMm / 1000f;

        mainMin = mainCenter - length * 0.5f;
        mainMax = mainCenter + length * 0.5f;
        perpMin = perpCenter - width * 0.5f;
        perpMax = perpCenter + width * 0.5f;
    }

    private ZoneCellPlan BuildCellPlan(RebarZoneData zone)
    {
        bool hasSelection = zone != null && zone.SelectedDiameterMm > 0 && zone.SelectedStepMm > 0;
        double providedArea = hasSelection ? ComputeProvidedArea(zone.SelectedDiameterMm, zone.SelectedStepMm) : 0.0;
        bool resolved = false;
        if (zone != null && hasSelection)
        {
            bool sufficient = zone.Status != LiraZoneStatus.Error && (providedArea + 1e-6) >= Math.Max(0.0, zone.AsRequiredMax);
            resolved = sufficient;
        }

        ZoneCellPlan plan = default(ZoneCellPlan);
        plan.Exists = zone != null;
        plan.IsResolved = resolved;
        plan.DiameterMm = zone != null ? zone.SelectedDiameterMm : 0;
        plan.StepMm = zone != null ? zone.SelectedStepMm : 0;
        plan.AsRequired = zone != null ? zone.AsRequiredMax : 0.0;
        plan.AsProvided = providedArea;
        plan.Reserve = zone != null ? (providedArea - zone.AsRequiredMax) : 0.0;
        plan.ErrorShort = zone != null ? (zone.ErrorMessageShort ?? "") : "";
        return plan;
    }

    private RebarZoneData CreateZoneData(LiraZoneLayer layer, bool alongY, int layerIndex, float height, LayerBackgroundInfo background, float angleDeg, Vector2 mainAxis, Vector2 perpAxis, float mainMin, float mainMax, float perpMin, float perpMax, int cellCount, double asTheoreticalMax, double asTheoreticalSum, double asRequiredMax, double asRequiredSum, ZoneCellPlan plan, List<int> allowedCutLengths)
    {
        float baseLength = Mathf.Max(0f, mainMax - mainMin);
        float baseWidth = Mathf.Max(0f, perpMax - perpMin);
        int baseLengthMm = Mathf.RoundToInt(baseLength * 1000f);
        int baseWidthMm = Mathf.RoundToInt(baseWidth * 1000f);

        int visualLengthMm = baseLengthMm;
        int anchorageOneSideMm = 0;
        int anchorageTotalMm = 0;
        int fullLengthBeforeCutMm = baseLengthMm;
        int fullLengthAfterCutMm = baseLengthMm;
        bool cutRuleApplied = false;
        int cutLengthUsedMm = 0;
        LiraZoneStatus status = LiraZoneStatus.Ok;
        string errorShort = "";
        string errorFull = "";

        if (plan.IsResolved)
        {
            anchorageOneSideMm = plan.DiameterMm * 40;
            anchorageTotalMm = anchorageOneSideMm * 2;
            fullLengthBeforeCutMm = baseLengthMm + anchorageTotalMm;
            fullLengthAfterCutMm = fullLengthBeforeCutMm;
            visualLengthMm = fullLengthBeforeCutMm;

            if (ZoneUseCutLengthsToggle != null && ZoneUseCutLengthsToggle.isOn)
            {
                if (TryFindAtLeast(fullLengthBeforeCutMm, allowedCutLengths, out int cutLengthMm))
                {
                    cutRuleApplied = true;
                    cutLengthUsedMm = cutLengthMm;
                    fullLengthAfterCutMm = cutLengthMm;
                    visualLengthMm = cutLengthMm;
                }
                else
                {
                    status = LiraZoneStatus.CutLengthError;
                }
            }
        }
        else
        {
            status = LiraZoneStatus.Error;
            errorShort = string.IsNullOrWhiteSpace(plan.ErrorShort) ? "Не подобрано АРМ" : plan.ErrorShort;
            errorFull = "Расчетов не подобрано: " + errorShort;
        }

        float visualLength = visualLengthMm / 1000f;
        float zoneMainMin = mainMin - Mathf.Max(0f, visualLength - baseLength) * 0.5f;
        float zoneMainMax = mainMax + Mathf.Max(0f, visualLength - baseLength) * 0.5f;
        float centerMain = (zoneMainMin + zoneMainMax) * 0.5f;
        float centerPerp = (perpMin + perpMax) * 0.5f;
        Vector2 center = mainAxis * centerMain + perpAxis * centerPerp;
        Vector2 cornerA = mainAxis * zoneMainMin + perpAxis * perpMin;
        Vector2 cornerB = mainAxis * zoneMainMin + perpAxis * perpMax;
        Vector2 cornerC = mainAxis * zoneMainMax + perpAxis * perpMax;
        Vector2 cornerD = mainAxis * zoneMainMax + perpAxis * perpMin;

        RebarZoneData zone = new RebarZoneData
        {
            Layer = layer,
            Direction = alongY ? "Ось Y" : "Ось X",
            Source = "AppliedSteelUnit",
            XMin = Mathf.Min(cornerA.x, cornerB.x, cornerC.x, cornerD.x),
            XMax = Mathf.Max(cornerA.x, cornerB.x, cornerC.x, cornerD.x),
            ZMin = Mathf.Min(cornerA.y, cornerB.y, cornerC.y, cornerD.y),
            ZMax = Mathf.Max(cornerA.y, cornerB.y, cornerC.y, cornerD.y),
            Center = new Vector3(center.x, height, center.y),
            WidthMeters = baseWidth,
            LengthMeters = visualLength,
            VisualLengthMeters = visualLength,
            VisualWidthMeters = baseWidth,
            AreaMeters2 = visualLength * baseWidth,
            CellCount = cellCount,
            BackgroundAsCm2 = background.AsCm2,
            BackgroundLabel = background.ShortLabel,
            AsTheoreticalMax = asTheoreticalMax,
            AsTheoreticalAvg = cellCount > 0 ? asTheoreticalSum / cellCount : 0.0,
            AsTheoreticalSum = asTheoreticalSum,
            AsRequiredMax = asRequiredMax,
            AsRequiredAvg = cellCount > 0 ? asRequiredSum / cellCount : 0.0,
            AsRequiredSum = asRequiredSum,
            SelectedDiameterMm = plan.DiameterMm,
            SelectedStepMm = plan.StepMm,
            AsProvided = plan.AsProvided,
            ReserveRatio = asRequiredMax > 1e-9 ? plan.AsProvided / asRequiredMax : 0.0,
            BaseZoneLengthMm = baseLengthMm,
            BaseZoneWidthMm = baseWidthMm,
            AnchorageLengthOneSideMm = anchorageOneSideMm,
            AnchorageLengthTotalMm = anchorageTotalMm,
            FullBarLengthBeforeCutMm = fullLengthBeforeCutMm,
            FullBarLengthAfterCutMm = fullLengthAfterCutMm,
            VisualZoneLengthMm = visualLengthMm,
            VisualZoneWidthMm = baseWidthMm,
            CutLengthRuleApplied = cutRuleApplied,
            AllowedCutLengthUsedMm = cutLengthUsedMm,
            Status = status,
            ErrorMessageShort = errorShort,
            ErrorMessageFull = errorFull,
            AngleDeg = angleDeg,
            MainAxis = mainAxis,
            PerpAxis = perpAxis,
            MainMin = zoneMainMin,
            MainMax = zoneMainMax,
            PerpMin = perpMin,
            PerpMax = perpMax
        };
        zone.LabelShort = BuildZoneLabel(zone);

        return zone;
    }

    private RebarZoneData MergeZones(RebarZoneData first, RebarZoneData second, bool alongY, int layerIndex, float height, LayerBackgroundInfo background, List<int> allowedCutLengths)
    {
        ComputeZoneBounds(first, out float firstMainMin, out float firstMainMax, out float firstPerpMin, out float firstPerpMax);
        ComputeZoneBounds(second, out float secondMainMin, out float secondMainMax, out float secondPerpMin, out float secondPerpMax);

        float mainMin = Mathf.Min(firstMainMin, secondMainMin);
        float mainMax = Mathf.Max(firstMainMax, secondMainMax);
        float perpMin = Mathf.Min(firstPerpMin, secondPerpMin);
        float perpMax = Mathf.Max(firstPerpMax, secondPerpMax);
        double asRequiredMax = Math.Max(first.AsRequiredMax, second.AsRequiredMax);
        ZoneCellPlan plan = PlanCellRebar(asRequiredMax, null, null);

        return CreateZoneData(
            first.Layer,
            alongY,
            layerIndex,
            height,
            background,
            first.AngleDeg,
            first.MainAxis,
            first.PerpAxis,
            mainMin,
            mainMax,
            perpMin,
            perpMax,
            first.CellCount + second.CellCount,
            Math.Max(first.AsTheoreticalMax, second.AsTheoreticalMax),
            first.AsTheoreticalSum + second.AsTheoreticalSum,
            asRequiredMax,
            first.AsRequiredSum + second.AsRequiredSum,
            plan,
            allowedCutLengths);
    }
}
