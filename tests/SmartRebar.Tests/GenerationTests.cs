using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using SmartRebar.Example;
using SmartRebar.Infrastructure;
using SmartRebar.Models;
using Xunit;

namespace SmartRebar.Tests
{
    // Generate, delete and diagnose, played as their buttons on the example's slab (12 × 8 m, opening 5..6.5 m square).
    public class GenerationTests
    {
        static ExampleModel Ready(string json = null, params int[] layers)
        {
            var m = new ExampleModel();
            m.Click(SmartRebarRequestId.LoadGenerationTypes);
            // The pick is queued before PickSlab, whose click consumes it.
            m.App.ActiveUIDocument.Selection.NextPick = m.Floor.Id;
            m.Click(SmartRebarRequestId.PickSlab);
            string path = Path.Combine(AppContext.BaseDirectory, "zones.json");
            if (json != null)
            {
                // Given JSON goes to a uniquely named temp file, so tests don't overwrite each
                // other's zones.
                path = Path.Combine(Path.GetTempPath(), "smartrebar-" + Guid.NewGuid() + ".json");
                File.WriteAllText(path, json);
            }

            m.Handler.LoadZonesJson(path);
            var mappings = new[] { m.State.As1Mapping, m.State.As2Mapping, m.State.As3Mapping, m.State.As4Mapping };
            // Layer numbers are 1-based. Without any, As1 to As3 are enabled and As4 stays off.
            foreach (int i in layers.Length == 0 ? new[] { 1, 2, 3 } : layers)
                mappings[i - 1].Enabled = true;
            return m;
        }

        // One zone of layer As1, corners in metres.
        static string Zone(string id, int diameter, params double[] xz)
        {
            // Corners arrive as flat x, z pairs. An odd trailing value is dropped by the integer
            // division.
            var corners = string.Join(",", Enumerable.Range(0, xz.Length / 2).Select(i => "{\"X\":" + xz[2 * i] + ",\"Z\":" + xz[2 * i + 1] + "}"));
            return "{\"Layers\":[{\"Layer\":\"As1\",\"ModelLayerIndex\":1,\"Zones\":[{\"Id\":\"" + id + "\",\"SelectedDiameterMm\":" + diameter +
                   ",\"SelectedStepMm\":200,\"Contour\":{\"CornersXZ\":[" + corners + "]}}]}]}";
        }

