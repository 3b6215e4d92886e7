using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SmartRebar.Example;
using SmartRebar.Infrastructure;
using Xunit;

namespace SmartRebar.Tests
{
    // The setup and preview jobs of the add-in, each played as its button through the handler's Execute.
    public class SetupJobsTests
    {
        static readonly string Json = Path.Combine(AppContext.BaseDirectory, "zones.json");

        static ExampleModel Loaded()
        {
            var m = new ExampleModel();
            m.Handler.LoadZonesJson(Json);
            return m;
        }

        [Fact]
        public void ValidateActiveView_AcceptsAPlan_RefusesA3DViewAndATemplate()
        {
            var m = new ExampleModel();
            m.Click(SmartRebarRequestId.ValidateActiveView);
            Assert.Contains("Вид подходит", m.Log.Last());

            m.App.ActiveUIDocument.ActiveView = m.View3D;
            m.Click(SmartRebarRequestId.ValidateActiveView);
            Assert.Contains("не является планом", m.Log.Last());

            m.App.ActiveUIDocument.ActiveView = m.Plan;
            m.Plan.IsTemplate = true;
            // The preview job checks the view too, so a plan that is a template is refused there
            // as well.
            m.Click(SmartRebarRequestId.CreatePreviewContour);
            Assert.Contains("шаблоном вида", m.Log.Last());
        }

        [Fact]
        public void PickSlab_KeepsTheFloorWithItsOpening_EscLeavesNoneChosen()
        {
            var m = new ExampleModel();
            // With no NextPick set, the pick behaves like Esc and must leave the floor unset.
            m.Click(SmartRebarRequestId.PickSlab);
            Assert.Contains("отменена", m.Log.Last());
            Assert.Equal(ElementId.InvalidElementId, m.State.SelectedFloorId);

            m.App.ActiveUIDocument.Selection.NextPick = m.Floor.Id;
            m.Click(SmartRebarRequestId.PickSlab);
            Assert.Equal(m.Floor.Id, m.State.SelectedFloorId);
            Assert.Contains("толщина=250 мм", m.Log.Last());
            Assert.Contains("проёмов=1", m.Log.Last());
        }

        [Fact]
        public void LoadGenerationTypes_MapsBarDiametersAndListsTheA101Families()
        {
            var m = new ExampleModel();
            m.Click(SmartRebarRequestId.LoadGenerationTypes);
            // Sorted so the check does not depend on dictionary key order.
            Assert.Equal(new[] { 10, 12, 16 }, m.State.DiameterToBarTypeId.Keys.OrderBy(x => x));
            Assert.Equal(new[] { "GARDAREX IFC 1201: B25", "GARDAREX IFC 1201: B30" },
                m.Handler.GenerationTypes[SmartRebarExternalEventHandler.BentFamilyKey].Select(x => x.Value));
            Assert.NotEqual(ElementId.InvalidElementId, m.State.SelectedAreaReinforcementTypeId);
        }

        [Fact]
        public void LoadZonesJson_ReadsLayersAndZones_SaysSoWhenThereAreNone()
        {
            var m = Loaded();
            Assert.Equal(3, m.State.LoadedDocument.Layers.Count);
            Assert.Contains("зон=8", m.Log.Last());

            // A unique name keeps concurrent runs from overwriting each other's file.
            string empty = Path.Combine(Path.GetTempPath(), "smartrebar-empty-" + Guid.NewGuid() + ".json");
            File.WriteAllText(empty, "{ \"Layers\": [ { \"Layer\": \"As1\", \"Zones\": [] } ] }");
            m.Handler.LoadZonesJson(empty);
            Assert.Contains("нет зон", m.Log.Last());
            // An empty load must also stop the preview, not just log a message.
            m.Click(SmartRebarRequestId.CreatePreviewContour);
            Assert.Contains("нечего показывать", m.Log.Last());
        }

