using System;
using System.IO;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's pylon jobs, begun behind the licence gate as RunBIM would open the scene.
public class PylonTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test has its own profile. It is kept here to
    /// look for the report folder.
    /// </summary>
    readonly string profile = Play.NewProfile();

    public PylonTests()
    {
        Play.Start(ST.dor());
    }

    static PylonController Pylon => Play.Find<PylonController>();
    static string Info() => Pylon.InfoPanel.GetComponentInChildren<TMP_Text>(true).text;

    [Fact]
    public void StartUpReadsTheLanguageTheMenuSaved()
    {
        // The language is saved from the menu scene. The editor then starts again on the same
        // profile and must read it.
        Play.Start(ST.dpf());
        Program.Run("set LanguageController.Langvich 1");
        Play.Start(ST.dor());
        Program.Run("click PylonController.SaveDesignReport");

        Assert.Equal(ST.hah(), Info());
        Assert.False(Pylon.SolverFon.activeSelf);
    }

    static GameObject[] Pylons() => Engine.RootObjects.Where(g => g.name.StartsWith(ST.qa())).ToArray();
    /// <summary>
    /// Child 1 is the data child, whose name is the pylon name followed by the record, so cutting
    /// the name leaves ";x;z;…".
    /// </summary>
    static string Record(GameObject pylon) => pylon.transform.GetChild(1).name.Substring(pylon.name.Length);

    // The mouse over a point of the ground, as the scene's camera sees it.
    static void Mouse(float x, float z, string click = "")
    {
        Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(x, 0f, z));
        // Formatted invariant so the screen coordinates keep "." on any culture.
        Program.Run(FormattableString.Invariant($"mouse {p.x} {p.y} {click}"));
    }

    static GameObject Place(float x)
    {
        // The ground point z = 2 m shows in the record as 2000 mm.
        Mouse(x, 2f);
        Program.Run("click PylonController.GreatePylonRebar");
        return Pylons().Single(p => p.name == Pylon.namePylon.GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void PlacingBuildsThePylonWithItsRecordAtTheMouse()
    {
        GameObject pylon = Place(0f);

        // The panel's defaults: width 400, length 400, height 3000, N 2000.
        Assert.Equal(";0;2000;0;400;400;3000;30;0;3;16;8;200;2000", Record(pylon));
        Assert.Equal(14, pylon.layer);
        Mesh mesh = pylon.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh;
        Vector3[] bars = mesh.vertices.Where((v, i) => mesh.colors[i] == Color.red).ToArray();
        Assert.True(bars.Length > 24);
        // Every bar lies within 0.2 m of the centre (0, 2), inside the 400 mm section.
        Assert.All(bars, v => Assert.True(Math.Abs(v.x) < 0.2f && Math.Abs(v.z - 2f) < 0.2f, v.ToString()));
    }

    [Fact]
    public void ClickingAPylonFillsTheFieldsFromItsRecord()
    {
        GameObject first = Place(0f);
        // The panel is changed after the first pylon is placed. Clicking that pylon must bring
        // back its own 400 and 2000, not these values.
        Program.Run("set PylonController.widthPilon 600");
        Program.Run("set PylonController.NormalForceInput 1500");
        Place(6f);

        Mouse(0f, 2f, "click");

        Assert.Equal(first.name, Pylon.namePylon.GetComponent<TMP_Text>().text);
        Assert.Equal("400", Pylon.widthPilon.text);
        Assert.Equal("2000", Pylon.NormalForceInput.text);
    }

    [Fact]
    public void RebuildingReplacesTheSelectedPylonInPlace()
    {
        GameObject old = Place(6f);
        Program.Run("set PylonController.widthPilon 600");
        Program.Run("click PylonController.ApplyPylonParameters");
        // Rebuilding takes some frames before the new pylon is in place.
        Program.Run("frames 10");

        GameObject rebuilt = Pylons().Single();
        // The rebuilt pylon has a new name but keeps x 6000 and takes the new width 600.
        Assert.NotEqual(old.name, rebuilt.name);
        Assert.Equal(";6000;2000;0;600;400;3000;30;0;3;16;8;200;2000", Record(rebuilt));
    }

    // 200 x 500 x 3000, B30 (Rb 17 MPa), 2 x 2 bars of 16 mm A500 (Rsc limited to 400 MPa): N ult = 17000 x 0.1 + 400000 x
    // 0.000804 = 2022 kN, so 1500 kN uses 0.742 of it; reinforcement 0.000804 / 0.1 = 0.8 %. Buckling about the thin side
    // (EI = 0.15 Eb I / (1.75 x 0.45) + 0.7 Es Is), with the accidental eccentricity only (M 50 kN·m acts along the
    // length): 0.572 of the critical force (0.078 about the long side).
    [Fact]
    public void SectionCheckShowsTheUtilisations()
    {
        foreach (string field in new[] { "widthPilon 200", "lengthPilon 500", "numRebarX 2", "NormalForceInput 1500", "BetonKlass 5", "BendingMomentInput 50" })
            Program.Run("set PylonController." + field);
        Place(0f);
        Program.Run("click PylonController.CalculatePylon");

        string[] lines = Info().Split('\n');
        Assert.Equal(ST.hbl() + "0.742", lines[0]);
        Assert.Equal(ST.hbo().Trim('\n') + "0.8", lines[3]);
        Assert.Equal(ST.hbq().Trim('\n') + "0.572", lines[5]);
    }

    // Length 400 kept: 200 mm wide can't carry 2000 kN within 4 % and the 50 mm bar spacing; 250 mm takes 2 x 4 bars of
    // 16 mm (1.61 %): N ult = 14500 x 0.1 + 400000 x 0.001608 = 2093 kN, 2000 kN uses 0.955 of it.
    [Fact]
    public void OptimisingPicksTheLightestPassingSectionAndRebuildsIt()
    {
        Place(0f);
        Program.Run("click PylonController.ModifiPilon");
        Program.Run("frames 10");

        GameObject pylon = Pylons().Single();
        Assert.Equal(pylon.name, Pylon.namePylon.GetComponent<TMP_Text>().text);
        Assert.Equal(";0;2000;0;250;400;3000;30;0;4;16;8;200;2000", Record(pylon));
        Assert.Equal(ST.hcb() + "0.955", Info().Split('\n')[0]);
    }

    // The size lists ("0.2,0.25,…") are read the same on a system whose decimal mark is a comma.
    [Fact]
    public void OptimisingOnACommaDecimalSystemReadsTheSizeLists()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // ru-RU uses a comma as the decimal mark. The finally block restores the culture so later
        // tests are not affected.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        try
        {
            Place(0f);
            Program.Run("click PylonController.ModifiPilon");
            Program.Run("frames 10");
            Assert.Equal(";0;2000;0;250;400;3000;30;0;4;16;8;200;2000", Record(Pylons().Single()));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void OptimisingALoadNoSectionCarriesMarksThePylon()
    {
        GameObject pylon = Place(0f);
        // No section carries 900000 kN. The pylon is only marked, and the panel keeps width 400.
        Program.Run("set PylonController.NormalForceInput 900000");
        Program.Run("click PylonController.ModifiPilon");

        Assert.Same(Pylon.NoOptimalMat, pylon.transform.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Equal("400", Pylon.widthPilon.text);
    }

    [Fact]
    public void ReportAndTableSayWhenThereAreNoResults()
    {
        Program.Run("click PylonController.SaveDesignReport");
        Assert.Equal(ST.hag(), Info());
        Program.Run("click PylonController.ShowDesignTable");
        Assert.Equal(ST.hao(), Info());
        // Nothing to report, so no report folder is created in the profile.
        Assert.False(Directory.Exists(Path.Combine(profile, ST.xf())));
    }

    // The mass calculations and the array copy ask the licence server; the stand-in refuses, and they don't run.
    [Theory]
    [InlineData("RunSolver")]
    [InlineData("ModifiAllPilon_V3")]
    [InlineData("arrayObgect")]
    public void LicensedJobsStayBehindTheLicence(string job)
    {
        string url = Environment.GetEnvironmentVariable("FEMNET_LICENSE_URL");
        // Set before Start so the gate asks this address. It is restored once the refusal is seen.
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dor());
        LicenseGate2.IsLicensed();
        Assert.True(Engine.FramesUntil(() => !LicenseGate2.IsLicensed()));
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", url);
        GameObject pylon = Place(0f);
        // With numX 2 the array copy would add pylons, so a single pylon afterwards shows the job
        // did not run.
        Program.Run("set PylonController.numX 2");

        Program.Run("click PylonController." + job);
        Program.Run("frames 30");

        Assert.False(Pylon.SolverFon.activeSelf);
        Assert.Equal(new[] { pylon }, Pylons());
        Program.Run("click PylonController.SaveDesignReport");
        Assert.Equal(ST.hag(), Info());
    }

    // A mass run starts its report session: the report names the run, its method, time and classes and holds this run's
    // rows, floors and columns counted.
    [Fact]
    public void MassRunReportHoldsItsSessionAndItsOwnRows()
    {
        Place(0f);
        Place(6f);
        Program.Run("set PylonController.BetonOptimOnOff true");
        string[] ids = Pylons().OrderBy(p => p.transform.position.x).Select(p => p.name.Substring(ST.qa().Length)).ToArray();
        Mouse(3f, 2f, "click");
        Program.Run("click PylonController.RunSolver");
        Program.Run("frames 10");
        Program.Run("click PylonController.SaveDesignReport");

        // The report path follows the hau() prefix. The run id follows the iny() prefix of the
        // file name.
        string path = Info().Substring(ST.hau().Length), id = Path.GetFileNameWithoutExtension(path).Substring(ST.iny().Length);
        string html = File.ReadAllText(path), nl = Environment.NewLine;
        // The id parses as a date in the ixv() format and is shown again in the iip() format.
        Assert.Contains(ST.iil() + id + ST.iim() + nl + ST.iin() + ST.hlj() + ST.iim() + nl + ST.iio() +
            DateTime.ParseExact(id, ST.ixv(), CultureInfo.InvariantCulture).ToString(ST.iip()) + ST.iim(), html);
        Assert.Contains(ST.isr() + ST.ije() + ST.iss() + ST.hba() + ST.ist() + nl + ST.isr() + ST.ijf() + ST.iss() + "A500", html);
        // Splitting on the row marker gives one more piece than there are rows, so 2 means two
        // rows.
        Assert.Equal(2, html.Split(ST.ind()).Length - 1);
        // The pylons are ordered by x: each row has floor 1 and column k + 1.
        for (int k = 0; k < 2; k++)
            Assert.Contains("<td>" + ids[k] + "</td>" + nl + "<td>1</td>" + nl + "<td>" + (k + 1) + "</td>", html);
    }

    // Two pylons on top of each other and one beside: floors by height, columns by plan position; the report file holds a
    // row for each result, the failed one marked.
    static PylonReportBuilder Report(out GameObject[] pylons)
    {
        pylons = new[] { Place(0f), Place(6f) };
        // At Z 3000 the third pylon, placed at x = 0, stands on the first one.
        Program.Run("set PylonController.ZcoordPilon 3000");
        pylons = pylons.Append(Place(0f)).ToArray();
        var report = new PylonReportBuilder();
        report.BeginCalculation("V3", pylons, "1", "B 25", "A500", 0.1f, 4f, 5, 20, false, false);
        float[] ok = { 1.61f, 0.955f, 0.3f, 0.5f, 0f, 0.25f, 0.4f, 4f, 0.016f, 0.5f, 0.1f };
        // The first result gets every value halved. The third result failed and has no values.
        report.AddResult(pylons[0], null, null, true, "full", "", ok.Select(v => v / 2f).ToList());
        report.AddResult(pylons[1], null, null, true, "full", "", ok);
        report.AddResult(pylons[2], null, null, false, "rebar", "", null, "no section");
        return report;
    }

    [Fact]
    public void ReportGroupsFloorsAndColumnsAndMarksEachRow()
    {
        PylonReportBuilder report = Report(out GameObject[] pylons);
        string path = report.SaveReport(false);

        // Same plan position means same column, and height orders the floors: the stacked pair is
        // column 1, floors 1 and 2.
        Assert.Equal(new[] { 1, 1, 2 }, report.Results.Select(r => r.FloorNumber));
        Assert.Equal(new[] { 1, 2, 1 }, report.Results.Select(r => r.ColumnNumber));
        Assert.Equal(new[] { ST.igf(), ST.ige(), ST.iol() }, report.Results.Select(r => r.StatusText));
        Assert.Equal(Path.Combine(profile, ST.xf(), ST.iny() + report.Results[0].CalculationId + ST.inz()), path);
        string html = File.ReadAllText(path);
        // The failed result still writes a row, so there are three rows.
        Assert.Equal(3, html.Split(ST.ind()).Length - 1);
        Assert.Contains(ST.ind() + ST.inb() + ST.ine() + ST.iol() + ST.inf(), html);
    }

    [Fact]
    public void ListWindowFiltersByStatusAndSearch()
    {
        PylonReportBuilder report = Report(out GameObject[] pylons);
        PylonListWindow list = Play.Find<PylonListWindow>();
        list.ShowWindow(report);
        // Counts only the active rows, because filters hide rows rather than removing them.
        Func<int> rows = () => Play.Object("Rows").transform.Cast<Transform>().Count(t => t.gameObject.activeSelf);
        Assert.Equal(3, rows());

        // This status option leaves the one failed row.
        Program.Run("set PylonListWindow.StatusFilterDropdown 3");
        Assert.Equal(1, rows());
        Assert.Equal(ST.jlq() + "3" + ST.jlr() + "1" + ST.jls() + "1" + ST.jlt() + "1" + ST.jlu() + "1", list.SummaryText.text);

        Program.Run("set PylonListWindow.StatusFilterDropdown 0");
        Program.Run("set PylonListWindow.SortDropdown 1");
        Assert.Equal(new[] { 1, 0, 2 }.Select(i => ST.jef() + report.Results[i].PylonId), Play.Object("Rows").transform.Cast<Transform>().Select(t => t.name));
        // Clicking a row shows its pylon's name in the selection text.
        Play.Object(ST.jef() + report.Results[1].PylonId).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.EndsWith(ST.jee() + pylons[1].name, list.SelectedInfoText.text);

        Program.Run("set PylonListWindow.SearchInput " + report.Results[1].PylonId);
        Assert.Equal(1, rows());
    }

    // The lowest pylon of a stack is fully optimised (250 mm, as above); the one above keeps that section and gets the
    // least rebar that carries its 1000 kN: 2 x 2 bars of 16 mm (the ties' 200 mm step needs bars of 14 mm or more).
    [Fact]
    public void MassCalculationGivesTheStackTheSectionOfItsLowestPylon()
    {
        Place(0f);
        Program.Run("set PylonController.ZcoordPilon 3000");
        // The upper pylon carries 1000 kN against the 2000 kN of the lower one.
        Program.Run("set PylonController.NormalForceInput 1000");
        Place(0f);

        Program.Run("click PylonController.ModifiAllPilon");
        Program.Run("frames 10");

        // Records are sorted as strings. The lower pylon (Z 0) comes first, and both share the 250
        // x 400 section.
        Assert.Equal(new[] { ";0;2000;0;250;400;3000;30;0;4;16;8;200;2000", ";0;2000;3000;250;400;3000;30;0;2;16;8;200;1000" },
            Pylons().Select(Record).OrderBy(r => r));
    }
}