        static string Comment(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString();

        [Fact]
        public void Generate_PathForRectangles_AreaForACutZone_SkipsTheZoneInTheOpening_MarksTheFailedOneRed()
        {
            var m = Ready();
            m.Click(SmartRebarRequestId.GenerateAreaReinforcement);

            var path = m.Elements().OfType<PathReinforcement>().Single(p => Comment(p).Contains("Zone=As1-2"));
            Assert.Equal(3, path.get_Parameter(BuiltInParameter.PATH_REIN_NUMBER_OF_BARS).AsInteger());
            var area = Assert.Single(m.Elements().OfType<AreaReinforcement>());
            Assert.Contains("Zone=As3-2", Comment(area));
            Assert.Contains(m.Log, l => l.Contains("As2-2") && l.Contains("целиком в проёме, пропуск"));
            Assert.Equal(6, m.Elements().OfType<IndependentTag>().Count());
            Assert.Equal(6, m.Elements().OfType<RebarSystemSpanSymbol>().Count());
            Assert.NotEmpty(m.Elements().OfType<Dimension>());
            Assert.Contains("Zone=As2-3", Comment(Assert.Single(m.Elements().OfType<FilledRegion>())));
        }

        [Fact]
        public void Generate_A101_PlacesStraightAndBentFamiliesAtTheEdgeAndTheOpening()
        {
            var m = Ready();
            m.State.A101StraightFamilySymbolId = m.Family("GARDAREX IFC 1001", "B30");
            m.State.A101BentFamilySymbolId = m.Family("GARDAREX IFC 1201", "B30");
            m.Click(SmartRebarRequestId.GenerateAreaReinforcement);

            var instances = m.Elements().OfType<FamilyInstance>().ToList();
            Assert.Equal(10, instances.Count);
            Assert.All(instances, i => Assert.Equal("B25", i.Symbol.Name));
            var edge = instances.Single(i => Comment(i).Contains("Zone=As1-3"));
            Assert.Contains("IFC1201", Comment(edge));
            // The family length is 2000 − 2·25 − 25 = 1925 mm. AsDouble is in feet, and 304.8
            // converts feet to mm.
            Assert.Equal(2000 - 2 * 25 - 25, edge.LookupParameter("Длина").AsDouble() * 304.8, 3);
            Assert.Equal(2, instances.Count(i => Comment(i).Contains("Zone=As2-1") && Comment(i).Contains("IFC1201")));
            // The zone with no step fails its batch; the others are placed one by one, it alone is marked red.
            Assert.Contains("шаг", Comment(Assert.Single(m.Elements().OfType<FilledRegion>())));
        }

        [Fact]
        public void Delete_RemovesAllItMade_Diagnose_ListsTheParameters()
        {
            var m = Ready();
            int before = m.Elements().Count;
            m.Click(SmartRebarRequestId.GenerateAreaReinforcement);
            m.Click(SmartRebarRequestId.DiagnoseGeneratedAreaReinforcement);
            Assert.Contains(m.Log, l => l.StartsWith("DIAG PathReinforcement") && l.Contains("Zone=As1-2") && l.Contains("Bar Spacing=150 mm"));
            Assert.Contains(m.Log, l => l.StartsWith("DIAG AreaReinforcement") && l.Contains("Bottom Major Direction=1; Bottom Major Hook Type"));

            m.Click(SmartRebarRequestId.DeleteGeneratedAreaReinforcement);
            Assert.Equal(before, m.Elements().Count);
            Assert.Empty(m.State.GeneratedReinforcementIds);
        }

        [Fact]
        public void Clipping_LeavesTheOpeningAndTheOutsideOut_AndTheSlotFollowsFaceAndDirection()
        {
            // 4..13 × 4.5..5.5 m: over the opening's lower edge and past the slab's right edge.
            var m = Ready(Zone("Cut", 12, 4, 4.5, 13, 4.5, 13, 5.5, 4, 5.5), 1);
            m.State.As1Mapping.Face = ReinforcementFaceKind.Top;
            m.State.As1Mapping.Direction = ReinforcementDirectionKind.Minor;
            m.Click(SmartRebarRequestId.GenerateAreaReinforcement);

            var area = Assert.Single(m.Elements().OfType<AreaReinforcement>());
            var points = area.GetCurves().Select(c => c.GetEndPoint(0)).ToList();
            // The zone reaches 13 m, but the area must stop at the slab edge, 12 m.
            Assert.Equal(12 * ExampleModel.Ft, points.Max(p => p.X), 6);
            // No corner may fall inside the opening, which spans 5 to 6.5 m.
            Assert.DoesNotContain(points, p => p.X > 5.001 * ExampleModel.Ft && p.X < 6.499 * ExampleModel.Ft && p.Y > 5.001 * ExampleModel.Ft);
            Assert.Equal(1, area.LookupParameter("Top Minor Direction").AsInteger());
            Assert.Equal(0, area.LookupParameter("Top Major Direction").AsInteger() + area.LookupParameter("Bottom Major Direction").AsInteger() + area.LookupParameter("Bottom Minor Direction").AsInteger());
        }

        [Fact]
        public void Generate_AZoneTheOpeningCutsInTwo_PathOnTheLargerPieceWithABarEvery200mmOverItsMetre_AreaOnTheOther()
        {
            // 4..7 × 5.25..6.25 m across the opening (5..6.5): a 1 × 1 m piece, its path along X, and a 0.5 × 1 m piece.
            var m = Ready(Zone("Two", 12, 4, 5.25, 7, 5.25, 7, 6.25, 4, 6.25), 1);
            m.State.As1Mapping.Direction = ReinforcementDirectionKind.Minor;
            m.Click(SmartRebarRequestId.GenerateAreaReinforcement);

            var path = Assert.Single(m.Elements().OfType<PathReinforcement>());
            // Bars every 200 mm over the 1 m piece, both ends included, give 1000 / 200 + 1 = 6.
            Assert.Equal(6, path.get_Parameter(BuiltInParameter.PATH_REIN_NUMBER_OF_BARS).AsInteger());
            var bars = m.Elements().OfType<RebarInSystem>().Single(b => b.SystemId == path.Id);
            Assert.Equal(6, bars.get_Parameter(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS).AsInteger());
            var area = Assert.Single(m.Elements().OfType<AreaReinforcement>());
            Assert.Contains("Zone=Two", Comment(area));
            // The area lies wholly on the piece beyond the opening's far edge at 6.5 m.
            Assert.All(area.GetCurves(), c => Assert.True(c.GetEndPoint(0).X > 6.499 * ExampleModel.Ft));
            Assert.Contains(m.Log, l => l.Contains("Path=1, Area=1"));
        }

        [Fact]
        public void A101OpeningModes_RedZoneMarksIt_IgnoreOpeningPlacesOneStraightFamily()
        {
            string json = Zone("Op", 12, 4, 4.5, 7.5, 4.5, 7.5, 7.5, 4, 7.5);
            foreach (var mode in new[] { A101OpeningConflictMode.RedZone, A101OpeningConflictMode.IgnoreOpening })
            {
                // Each mode gets its own fresh model, since generation changes the one it runs on.
                var m = Ready(json, 1);
                m.State.A101StraightFamilySymbolId = m.Family("GARDAREX IFC 1001", "B25");
                m.State.A101OpeningConflictMode = mode;
                m.Click(SmartRebarRequestId.GenerateAreaReinforcement);
                if (mode == A101OpeningConflictMode.RedZone)
                    Assert.Contains("пересекает проём", Comment(Assert.Single(m.Elements().OfType<FilledRegion>())));
                else
                    Assert.Contains("IFC1001", Comment(Assert.Single(m.Elements().OfType<FamilyInstance>())));
            }
        }
    }
}
