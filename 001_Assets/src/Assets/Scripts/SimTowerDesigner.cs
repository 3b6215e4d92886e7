/*
 * Collects the design results for each pylon in one calculation run and turns them into a single
 * text report, which it writes under the application's persistent data folder. BeginCalculation
 * must run first. It resets all state, stores the run's parameters, and builds sorted lists of
 * distinct floor heights and plan positions from the supplied pylons. Each AddResult call then
 * snapshots one pylon, looks up its floor and column numbers in those lists, copies in its ratio
 * array and assigns a status. BuildReport turns the stored results into a header, summary,
 * parameter rows, floor, size and rebar group tables and a detail table, and SaveReport writes
 * that text to a file named after the calculation id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Собирает результаты расчёта пилонов по этажам и формирует отчёт в PersistentDataPath.
/// </summary>
public class PylonReportBuilder
{
    /// <summary>
    /// Matches the initial value of _positionToleranceM and the default of BeginCalculation's
    /// positionTolerance parameter.
    /// </summary>
    public const float DefaultTolerance = 0.01f;

    /// <summary>
    /// Holds results in the order AddResult received them. RowNumber is taken from this list's
    /// length, so row numbers are 1-based and follow insertion order.
    /// </summary>
    private readonly List<PylonDesignResult> _results = new List<PylonDesignResult>();
    /// <summary>
    /// Holds the distinct pylon base heights (world Y), collected and sorted ascending in
    /// BeginCalculation. A height's 1-based index in this list is the floor number.
    /// </summary>
    private readonly List<float> _floorLevels = new List<float>();
    /// <summary>
    /// Holds the distinct plan positions as (world X, world Z), sorted by X and then by Z in
    /// BeginCalculation. A position's 1-based index in this list is the column number.
    /// </summary>
    private readonly List<Vector2> _pylonCenters = new List<Vector2>();
    /// <summary>
    /// Two heights, or two plan coordinates, within this distance count as the same. It is used
    /// both when levels and centers are collected and when a pylon is later matched against them.
    /// </summary>
    private float _positionToleranceM = 0.01f;
    private string _lastReportPath;

    /// <summary>
    /// Produces the whole report as one string without touching disk, so it can be called any
    /// number of times and always reflects the results stored at that moment. The section order is
    /// fixed: opening lines and header parts, calculation info, summary cards, parameter rows, the
    /// three group tables, a fixed block, then the detail table.
    /// </summary>
    public string BuildReport()
    {
        int num = this._results.Count;
        int num2 = Enumerable.Count<PylonDesignResult>(this._results, (PylonDesignResult r) => r.IsSuccess);
        int num3 = Enumerable.Count<PylonDesignResult>(this._results, (PylonDesignResult r) => !r.IsSuccess);
        // Counts rows whose status equals the near-limit value that UpdateStatus assigns. Unlike
        // CountWarnings, this count does not also test IsSuccess.
        int num4 = Enumerable.Count<PylonDesignResult>(this._results, (PylonDesignResult r) => r.StatusText == Localization.StringTable.ige());
        // Enumerable.Max and Average throw on an empty sequence, so each aggregate is guarded and
        // an empty run reports 0. These summary figures include failed rows, while the group
        // tables use only successful ones. Example: utilizations 0.5 (ok) and 1.4 (failed) give a
        // summary max of 1.4 and an average of 0.95.
        float value = (this._results.Count > 0) ? ((float)Enumerable.Max<PylonDesignResult>(this._results, (PylonDesignResult r) => r.Utilization)) : 0f;
        float value2 = (this._results.Count > 0) ? ((float)Enumerable.Max<PylonDesignResult>(this._results, (PylonDesignResult r) => r.ArmPercent)) : 0f;
        float value3 = (this._results.Count > 0) ? ((float)Enumerable.Average<PylonDesignResult>(this._results, (PylonDesignResult r) => r.Utilization)) : 0f;
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine(Localization.StringTable.iia());
        stringBuilder.AppendLine(Localization.StringTable.iib());
        stringBuilder.AppendLine(Localization.StringTable.iic());
        stringBuilder.AppendLine(Localization.StringTable.iid());
        stringBuilder.AppendLine(Localization.StringTable.iie());
        stringBuilder.AppendLine(Localization.StringTable.iif());
        PylonReportBuilder.AppendHeadPartOne(stringBuilder);
        PylonReportBuilder.AppendHeadPartTwo(stringBuilder);
        stringBuilder.AppendLine(Localization.StringTable.iig());
        stringBuilder.AppendLine(Localization.StringTable.iih());
        stringBuilder.AppendLine(Localization.StringTable.iii());
        stringBuilder.AppendLine(Localization.StringTable.iij());
        stringBuilder.AppendLine(Localization.StringTable.iik());
        // EscapeText turns null into the hf() placeholder, so these lines still work if
        // BuildReport runs before BeginCalculation has set the properties.
        stringBuilder.AppendLine(Localization.StringTable.iil() + PylonReportBuilder.EscapeText(this.CalculationId2) + Localization.StringTable.iim());
        stringBuilder.AppendLine(Localization.StringTable.iin() + PylonReportBuilder.EscapeText(this.DesignMethod) + Localization.StringTable.iim());
        // The time is formatted with the iip() pattern under the current culture, while
        // CalculationId2 was formatted with the invariant culture.
        stringBuilder.AppendLine(Localization.StringTable.iio() + PylonReportBuilder.EscapeText(this.CalculationTime.ToString(Localization.StringTable.iip())) + Localization.StringTable.iim());
        // The note row is written only when the note has visible characters.
        if (!string.IsNullOrWhiteSpace(this.ReportNote))
        {
            stringBuilder.AppendLine(Localization.StringTable.iiq() + PylonReportBuilder.EscapeText(this.ReportNote) + Localization.StringTable.iim());
        }
        stringBuilder.AppendLine(Localization.StringTable.iim());
        stringBuilder.AppendLine(Localization.StringTable.iir());
        stringBuilder.AppendLine(Localization.StringTable.iis());
        // Counts are written with the invariant culture. Utilization figures are rounded to 3
        // decimals and ArmPercent to 2.
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iit(), num.ToString(CultureInfo.InvariantCulture));
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iiu(), num2.ToString(CultureInfo.InvariantCulture));
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iiv(), num4.ToString(CultureInfo.InvariantCulture));
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iiw(), num3.ToString(CultureInfo.InvariantCulture));
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iix(), PylonReportBuilder.FormatNumber(value, 3));
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iiy(), PylonReportBuilder.FormatNumber(value3, 3));
        PylonReportBuilder.AppendSummaryCard(stringBuilder, Localization.StringTable.iiz(), PylonReportBuilder.FormatNumber(value2, 2));
        stringBuilder.AppendLine(Localization.StringTable.ija());
        stringBuilder.AppendLine(Localization.StringTable.ijb());
        stringBuilder.AppendLine(Localization.StringTable.ijc());
        stringBuilder.AppendLine(Localization.StringTable.ijd());
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ije(), this.ConcreteClass2);
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijf(), this.RebarClass2);
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijg(), this.DesignCode);
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijh(), PylonReportBuilder.FormatNumber(this.DesignLoadFactor, 3));
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.iji(), PylonReportBuilder.FormatNumber(this.ArmLimitPercent, 3));
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijj(), this.ExposureClass.ToString(CultureInfo.InvariantCulture));
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijk(), this.SeismicClass.ToString(CultureInfo.InvariantCulture));
        // Each boolean is shown as one of two string-table entries.
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijl(), this.IsSeismicDesign ? Localization.StringTable.gpj() : Localization.StringTable.gpi());
        PylonReportBuilder.AppendParameterRow(stringBuilder, Localization.StringTable.ijm(), this.IsDetailedOutput ? Localization.StringTable.ijn() : Localization.StringTable.cvc());
        stringBuilder.AppendLine(Localization.StringTable.ijo());
        stringBuilder.AppendLine(Localization.StringTable.ija());
        // Writes the floor, size and rebar tables, in that order.
        this.AppendGroupTables(stringBuilder);
        stringBuilder.AppendLine(Localization.StringTable.ijp());
        stringBuilder.AppendLine(Localization.StringTable.ijq());
        stringBuilder.AppendLine(Localization.StringTable.ijr());
        stringBuilder.AppendLine(Localization.StringTable.ijs());
        stringBuilder.AppendLine(Localization.StringTable.ijt());
        stringBuilder.AppendLine(Localization.StringTable.iju());
        stringBuilder.AppendLine(Localization.StringTable.ijv());
        stringBuilder.AppendLine(Localization.StringTable.ijw());
        stringBuilder.AppendLine(Localization.StringTable.ijx());
        stringBuilder.AppendLine(Localization.StringTable.ija());
        stringBuilder.AppendLine(Localization.StringTable.ijy());
        stringBuilder.AppendLine(Localization.StringTable.ijz());
        this.AppendDetailTable(stringBuilder);
        stringBuilder.AppendLine(Localization.StringTable.ija());
        stringBuilder.AppendLine(Localization.StringTable.ika());
        stringBuilder.AppendLine(Localization.StringTable.ikb());
        return stringBuilder.ToString();
    }

    public string DesignMethod { get; private set; }

    /// <summary>
    /// Joins the bar count, bar diameter, transverse diameter and transverse spacing with fixed
    /// separators. The three measurements are rounded to whole numbers through FormatNumber, and a
    /// null snapshot gives the hf() placeholder.
    /// </summary>
    private static string FormatRebar(PylonReportBuilder.PylonSnapshot p)
    {
        if (p == null) { return Localization.StringTable.hf(); }
        return p.NumRebar.ToString() + Localization.StringTable.igd() + PylonReportBuilder.FormatNumber(p.DiamRebarMm, 0) + Localization.StringTable.ikp() + PylonReportBuilder.FormatNumber(p.DiamTransMm, 0) + Localization.StringTable.ikq() + PylonReportBuilder.FormatNumber(p.StepTransMm, 0) + Localization.StringTable.ikr();
    }

    /// <summary>
    /// Builds the sort key for the size table only; the displayed key is left unchanged. It splits
    /// on a Latin or Cyrillic x in either case, parses the first two pieces with ParseFloat and
    /// reformats both with the ikv() pattern. Pieces after the second are ignored, an unparseable
    /// piece becomes 0, a key with no separator comes back as it was, and a blank key becomes
    /// iku().
    /// </summary>
    private static string FormatSizeKey(string sectionKey)
    {
        if (string.IsNullOrWhiteSpace(sectionKey))
        {
            return Localization.StringTable.iku();
        }
        string[] array = sectionKey.Split(new char[]
        {
            'x',
            'х',
            'X',
            'Х'
        });
        if (array.Length < 2)
        {
            return sectionKey;
        }
        float num = PylonReportBuilder.ParseFloat(array[0]);
        float num2 = PylonReportBuilder.ParseFloat(array[1]);
        return num.ToString(Localization.StringTable.ikv(), CultureInfo.InvariantCulture) + Localization.StringTable.sj() + num2.ToString(Localization.StringTable.ikv(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes one row per distinct RebarKey. Each row gives the pylon count, up to 12 distinct size
    /// keys, the distinct floors, the ok, warning and failed counts, and the average and max of
    /// Utilization and ArmPercent over successful rows.
    /// </summary>
    private void AppendRebarTable(StringBuilder sb)
    {
        sb.AppendLine(Localization.StringTable.ijb());
        sb.AppendLine(Localization.StringTable.ikw());
        sb.AppendLine(Localization.StringTable.ikx());
        sb.AppendLine(Localization.StringTable.iky());
        sb.AppendLine(Localization.StringTable.ikz());
        sb.AppendLine(Localization.StringTable.ila());
        sb.AppendLine(Localization.StringTable.ilb());
        sb.AppendLine(Localization.StringTable.ilc());
        sb.AppendLine(Localization.StringTable.ild());
        sb.AppendLine(Localization.StringTable.ile());
        sb.AppendLine(Localization.StringTable.ilf());
        sb.AppendLine(Localization.StringTable.ilg());
        sb.AppendLine(Localization.StringTable.ilh());
        sb.AppendLine(Localization.StringTable.ili());
        sb.AppendLine(Localization.StringTable.ilj());
        sb.AppendLine(Localization.StringTable.ilk());
        sb.AppendLine(Localization.StringTable.ill());
        // GroupBy keeps first-appearance order inside each group. OrderBy then sorts the groups by
        // key text with the default string comparer, so the order is textual rather than numeric:
        // a key beginning with 12 comes before one beginning with 4.
        IEnumerable<IGrouping<string, PylonDesignResult>> enumerable = Enumerable.GroupBy<PylonDesignResult, string>(this._results, (PylonDesignResult r) => PylonReportBuilder.GetRebarKey(r));
        using (IEnumerator<IGrouping<string, PylonDesignResult>> enumerator = Enumerable.OrderBy<IGrouping<string, PylonDesignResult>, string>(enumerable, (IGrouping<string, PylonDesignResult> g) => g.Key).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                IGrouping<string, PylonDesignResult> group = enumerator.Current;
                // The group is copied to a list once because it is enumerated many times for the
                // row's cells.
                List<PylonDesignResult> list = Enumerable.ToList<PylonDesignResult>(group);
                sb.AppendLine(Localization.StringTable.ilm());
                sb.AppendLine(Localization.StringTable.iln() + PylonReportBuilder.EscapeText(group.Key) + Localization.StringTable.ilo());
                sb.AppendLine(Localization.StringTable.ilp() + list.Count.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(PylonReportBuilder.JoinLimited(Enumerable.Select<PylonDesignResult, string>(list, (PylonDesignResult r) => PylonReportBuilder.GetSizeKey(r)), 12)) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(PylonReportBuilder.JoinFloorNumbers(Enumerable.Select<PylonDesignResult, int>(list, (PylonDesignResult r) => r.FloorNumber))) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountOk(list).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountWarnings(list).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountFailed(list).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatAverage(list, (PylonDesignResult r) => r.Utilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatMax(list, (PylonDesignResult r) => r.Utilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatAverage(list, (PylonDesignResult r) => r.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatMax(list, (PylonDesignResult r) => r.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilr());
            }
        }
        sb.AppendLine(Localization.StringTable.ils());
        sb.AppendLine(Localization.StringTable.iim());
        sb.AppendLine(Localization.StringTable.ija());
    }

    /// <summary>
    /// Set only by BeginCalculation and used only as a parameter row in the report.
    /// </summary>
    public bool IsSeismicDesign { get; private set; }

    /// <summary>
    /// A missing input field gives 0. Otherwise the field's text goes through ParseFloat, so blank
    /// or unparseable text also gives 0.
    /// </summary>
    private static float ReadField(TMP_InputField field)
    {
        if (field == null) { return 0f; }
        return PylonReportBuilder.ParseFloat(field.text);
    }

    /// <summary>
    /// Local time taken once in BeginCalculation. It is also the source of CalculationId2, and
    /// therefore of the report file name.
    /// </summary>
    public DateTime CalculationTime { get; private set; }

    /// <summary>
    /// Writes one row per stored result, in insertion order, with every figure kept for that pylon.
    /// </summary>
    private void AppendDetailTable(StringBuilder sb)
    {
        sb.AppendLine(Localization.StringTable.imc());
        sb.AppendLine(Localization.StringTable.imd());
        sb.AppendLine(Localization.StringTable.ime());
        sb.AppendLine(Localization.StringTable.ilm());
        sb.AppendLine(Localization.StringTable.imf());
        sb.AppendLine(Localization.StringTable.img());
        sb.AppendLine(Localization.StringTable.imh());
        sb.AppendLine(Localization.StringTable.imi());
        sb.AppendLine(Localization.StringTable.imj());
        sb.AppendLine(Localization.StringTable.imk());
        sb.AppendLine(Localization.StringTable.iml());
        sb.AppendLine(Localization.StringTable.imm());
        sb.AppendLine(Localization.StringTable.imn());
        sb.AppendLine(Localization.StringTable.imo());
        sb.AppendLine(Localization.StringTable.ila());
        sb.AppendLine(Localization.StringTable.imp());
        sb.AppendLine(Localization.StringTable.imq());
        sb.AppendLine(Localization.StringTable.imr());
        sb.AppendLine(Localization.StringTable.ims());
        sb.AppendLine(Localization.StringTable.imt());
        sb.AppendLine(Localization.StringTable.imu());
        sb.AppendLine(Localization.StringTable.imv());
        sb.AppendLine(Localization.StringTable.imw());
        sb.AppendLine(Localization.StringTable.imx());
        sb.AppendLine(Localization.StringTable.ilr());
        sb.AppendLine(Localization.StringTable.imy());
        sb.AppendLine(Localization.StringTable.imz());
        using (List<PylonDesignResult>.Enumerator enumerator = this._results.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                PylonDesignResult item = enumerator.Current;
                // The row style value has three outcomes. A failed row gets inb, a successful row
                // with the near-limit status gets inc, and every other row gets ina. Failure is
                // tested first, so a failed row never gets inc.
                string value = Localization.StringTable.ina();
                if (!item.IsSuccess)
                {
                    value = Localization.StringTable.inb();
                }
                else if (item.StatusText == Localization.StringTable.ige())
                {
                    value = Localization.StringTable.inc();
                }
                // A non-blank failure reason is appended to the comment after the cuq() separator,
                // and the combined text is trimmed so a blank comment does not leave leading
                // whitespace.
                string text = item.Comment;
                if (!string.IsNullOrWhiteSpace(item.FailureReason))
                {
                    text = (text + Localization.StringTable.cuq() + item.FailureReason).Trim();
                }
                sb.AppendLine(Localization.StringTable.ind() + value + Localization.StringTable.ine() + PylonReportBuilder.EscapeText(item.StatusText) + Localization.StringTable.inf());
                sb.AppendLine(Localization.StringTable.ilp() + item.RowNumber.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ing() + value + Localization.StringTable.inf() + PylonReportBuilder.EscapeText(item.StatusText) + Localization.StringTable.inh());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(item.PylonId) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + item.FloorNumber.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + item.ColumnNumber.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(item.ObjectName) + Localization.StringTable.ilq());
                // The world position is written to 3 decimals, in the same X, Y, Z order in which
                // AddResult stored it.
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.X, 3) + Localization.StringTable.ini() + PylonReportBuilder.FormatNumber(item.Y, 3) + Localization.StringTable.ini() + PylonReportBuilder.FormatNumber(item.Z, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(item.ModeName) + Localization.StringTable.ilq());
                // The initial and resulting sizes appear side by side. Rebar and forces come only
                // from the resulting snapshot.
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatSize(item.Initial) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.iln() + PylonReportBuilder.FormatSize(item.Result) + Localization.StringTable.ilo());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatRebar(item.Result) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatForces(item.Result) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.ForceNUtilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.StrainCompressedRebar, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.StrainCompressedConcrete, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.PunchingConcrete, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatNumber(item.StabilityUtilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.iln() + PylonReportBuilder.FormatNumber(item.Utilization, 3) + Localization.StringTable.ilo());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(text) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilr());
            }
        }
        sb.AppendLine(Localization.StringTable.inj());
        sb.AppendLine(Localization.StringTable.ijo());
        sb.AppendLine(Localization.StringTable.iim());
    }

    /// <summary>
    /// Rounds width and length to whole numbers and joins them with cwr(). This is the same shape
    /// as PylonDesignResult.SizeKey, and a null snapshot gives hf().
    /// </summary>
    private static string FormatSize(PylonReportBuilder.PylonSnapshot p)
    {
        if (p == null) { return Localization.StringTable.hf(); }
        return PylonReportBuilder.FormatNumber(p.WidthMm, 0) + Localization.StringTable.cwr() + PylonReportBuilder.FormatNumber(p.LengthMm, 0);
    }

    /// <summary>
    /// Builds the report and writes it to disk. CreateDirectory does nothing when the folder
    /// already exists. The file name depends only on CalculationId2, so saving twice in one run
    /// overwrites the file, and so do two runs whose ids format the same. I/O exceptions are not
    /// caught and reach the caller. Encoding.UTF8 also writes a byte order mark.
    /// </summary>
    public string SaveReport(bool openReport = true)
    {
        string text = this.GetReportDirectory();
        Directory.CreateDirectory(text);
        string text2 = Localization.StringTable.iny() + this.CalculationId2 + Localization.StringTable.inz();
        string text3 = Path.Combine(text, text2);
        File.WriteAllText(text3, this.BuildReport(), Encoding.UTF8);
        this.LastReportPath = text3;
        if (openReport)
        {
            // Adds the ioa() prefix and replaces each iob() substring in the path with cwk()
            // before handing the result to Application.OpenURL.
            Application.OpenURL(Localization.StringTable.ioa() + text3.Replace(Localization.StringTable.iob(), Localization.StringTable.cwk()));
        }
        return text3;
    }

    /// <summary>
    /// Set by BeginCalculation and only displayed as a parameter row.
    /// </summary>
    public float DesignLoadFactor { get; private set; }

    /// <summary>
    /// Records one pylon. Both snapshots are cloned, so later changes the caller makes to its own
    /// snapshot objects do not change the stored row. A pylon that BeginCalculation did not see, or
    /// whose height or position falls outside the tolerance, gets floor or column number 0.
    /// </summary>
    public void AddResult(GameObject pylon, PylonReportBuilder.PylonSnapshot initial, PylonReportBuilder.PylonSnapshot result, bool success, string modeName, string comment, IReadOnlyList<float> ratios = null, string failureReason = "")
    {
        // With no initial snapshot, the values are parsed from the pylon's child object name. With
        // a null pylon as well, that gives an all-zero snapshot.
        PylonReportBuilder.PylonSnapshot pylonSnapshot = (initial != null) ? initial.Clone() : this.ParseSnapshot(pylon);
        // With no result snapshot, the result becomes a separate copy of the initial one, so the
        // two can be changed independently.
        PylonReportBuilder.PylonSnapshot pylonSnapshot2 = (result != null) ? result.Clone() : pylonSnapshot.Clone();
        PylonDesignResult pylonDesignResult = new PylonDesignResult();
        pylonDesignResult.RowNumber = this._results.Count + 1;
        pylonDesignResult.CalculationId = this.CalculationId2;
        pylonDesignResult.MethodName = this.DesignMethod;
        pylonDesignResult.ModeName = modeName ?? Localization.StringTable.hf();
        // The object name is stored first because the pylon id is extracted from it on the next
        // line.
        pylonDesignResult.ObjectName = ((pylon != null) ? pylon.name : Localization.StringTable.hf());
        pylonDesignResult.PylonId = PylonReportBuilder.ExtractPylonId(pylonDesignResult.ObjectName);
        pylonDesignResult.FloorNumber = this.GetFloorNumber(pylon);
        pylonDesignResult.ColumnNumber = this.GetColumnNumber(pylon);
        pylonDesignResult.IsSuccess = success;
        pylonDesignResult.Comment = (comment ?? Localization.StringTable.hf());
        pylonDesignResult.FailureReason = (failureReason ?? Localization.StringTable.hf());
        pylonDesignResult.Initial = pylonSnapshot;
        pylonDesignResult.Result = pylonSnapshot2;
        pylonDesignResult.ConcreteClass = this.ConcreteClass2;
        pylonDesignResult.RebarClass = this.RebarClass2;
        // With a null pylon, X, Y and Z stay at 0.
        if (pylon != null)
        {
            pylonDesignResult.X = pylon.transform.position.x;
            pylonDesignResult.Y = pylon.transform.position.y;
            pylonDesignResult.Z = pylon.transform.position.z;
        }
        // ApplyRatios must run before UpdateStatus, because the status is decided from the
        // Utilization and ArmPercent that ApplyRatios sets.
        this.ApplyRatios(pylonDesignResult, ratios);
        this.UpdateStatus(pylonDesignResult);
        this._results.Add(pylonDesignResult);
    }

    /// <summary>
    /// Writes one row per FloorNumber, in ascending numeric order. Pylons that matched no stored
    /// level have floor 0 and so form the first row. Each row gives the count, the status counts,
    /// the average and max of Utilization and ArmPercent, and up to 12 distinct sizes.
    /// </summary>
    private void AppendFloorTable(StringBuilder sb)
    {
        sb.AppendLine(Localization.StringTable.ijb());
        sb.AppendLine(Localization.StringTable.iok());
        sb.AppendLine(Localization.StringTable.ikx());
        sb.AppendLine(Localization.StringTable.iky());
        sb.AppendLine(Localization.StringTable.ikz());
        sb.AppendLine(Localization.StringTable.imi());
        sb.AppendLine(Localization.StringTable.ilb());
        sb.AppendLine(Localization.StringTable.ile());
        sb.AppendLine(Localization.StringTable.ilf());
        sb.AppendLine(Localization.StringTable.ilg());
        sb.AppendLine(Localization.StringTable.ilh());
        sb.AppendLine(Localization.StringTable.ili());
        sb.AppendLine(Localization.StringTable.ilj());
        sb.AppendLine(Localization.StringTable.ilk());
        sb.AppendLine(Localization.StringTable.ilc());
        sb.AppendLine(Localization.StringTable.ill());
        IEnumerable<IGrouping<int, PylonDesignResult>> enumerable = Enumerable.GroupBy<PylonDesignResult, int>(this._results, (PylonDesignResult r) => r.FloorNumber);
        using (IEnumerator<IGrouping<int, PylonDesignResult>> enumerator = Enumerable.OrderBy<IGrouping<int, PylonDesignResult>, int>(enumerable, (IGrouping<int, PylonDesignResult> g) => g.Key).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                IGrouping<int, PylonDesignResult> group = enumerator.Current;
                List<PylonDesignResult> list = Enumerable.ToList<PylonDesignResult>(group);
                sb.AppendLine(Localization.StringTable.ilm());
                sb.AppendLine(Localization.StringTable.ilp() + group.Key.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + list.Count.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountOk(list).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountWarnings(list).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountFailed(list).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatAverage(list, (PylonDesignResult r) => r.Utilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatMax(list, (PylonDesignResult r) => r.Utilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatAverage(list, (PylonDesignResult r) => r.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatMax(list, (PylonDesignResult r) => r.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(PylonReportBuilder.JoinLimited(Enumerable.Select<PylonDesignResult, string>(list, (PylonDesignResult r) => PylonReportBuilder.GetSizeKey(r)), 12)) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilr());
            }
        }
        sb.AppendLine(Localization.StringTable.ils());
        sb.AppendLine(Localization.StringTable.iim());
        sb.AppendLine(Localization.StringTable.ija());
    }

    /// <summary>
    /// Assigns one of three statuses. A failed result gets iol(). A successful result near its
    /// limit gets ige(), with an explanation added to Comment. Any other result gets igf(). A null
    /// result is ignored.
    /// </summary>
    private void UpdateStatus(PylonDesignResult result)
    {
        if (result == null)
        {
            return;
        }
        if (!result.IsSuccess)
        {
            result.StatusText = Localization.StringTable.iol();
            return;
        }
        // A result is near its limit when Utilization is at least 0.95, or when ArmPercent reaches
        // 90% of ArmLimitPercent. Example: with a limit of 4.0 the threshold is 3.6, so ArmPercent
        // 3.7 triggers even at utilization 0.6. A limit of 0.001 or less turns the reinforcement
        // check off.
        bool flag = result.Utilization >= 0.95f;
        bool flag2 = this.ArmLimitPercent > 0.001f && result.ArmPercent >= this.ArmLimitPercent * 0.9f;
        if (flag || flag2)
        {
            result.StatusText = Localization.StringTable.ige();
            List<string> list = new List<string>();
            if (flag)
            {
                list.Add(Localization.StringTable.iom() + PylonReportBuilder.FormatNumber(result.Utilization, 3) + Localization.StringTable.ion());
            }
            if (flag2)
            {
                list.Add(Localization.StringTable.ioo() + PylonReportBuilder.FormatNumber(result.ArmPercent, 3) + Localization.StringTable.iop() + PylonReportBuilder.FormatNumber(this.ArmLimitPercent, 3));
            }
            // The explanation is the ior() prefix, then the triggered parts joined by cqy(), then
            // the jq() suffix. Each part shows the value rounded to 3 decimals.
            string text = (list.Count > 0) ? (Localization.StringTable.ior() + string.Join(Localization.StringTable.cqy(), list.ToArray()) + Localization.StringTable.jq()) : Localization.StringTable.ioq();
            // A blank comment is replaced by the explanation. A non-blank comment gets the
            // explanation appended after cuq(), unless it already contains ios(), in which case it
            // is left as it is.
            if (string.IsNullOrWhiteSpace(result.Comment))
            {
                result.Comment = text;
                return;
            }
            if (!result.Comment.Contains(Localization.StringTable.ios()))
            {
                result.Comment = result.Comment.Trim() + (Localization.StringTable.cuq() + text);
                return;
            }
        }
        else
        {
            result.StatusText = Localization.StringTable.igf();
        }
    }

    /// <summary>
    /// Writes four lines per card, with both the label and the value escaped.
    /// </summary>
    private static void AppendSummaryCard(StringBuilder sb, string label, string value)
        {
            sb.AppendLine(Localization.StringTable.ipg()); sb.AppendLine(Localization.StringTable.iph() + EscapeText(label) + Localization.StringTable.iim()); sb.AppendLine(Localization.StringTable.ipi() + EscapeText(value) + Localization.StringTable.iim()); sb.AppendLine(Localization.StringTable.iim()); }

    /// <summary>
    /// Set by BeginCalculation and only displayed as a parameter row.
    /// </summary>
    public string DesignCode { get; private set; }

    /// <summary>
    /// Uses only successful rows and drops NaN and infinite values. If nothing is left it returns
    /// the rw() placeholder instead of a number. Example: ok 0.7, ok NaN and failed 1.3 give 0.7.
    /// </summary>
    private static string FormatMax(IEnumerable<PylonDesignResult> items, Func<PylonDesignResult, float> selector, int decimals)
    {
        List<float> list = Enumerable.ToList<float>(Enumerable.Where<float>(Enumerable.Select<PylonDesignResult, float>(Enumerable.Where<PylonDesignResult>(items, (PylonDesignResult r) => r.IsSuccess), selector), (float v) => !float.IsNaN(v) && !float.IsInfinity(v)));
        if (list.Count == 0)
        {
            return Localization.StringTable.rw();
        }
        return PylonReportBuilder.FormatNumber(Enumerable.Max(list), decimals);
    }

    /// <summary>
    /// Counts successful rows whose status is the near-limit value set by UpdateStatus.
    /// </summary>
    private static int CountWarnings(IEnumerable<PylonDesignResult> items)
    {
        return Enumerable.Count<PylonDesignResult>(items, (PylonDesignResult r) => r.IsSuccess && r.StatusText == Localization.StringTable.ige());
    }

    /// <summary>
    /// Needs at least 11 ratios. With a null or shorter list, every ratio field keeps its default
    /// of 0, so Utilization is 0 and the row can only get the near-limit status through the
    /// reinforcement check. UltimateN and NWithDeflection copy two of the stored values.
    /// </summary>
    private void ApplyRatios(PylonDesignResult result, IReadOnlyList<float> ratios)
        {
            if (result == null || ratios == null || ratios.Count < 11)
            { return; }
            result.ArmPercent = ratios[0];
            result.ForceNUtilization = ratios[1];
            result.StrainCompressedRebar = ratios[2];
            result.StrainCompressedConcrete = ratios[3];
            result.MomentDiagnostic = ratios[4];
            result.PunchingConcrete = ratios[9];
            result.StabilityUtilization = ratios[10];
            result.UltimateN = result.ForceNUtilization;
            result.NWithDeflection = result.StabilityUtilization;
            // Utilization is the largest absolute value among five ratios, ignoring non-finite
            // ones. Example: 0.82, -1.05, 0.4, 0.3 and NaN give 1.05. MomentDiagnostic is stored
            // but not included.
            result.Utilization = MaxAbs(result.ForceNUtilization, result.StrainCompressedRebar, result.StrainCompressedConcrete, result.PunchingConcrete, result.StabilityUtilization);
        }

    /// <summary>
    /// Writes one line made of isr(), the escaped label, iss(), the escaped value and ist().
    /// </summary>
    private static void AppendParameterRow(StringBuilder sb,string label,string value){sb.AppendLine(Localization.StringTable.isr()+ PylonReportBuilder.EscapeText(label)+Localization.StringTable.iss()+ PylonReportBuilder.EscapeText(value)+Localization.StringTable.ist());}

    /// <summary>
    /// Matches world X and Z against the stored centers. Each axis is tested separately against the
    /// tolerance, so the match area is a square, not a circle. The result is the 1-based index of
    /// the first match in sorted order, or 0. Example: centers sorted as (0,0), (0,6), (5,0) and a
    /// pylon at (0.004, 6.0) give column 2.
    /// </summary>
    private int GetColumnNumber(GameObject pylon)
    {
        if (pylon == null) { return 0; }
        float x = pylon.transform.position.x;
        float y = pylon.transform.position.z;
        for (int j = 0; j < this._pylonCenters.Count; j++)
        {
            Vector2 rhs = this._pylonCenters[j];
            if (Mathf.Abs(rhs.x - x) <= this._positionToleranceM && Mathf.Abs(rhs.y - y) <= this._positionToleranceM)
            {
                return j + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Falls back to the iun() placeholder when the item is null or its key is blank.
    /// </summary>
    private static string GetRebarKey(PylonDesignResult item)
    {
        if (item == null) { return Localization.StringTable.iun(); }
        if (!string.IsNullOrWhiteSpace(item.RebarKey)) { return item.RebarKey; }
        return Localization.StringTable.iun();
    }

    /// <summary>
    /// Keeps only positive floor numbers, so pylons that matched no level (floor 0) are left out.
    /// The values are made distinct, sorted numerically and joined with ctl(). Example: 3, 0, 1, 3
    /// give 1 and 3. With nothing left it returns rw().
    /// </summary>
    private static string JoinFloorNumbers(IEnumerable<int> values)
    {
        List<string> list = Enumerable.ToList<string>(Enumerable.Select<int, string>(Enumerable.OrderBy<int, int>(Enumerable.Distinct<int>(Enumerable.Where<int>(values, (int v) => v > 0)), (int v) => v), (int v) => v.ToString(CultureInfo.InvariantCulture)));
        if (list.Count == 0)
        {
            return Localization.StringTable.rw();
        }
        return string.Join(Localization.StringTable.ctl(), list.ToArray());
    }

    /// <summary>
    /// Writes axial force, moment and shear to 3 decimals. ParseSnapshot never sets moment or
    /// shear, so those two are non-zero only for snapshots built by CreateSnapshot or set by the
    /// caller.
    /// </summary>
    private static string FormatForces(PylonReportBuilder.PylonSnapshot p)
    {
        if (p == null) { return Localization.StringTable.hf(); }
        return Localization.StringTable.iuo() + PylonReportBuilder.FormatNumber(p.AxialForce, 3) + Localization.StringTable.iup() + PylonReportBuilder.FormatNumber(p.Moment, 3) + Localization.StringTable.iuq() + PylonReportBuilder.FormatNumber(p.ShearForce, 3);
    }

    /// <summary>
    /// Returns the hf() placeholder instead of throwing for a null array or an out-of-range index,
    /// so a short name string just leaves fields unparsed.
    /// </summary>
    private static string GetPart(string[] parts, int index)
    {
        if (parts == null) { return Localization.StringTable.hf(); }
        if (index < 0 || index >= parts.Length) { return Localization.StringTable.hf(); }
        return parts[index];
    }

    /// <summary>
    /// Set by BeginCalculation, with null replaced by hf(). BuildReport writes it only when it has
    /// visible characters.
    /// </summary>
    public string ReportNote { get; private set; }

    /// <summary>
    /// Applies five substring replacements in a fixed order, each to the output of the one before,
    /// so reordering them can change the result. Null or empty input gives hf().
    /// </summary>
    private static string EscapeText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return Localization.StringTable.hf();
        }
        return value.Replace(Localization.StringTable.iuu(), Localization.StringTable.iuv()).Replace(Localization.StringTable.iuw(), Localization.StringTable.iux()).Replace(Localization.StringTable.iuy(), Localization.StringTable.iuz()).Replace(Localization.StringTable.etd(), Localization.StringTable.iva()).Replace(Localization.StringTable.esb(), Localization.StringTable.ivb());
    }

    /// <summary>
    /// Writes four fixed lines directly after AppendHeadPartOne.
    /// </summary>
    private static void AppendHeadPartTwo(StringBuilder sb)
    {
        sb.AppendLine(Localization.StringTable.ivg());
        sb.AppendLine(Localization.StringTable.ivh());
        sb.AppendLine(Localization.StringTable.ivi());
        sb.AppendLine(Localization.StringTable.ivj());
    }

    /// <summary>
    /// Falls back to the iun() placeholder when the item is null or its key is blank.
    /// </summary>
    private static string GetSizeKey(PylonDesignResult item)
    {
        if (item == null) { return Localization.StringTable.iun(); }
        if (!string.IsNullOrWhiteSpace(item.SizeKey)) { return item.SizeKey; }
        return Localization.StringTable.iun();
    }

    /// <summary>
    /// Writes the floor, size and rebar tables; the order sets their order in the report.
    /// </summary>
    private void AppendGroupTables(StringBuilder sb){this.AppendFloorTable(sb);this.AppendSizeTable(sb);this.AppendRebarTable(sb);}

    /// <summary>
    /// Set by BeginCalculation and copied into each result at AddResult time, so rows keep the
    /// value that was current when they were added.
    /// </summary>
    public string ConcreteClass2 { get; private set; }

    /// <summary>
    /// Reads the name of the pylon's second child and splits it on ';'. Fields 4 to 12 fill the
    /// geometry and reinforcement values, with field 9 rounded to an integer bar count, and field
    /// 13 fills the axial force. Moment, ShearForce and EccentricityMm are never set here.
    /// </summary>
    public PylonReportBuilder.PylonSnapshot ParseSnapshot(GameObject pylon)
    {
        PylonReportBuilder.PylonSnapshot pylonSnapshot = new PylonReportBuilder.PylonSnapshot();
        if (pylon == null)
        {
            return pylonSnapshot;
        }
        try
        {
            // GetChild(1) throws when the pylon has fewer than two children. The catch below
            // swallows any exception, so fields parsed before the failure keep their values and
            // the rest stay 0.
            string[] array = pylon.transform.GetChild(1).name.Split(new char[]
            {
                ';'
            });
            pylonSnapshot.WidthMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 4));
            pylonSnapshot.LengthMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 5));
            pylonSnapshot.HeightMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 6));
            pylonSnapshot.CoverMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 7));
            pylonSnapshot.AngleDeg = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 8));
            pylonSnapshot.NumRebar = Mathf.RoundToInt(PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 9)));
            pylonSnapshot.DiamRebarMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 10));
            pylonSnapshot.DiamTransMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 11));
            pylonSnapshot.StepTransMm = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 12));
            pylonSnapshot.AxialForce = PylonReportBuilder.ParseFloat(PylonReportBuilder.GetPart(array, 13));
        }
        catch (Exception)
        {
        }
        return pylonSnapshot;
    }

    /// <summary>
    /// Used by UpdateStatus for the 90% reinforcement check and shown as a parameter row.
    /// </summary>
    public float ArmLimitPercent { get; private set; }

    /// <summary>
    /// Returns a fixed subfolder under Application.persistentDataPath. It does not create the
    /// folder; SaveReport does that.
    /// </summary>
    public string GetReportDirectory()
    {
        return Path.Combine(Application.persistentDataPath, Localization.StringTable.xf());
    }

    /// <summary>
    /// Math.Round on the widened value uses the default round-half-to-even rule, and the invariant
    /// culture gives a '.' separator with no trailing zeros. Examples: 2.5 at 0 decimals gives "2",
    /// 3.5 gives "4", and 1.2 at 3 decimals gives "1.2".
    /// </summary>
    private static string FormatNumber(float value, int decimals)
    {
        return Math.Round(value, decimals).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads each input field on its own, so a missing or unparseable field only zeroes its own
    /// value. The bar count goes through Mathf.RoundToInt, which rounds halves to even, so 2.5
    /// becomes 2.
    /// </summary>
    public PylonReportBuilder.PylonSnapshot CreateSnapshot(TMP_InputField widthField, TMP_InputField lengthField, TMP_InputField heightField, TMP_InputField coverField, TMP_InputField angleField, TMP_InputField numRebarField, TMP_InputField rebarDiameterField, TMP_InputField transDiameterField, TMP_InputField transStepField, TMP_InputField nField, TMP_InputField mField, TMP_InputField qField, TMP_InputField eccentricityField)
    {
        return new PylonReportBuilder.PylonSnapshot
        {
            WidthMm = ReadField(widthField),
            LengthMm = ReadField(lengthField),
            HeightMm = ReadField(heightField),
            CoverMm = ReadField(coverField),
            AngleDeg = ReadField(angleField),
            NumRebar = Mathf.RoundToInt(ReadField(numRebarField)),
            DiamRebarMm = ReadField(rebarDiameterField),
            DiamTransMm = ReadField(transDiameterField),
            StepTransMm = ReadField(transStepField),
            AxialForce = ReadField(nField),
            Moment = ReadField(mField),
            ShearForce = ReadField(qField),
            EccentricityMm = ReadField(eccentricityField)
        };
    }

    /// <summary>
    /// Starts a new run. It discards earlier results and lookup lists and resets every parameter
    /// property, replacing null strings with hf(). The tolerance is stored before any level or
    /// center is collected, so de-duplication uses the new value. With a null pylon sequence only
    /// the parameters are reset, and every later pylon gets floor and column 0.
    /// </summary>
    public void BeginCalculation(string calculationMethodName, IEnumerable<GameObject> pylons, string designCode, string concreteClass, string rebarClass, float designLoadFactor, float armLimitPercent, int exposureClass, int seismicClass, bool isSeismicDesign, bool isDetailedOutput, string reportNote = "", float positionTolerance = 0.01f)
    {
        this._results.Clear();
        this._floorLevels.Clear();
        this._pylonCenters.Clear();
        this._positionToleranceM = positionTolerance;
        // The time is captured once, and the id is formatted from it with the ixv() pattern under
        // the invariant culture, so the id and the displayed time describe the same moment.
        this.CalculationTime = DateTime.Now;
        this.CalculationId2 = this.CalculationTime.ToString(Localization.StringTable.ixv(), CultureInfo.InvariantCulture);
        this.DesignMethod = ((calculationMethodName != null) ? calculationMethodName : Localization.StringTable.hf());
        this.DesignCode = ((designCode != null) ? designCode : Localization.StringTable.hf());
        this.ConcreteClass2 = ((concreteClass != null) ? concreteClass : Localization.StringTable.hf());
        this.RebarClass2 = ((rebarClass != null) ? rebarClass : Localization.StringTable.hf());
        this.DesignLoadFactor = designLoadFactor;
        this.ArmLimitPercent = armLimitPercent;
        this.ExposureClass = exposureClass;
        this.SeismicClass = seismicClass;
        this.IsSeismicDesign = isSeismicDesign;
        this.IsDetailedOutput = isDetailedOutput;
        this.ReportNote = ((reportNote != null) ? reportNote : Localization.StringTable.hf());
        if (pylons == null)
        {
            return;
        }
        // Null entries in the sequence are skipped.
        foreach (GameObject pylon in pylons)
        {
            if (!(pylon == null))
            {
                this.AddFloorLevel(pylon.transform.position.y);
                this.AddPylonCenter(new Vector2(pylon.transform.position.x, pylon.transform.position.z));
            }
        }
        // Sorting after collection numbers floors from the lowest height up. Each stored level is
        // the Y of the first pylon seen at that height. Example: Ys 3.0, 0.0 and 3.004 with
        // tolerance 0.01 give levels 0.0 and 3.0, so floors 1 and 2.
        this._floorLevels.Sort();
        // Orders centers by X, with ties broken by Z, which fixes the column numbering.
        this._pylonCenters.Sort((Vector2 a, Vector2 b) =>
        {
            int num = a.x.CompareTo(b.x);
            if (num != 0)
            {
                return num;
            }
            return a.y.CompareTo(b.y);
        });
    }

    /// <summary>
    /// A name that starts with the qa() prefix, in any case, returns the rest of the name
    /// unchanged. Any other name returns all its digit characters joined together, so a name like
    /// "B12-3" gives "123", and a name with no digits gives an empty id. char.IsDigit accepts any
    /// Unicode decimal digit.
    /// </summary>
    private static string ExtractPylonId(string objectName)
    {
        if (string.IsNullOrWhiteSpace(objectName))
        {
            return Localization.StringTable.hf();
        }
        if (objectName.StartsWith(Localization.StringTable.qa(), StringComparison.OrdinalIgnoreCase))
        {
            return objectName.Substring(Localization.StringTable.qa().Length);
        }
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < objectName.Length; i++)
        {
            if (char.IsDigit(objectName[i]))
            {
                stringBuilder.Append(objectName[i]);
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Set by BeginCalculation and written into the report with the invariant culture.
    /// </summary>
    public int SeismicClass { get; private set; }

    /// <summary>
    /// Adds the center unless an existing one lies within tolerance on both axes. Merging depends
    /// on order: the first position seen stays as the stored representative.
    /// </summary>
    private void AddPylonCenter(Vector2 center)
    {
        for (int i = 0; i < this._pylonCenters.Count; i++)
        {
            Vector2 lhs = this._pylonCenters[i];
            if (Mathf.Abs(lhs.x - center.x) <= this._positionToleranceM && Mathf.Abs(lhs.y - center.y) <= this._positionToleranceM)
            {
                return;
            }
        }
        this._pylonCenters.Add(center);
    }

    public string RebarClass2 { get; private set; }

    public string CalculationId2 { get; private set; }

    /// <summary>
    /// Counts successful rows whose status is the igf() value that UpdateStatus gives to rows not
    /// near their limit.
    /// </summary>
    private static int CountOk(IEnumerable<PylonDesignResult> items)
    {
        return Enumerable.Count<PylonDesignResult>(items, (PylonDesignResult r) => r.IsSuccess && r.StatusText == Localization.StringTable.igf());
    }

    /// <summary>
    /// Starts from 0, so the result is never negative. An empty array, a null array or all
    /// non-finite values give 0.
    /// </summary>
    private static float MaxAbs(params float[] values)
    {
        float num = 0f;
        if (values == null)
        {
            return num;
        }
        for (int i = 0; i < values.Length; i++)
        {
            float num2 = values[i];
            if (!float.IsNaN(num2) && !float.IsInfinity(num2))
            {
                num2 = Mathf.Abs(num2);
                if (num2 > num)
                {
                    num = num2;
                }
            }
        }
        return num;
    }

    /// <summary>
    /// Drops blank entries, removes duplicates and sorts the rest with the default string comparer.
    /// If more than limit remain, it keeps the first limit and adds jaq() followed by the number
    /// left out. Example: 15 distinct sizes with a limit of 12 give 12 sizes and a marker with 3. A
    /// limit of 0 or less means no truncation, and empty input gives rw().
    /// </summary>
    private static string JoinLimited(IEnumerable<string> values, int limit)
    {
        List<string> list = Enumerable.ToList<string>(Enumerable.OrderBy<string, string>(Enumerable.Distinct<string>(Enumerable.Where<string>(values, (string v) => !string.IsNullOrWhiteSpace(v))), (string v) => v));
        if (list.Count == 0)
        {
            return Localization.StringTable.rw();
        }
        if (limit > 0 && list.Count > limit)
        {
            int num = list.Count - limit;
            list = Enumerable.ToList<string>(Enumerable.Take<string>(list, limit));
            list.Add(Localization.StringTable.jaq() + num.ToString());
        }
        return string.Join(Localization.StringTable.ctl(), list.ToArray());
    }

    /// <summary>
    /// Set by BeginCalculation and written into the report with the invariant culture.
    /// </summary>
    public int ExposureClass { get; private set; }

    /// <summary>
    /// Set by BeginCalculation and only shown as a parameter row. BuildReport writes the same
    /// sections whatever its value.
    /// </summary>
    public bool IsDetailedOutput { get; private set; }

    /// <summary>
    /// Returns the live list behind a read-only interface. A reference taken earlier reflects later
    /// AddResult calls, and is emptied when BeginCalculation clears the list.
    /// </summary>
    public IReadOnlyList<PylonDesignResult> Results
    {
        get
        {
            return this._results;
        }
    }

    /// <summary>
    /// Matches the pylon's world Y against the sorted levels and returns the 1-based index of the
    /// first level within tolerance, or 0 when none matches.
    /// </summary>
    private int GetFloorNumber(GameObject pylon)
    {
        if (pylon == null) { return 0; }
        float y = pylon.transform.position.y;
        for (int j = 0; j < this._floorLevels.Count; j++)
        {
            if (Mathf.Abs(this._floorLevels[j] - y) <= this._positionToleranceM)
            {
                return j + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Write-only; SaveReport stores the path it has just written here.
    /// </summary>
    private string LastReportPath
    {
        set
        {
            this._lastReportPath = value;
        }
    }

    /// <summary>
    /// Writes one row per distinct SizeKey. The groups are ordered by the text of FormatSizeKey's
    /// reformatted key, not numerically. Each row gives the count, the distinct floors, the status
    /// counts, and the average and max of Utilization and ArmPercent over successful rows.
    /// </summary>
    private void AppendSizeTable(StringBuilder sb)
    {
        sb.AppendLine(Localization.StringTable.ijb());
        sb.AppendLine(Localization.StringTable.jbi());
        sb.AppendLine(Localization.StringTable.ikx());
        sb.AppendLine(Localization.StringTable.iky());
        sb.AppendLine(Localization.StringTable.ikz());
        sb.AppendLine(Localization.StringTable.jbj());
        sb.AppendLine(Localization.StringTable.ilb());
        sb.AppendLine(Localization.StringTable.ild());
        sb.AppendLine(Localization.StringTable.ile());
        sb.AppendLine(Localization.StringTable.ilf());
        sb.AppendLine(Localization.StringTable.ilg());
        sb.AppendLine(Localization.StringTable.ilh());
        sb.AppendLine(Localization.StringTable.ili());
        sb.AppendLine(Localization.StringTable.ilj());
        sb.AppendLine(Localization.StringTable.ilk());
        sb.AppendLine(Localization.StringTable.ill());
        IEnumerable<IGrouping<string, PylonDesignResult>> enumerable = Enumerable.GroupBy<PylonDesignResult, string>(this._results, (PylonDesignResult r) => PylonReportBuilder.GetSizeKey(r));
        using (IEnumerator<IGrouping<string, PylonDesignResult>> enumerator = Enumerable.OrderBy<IGrouping<string, PylonDesignResult>, string>(enumerable, (IGrouping<string, PylonDesignResult> g) => PylonReportBuilder.FormatSizeKey(g.Key)).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                IGrouping<string, PylonDesignResult> group = enumerator.Current;
                List<PylonDesignResult> floorResults = Enumerable.ToList<PylonDesignResult>(group);
                sb.AppendLine(Localization.StringTable.ilm());
                sb.AppendLine(Localization.StringTable.iln() + PylonReportBuilder.EscapeText(group.Key) + Localization.StringTable.ilo());
                sb.AppendLine(Localization.StringTable.ilp() + floorResults.Count.ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.EscapeText(PylonReportBuilder.JoinFloorNumbers(Enumerable.Select<PylonDesignResult, int>(floorResults, (PylonDesignResult r) => r.FloorNumber))) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountOk(floorResults).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountWarnings(floorResults).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.CountFailed(floorResults).ToString() + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatAverage(floorResults, (PylonDesignResult r) => r.Utilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatMax(floorResults, (PylonDesignResult r) => r.Utilization, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatAverage(floorResults, (PylonDesignResult r) => r.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilp() + PylonReportBuilder.FormatMax(floorResults, (PylonDesignResult r) => r.ArmPercent, 3) + Localization.StringTable.ilq());
                sb.AppendLine(Localization.StringTable.ilr());
            }
        }
        sb.AppendLine(Localization.StringTable.ils());
        sb.AppendLine(Localization.StringTable.iim());
        sb.AppendLine(Localization.StringTable.ija());
    }

    /// <summary>
    /// Adds the height unless a stored level is already within tolerance. As with centers, the
    /// first height seen at a level is the one kept.
    /// </summary>
    private void AddFloorLevel(float level)
    {
        for (int i = 0; i < this._floorLevels.Count; i++)
        {
            if (Mathf.Abs(this._floorLevels[i] - level) <= this._positionToleranceM)
            {
                return;
            }
        }
        this._floorLevels.Add(level);
    }

    /// <summary>
    /// Counts every failed row, whatever its status text.
    /// </summary>
    private static int CountFailed(IEnumerable<PylonDesignResult> items)
    {
        return Enumerable.Count<PylonDesignResult>(items, (PylonDesignResult r) => !r.IsSuccess);
    }

    /// <summary>
    /// Trims the text, turns commas into dots and parses with the invariant culture, allowing only
    /// a leading sign and a decimal point. Blank or failed input gives 0. Examples: " -2,5 " gives
    /// -2.5, "1e3" gives 0 because exponents are not allowed, and "1,234.5" gives 0 because it
    /// becomes two dots.
    /// </summary>
    private static float ParseFloat(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0f;
        }
        if (float.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float result))
        {
            return result;
        }
        return 0f;
    }

    /// <summary>
    /// Uses the same filters as FormatMax: only successful rows, with NaN and infinite values
    /// dropped, and rw() when nothing is left. Example: ok 0.6, ok 0.9 and failed 2.0 give 0.75.
    /// </summary>
    private static string FormatAverage(IEnumerable<PylonDesignResult> items, Func<PylonDesignResult, float> selector, int decimals)
    {
        List<float> list = Enumerable.ToList<float>(Enumerable.Where<float>(Enumerable.Select<PylonDesignResult, float>(Enumerable.Where<PylonDesignResult>(items, (PylonDesignResult r) => r.IsSuccess), selector), (float v) => !float.IsNaN(v) && !float.IsInfinity(v)));
        if (list.Count == 0)
        {
            return Localization.StringTable.rw();
        }
        return PylonReportBuilder.FormatNumber(Enumerable.Average(list), decimals);
    }

    /// <summary>
    /// Writes four fixed lines after the six opening lines of BuildReport.
    /// </summary>
    private static void AppendHeadPartOne(StringBuilder sb)
    {
        sb.AppendLine(Localization.StringTable.jdo());
        sb.AppendLine(Localization.StringTable.jdp());
        sb.AppendLine(Localization.StringTable.jdq());
        sb.AppendLine(Localization.StringTable.jdr());
    }
    /// <summary>
    /// Plain data for one pylon's geometry, reinforcement and forces. It is filled from UI input
    /// fields by CreateSnapshot or from a child object's name by ParseSnapshot.
    /// </summary>
    [Serializable]
    public class PylonSnapshot
    {
        public float WidthMm;
        public float LengthMm;
        public float HeightMm;
        public float CoverMm;
        public float AngleDeg;
        public int NumRebar;
        public float DiamRebarMm;
        public float DiamTransMm;
        public float StepTransMm;
        public float AxialForce;
        public float Moment;
        public float ShearForce;
        public float EccentricityMm;

        /// <summary>
        /// MemberwiseClone copies every field, and all fields are value types, so the copy shares
        /// no state with the original.
        /// </summary>
        public PylonReportBuilder.PylonSnapshot Clone()
        {
            return (PylonReportBuilder.PylonSnapshot)this.MemberwiseClone();
        }
    }
    /// <summary>
    /// One report row. AddResult fills the identity fields, the snapshots and the position,
    /// ApplyRatios sets the ratio fields, and UpdateStatus sets StatusText and may extend Comment.
    /// </summary>
    [Serializable]
    public class PylonDesignResult
    {
        public int RowNumber;
        public string CalculationId;
        public string MethodName;
        public string ModeName;
        public string ObjectName;
        public string PylonId;
        public int FloorNumber;
        public int ColumnNumber;
        public float X;
        public float Y;
        public float Z;
        public bool IsSuccess;
        /// <summary>
        /// After UpdateStatus this is iol(), ige() or igf(). The counting and styling code
        /// elsewhere compares against those values by string equality.
        /// </summary>
        public string StatusText;
        public string Comment;
        public string FailureReason;
        public PylonReportBuilder.PylonSnapshot Initial;
        public PylonReportBuilder.PylonSnapshot Result;
        public float ArmPercent;
        public float ForceNUtilization;
        public float MomentDiagnostic;
        public float StrainCompressedRebar;
        public float StrainCompressedConcrete;
        public float PunchingConcrete;
        public float StabilityUtilization;
        public float UltimateN;
        public float NWithDeflection;
        /// <summary>
        /// Derived in ApplyRatios as the largest absolute value among the five utilization ratios,
        /// and 0 when no ratios were supplied.
        /// </summary>
        public float Utilization;
        public string ConcreteClass;
        public string RebarClass;

        /// <summary>
        /// Rebuilt from Result on every read, so it follows any later change to the stored
        /// snapshot. It has the same shape as FormatSize and is used to group the size table.
        /// </summary>
        public string SizeKey
        {
            get
            {
                if (Result == null) { return Localization.StringTable.hf(); }
                return PylonReportBuilder.FormatNumber(Result.WidthMm, 0) + Localization.StringTable.cwr() + PylonReportBuilder.FormatNumber(Result.LengthMm, 0);
            }
        }

        /// <summary>
        /// Combines the bar count and the rounded bar diameter with igd(). Transverse bars are not
        /// part of the key, so pylons that differ only in transverse bars share a rebar group.
        /// </summary>
        public string RebarKey
        {
            get
            {
                if (Result == null) { return Localization.StringTable.hf(); }
                return Result.NumRebar.ToString() + Localization.StringTable.igd() + PylonReportBuilder.FormatNumber(Result.DiamRebarMm, 0);
            }
        }
    }
}