        [Fact]
        public void PreviewContour_MovedAndTurned_GivesTheTransform_ThenIsDeleted()
        {
            var m = Loaded();
            m.Click(SmartRebarRequestId.CreatePreviewContour);
            var group = (Group)m.Document.GetElement(m.State.PreviewGroupId);
            Assert.Equal(3, group.GetMemberIds().Count);

            m.MovePreview(0.3, 0.2, 90.0);
            m.Click(SmartRebarRequestId.ApplyPreviewTransform);
            Assert.True(m.State.HasAppliedTransform);
            Assert.Equal(0.3 * ExampleModel.Ft, m.State.AppliedOriginX, 6);
            // The 90° turn is stored in radians and compared to six digits.
            Assert.Equal(Math.PI / 2, m.State.AppliedRotationRad, 6);

            m.Click(SmartRebarRequestId.DeletePreviewContour);
            // Deleting the contour removes both the group and its anchor element.
            Assert.Null(m.Document.GetElement(group.Id));
            Assert.Null(m.Document.GetElement(m.State.PreviewAnchorXId));
            Assert.Empty(m.Elements().OfType<FilledRegion>());
        }

        [Fact]
        public void ZonesPreview_DrawsEachZoneInSlabFeetWithTheAppliedTransform_ThenIsDeleted()
        {
            var m = Loaded();
            m.Click(SmartRebarRequestId.CreatePreviewContour);
            m.MovePreview(0.3, 0.2, 90.0);
            m.Click(SmartRebarRequestId.ApplyPreviewTransform);
            m.Click(SmartRebarRequestId.CreateZonesPreview);
            // 32 is the count of curves drawn for the eight zones in zones.json.
            Assert.Equal(32, m.State.ZonesPreviewElementIds.Count);

            // The first corner of As1-1, (1; 1) m in the app's X-Z plane, turned 90° and moved by (0.3; 0.2) m.
            var first = ((DetailCurve)m.Document.GetElement(m.State.ZonesPreviewElementIds[0])).GeometryCurve.GetEndPoint(0);
            // As1-1's corner (1; 1) turned 90° becomes (−1; 1), and moving it by (0.3; 0.2) gives
            // (−0.7; 1.2) m. Each coordinate is then multiplied by Ft.
            Assert.Equal((0.3 - 1.0) * ExampleModel.Ft, first.X, 6);
            Assert.Equal((0.2 + 1.0) * ExampleModel.Ft, first.Y, 6);

            m.Click(SmartRebarRequestId.DeleteZonesPreview);
            Assert.Empty(m.State.ZonesPreviewElementIds);
            // Only ungrouped detail curves belong to the zones preview. Curves inside the preview
            // contour's group stay, because that contour is not deleted here.
            Assert.DoesNotContain(m.Elements().OfType<DetailCurve>(), c => c.GroupId == ElementId.InvalidElementId);
        }
    }
}

namespace SmartRebar.Tests
{
    using SmartRebar.Models;
    using SmartRebar.UI;

    public class SettingsTests
    {
        [Fact]
        public void Settings_RoundTripThroughTheXmlFile_AndZerosOfAnOlderFileKeepTheDefaults()
        {
            var state = new SmartRebarSessionState { PathAreaCutoffPercent = 15, A101OpeningConflictMode = A101OpeningConflictMode.RedZone };
            state.As2Mapping.Enabled = true;
            state.As2Mapping.Direction = ReinforcementDirectionKind.Minor;
            var settings = new PersistedUiSettings();
            UiSettingsStore.CaptureFrom(state, settings);
            // The folder is new and unique, so Save has to create it. Parallel runs never share a
            // file.
            string path = Path.Combine(Path.GetTempPath(), "smartrebar-" + Guid.NewGuid(), "settings.xml");
            UiSettingsStore.Save(path, settings);

            var loaded = new SmartRebarSessionState();
            UiSettingsStore.ApplyTo(UiSettingsStore.Load(path), loaded);
            Assert.True(loaded.As2Mapping.Enabled);
            Assert.Equal(ReinforcementDirectionKind.Minor, loaded.As2Mapping.Direction);
            Assert.Equal(15, loaded.PathAreaCutoffPercent);
            Assert.Equal(A101OpeningConflictMode.RedZone, loaded.A101OpeningConflictMode);

            var fresh = new SmartRebarSessionState();
            // A fresh PersistedUiSettings holds only zeros, like a file saved before these fields
            // existed. ApplyTo must keep the state's defaults rather than copy the zeros.
            UiSettingsStore.ApplyTo(new PersistedUiSettings(), fresh);
            Assert.Equal(10, fresh.PathAreaCutoffPercent);
            Assert.Equal(900, fresh.AreaTagRightOffsetMm);
        }
    }
}
