/*
 * Holds the setup and preview steps of a Revit external-event handler, all sharing `_state` and
 * logging to `_window`. LoadZonesJson stores the zones document. PickSlab stores the chosen floor.
 * CreatePreviewContour draws a grouped rectangle with two anchor lines on the active plan, which
 * the user drags onto the slab. ApplyPreviewTransform turns the X anchor's new position into an
 * origin and a rotation, and TransformJsonPointToModel applies these to every zone corner, so
 * CreateZonesPreview follows the slab only after that apply step. LoadGenerationTypes fills
 * GenerationTypes and the selected type ids from the document's types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SmartRebar.Models;
using SmartRebar.Services;
using SmartRebar.UI;

namespace SmartRebar.Infrastructure
{
    // The setup and preview jobs: the view check, the slab pick, the zones JSON, the movable preview contour and
    // its transform, the zones preview, and the types the generation uses.
    public partial class SmartRebarExternalEventHandler
    {
        /// <summary>
        /// Keys of GenerationTypes; LoadGenerationTypes stores each list under its key through
        /// CollectTypes, including the two A101 family keys.
        /// </summary>
        public const string AreaTypesKey = "AreaReinforcementType";
        public const string PathTypesKey = "PathReinforcementType";
        public const string HookTypesKey = "RebarHookType";
        public const string BarTypesKey = "RebarBarType";
        public const string AreaTagTypesKey = "AreaReinforcementTag";
        public const string AreaSpanSymbolTypesKey = "AreaReinforcementSpanSymbol";
        public const string PathTagTypesKey = "PathReinforcementTag";
        public const string PathSpanSymbolTypesKey = "PathReinforcementSpanSymbol";
        public const string DimensionTypesKey = "DimensionType";
        public const string StraightFamilyKey = "A101Straight1001";
        public const string BentFamilyKey = "A101Bent1201";

        /// <summary>
        /// Stores A101 family symbols by kind and concrete class; LoadGenerationTypes adds to it
        /// and reads back the straight and bent symbol lists.
        /// </summary>
        private readonly A101FamilyCatalog _a101Catalog = new A101FamilyCatalog();

        // The types found by LoadGenerationTypes, by kind: (id, display name) for the window's combo boxes.
        public Dictionary<string, List<KeyValuePair<ElementId, string>>> GenerationTypes { get; } =
            new Dictionary<string, List<KeyValuePair<ElementId, string>>>();

        /// <summary>
        /// The document and its path go into _state only after RebarZonesDocument.Load returns, so
        /// a failing load leaves the earlier document in place.
        /// </summary>
        public void LoadZonesJson(string path)
        {
            RebarZonesDocument document = RebarZonesDocument.Load(path);
            _state.LoadedDocument = document;
            _state.LoadedJsonPath = path;
            // A layer without a zones list counts as zero, so a JSON with layers but no zones
            // gives zoneCount 0 and the warning below.
            int zoneCount = document.Layers.Sum(l => l?.Zones?.Count ?? 0);
            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "JSON загружен: {0}; слоёв={1}, зон={2} ({3}).",
                path,
                document.Layers.Count,
                zoneCount,
                string.Join(", ", document.Layers.Select(l => (l.Layer ?? l.ModelLayerName ?? "?") + ":" + (l.Zones?.Count ?? 0)))));
            if (zoneCount == 0)
                _window?.AppendLog("В JSON нет зон армирования: предпросмотр и армирование нечего строить.");
        }

        /// <summary>
        /// Checks in order: no view, a template, then a view that is not a ViewPlan of floor,
        /// engineering or ceiling plan type; the first failure sets error, and the result is true
        /// only when viewPlan was set.
        /// </summary>
        private bool TryGetActivePlanView(UIApplication app, out ViewPlan viewPlan, out string error)
        {
            viewPlan = null;
            error = null;
            View view = app.ActiveUIDocument.ActiveView;
            if (view == null)
                error = "Нет активного вида.";
            else if (view.IsTemplate)
                error = "Активный вид \"" + view.Name + "\" является шаблоном вида.";
            else if (!(view is ViewPlan plan) ||
                     (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.EngineeringPlan && view.ViewType != ViewType.CeilingPlan))
                error = "Активный вид \"" + view.Name + "\" (" + view.ViewType + ") не является планом. Откройте план этажа или несущих конструкций.";
            else
                viewPlan = plan;
            return viewPlan != null;
        }

        /// <summary>
        /// Turns the same check into an exception with the same message, for jobs that cannot go on
        /// without a plan view.
        /// </summary>
        private ViewPlan RequireActivePlanView(UIApplication app)
        {
            if (!TryGetActivePlanView(app, out ViewPlan viewPlan, out string error))
                throw new InvalidOperationException(error);
            return viewPlan;
        }

        /// <summary>
        /// Only reports to the log; an unsuitable view never throws here.
        /// </summary>
        private void ValidateActiveView(UIApplication app)
        {
            if (!TryGetActivePlanView(app, out ViewPlan viewPlan, out string error))
            {
                _window?.AppendLog("Проверка вида: " + error);
                return;
            }

            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Проверка вида: \"{0}\" ({1}), масштаб 1:{2}, Id={3}. Вид подходит.",
                viewPlan.Name,
                viewPlan.ViewType,
                viewPlan.Scale,
                viewPlan.Id.IntegerValue));
        }

        /// <summary>
        /// Lets PickObject accept only Floor elements; AllowReference returns false because the
        /// pick is of whole elements.
        /// </summary>
        private sealed class FloorSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Floor;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// PickObject throws OperationCanceledException when the user cancels, so nothing in _state
        /// changes in that case.
        /// </summary>
        private void PickSlab(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Reference picked = uidoc.Selection.PickObject(ObjectType.Element, new FloorSelectionFilter(), "Выберите плиту перекрытия");
            // The filter already limits the pick to floors; this check still guards the cast
            // before the id is stored.
            Floor floor = uidoc.Document.GetElement(picked.ElementId) as Floor;
            if (floor == null)
                throw new InvalidOperationException("Выбранный элемент не является плитой.");

            // The id is stored before the geometry is built, so if BuildSlabGeometry throws, the
            // floor still counts as selected.
            _state.SelectedFloorId = floor.Id;
            SlabPlanarGeometry geometry = BuildSlabGeometry(floor);
            // A floor without the thickness parameter logs 0 mm rather than failing.
            double thickness = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Плита выбрана: Id={0}, толщина={1:F0} мм, верх={2:F3} м, контуров={3}, проёмов={4}, площадь={5:F2} м².",
                floor.Id.IntegerValue,
                FtToMm(thickness),
                FtToM(geometry.Elevation),
                geometry.OuterLoops.Count,
                geometry.HoleLoops.Count,
                SqFtToSqM(geometry.OuterLoops.Sum(l => GetPolygonAreaAbs(l.Points)) - geometry.HoleLoops.Sum(l => GetPolygonAreaAbs(l.Points)))));
        }

        // The top face of the floor in plan: loops inside another loop are openings, the others are outer loops.
        private SlabPlanarGeometry BuildSlabGeometry(Floor floor)
        {
            // The resulting polygons are in feet, in the model's X-Y plane.
            var geometry = new SlabPlanarGeometry();
            var loops = new List<List<UV>>();
            // A floor can report several top faces; Elevation keeps the Z of the last planar one.
            foreach (Reference faceRef in HostObjectUtils.GetTopFaces(floor))
            {
                var face = floor.GetGeometryObjectFromReference(faceRef) as PlanarFace;
                if (face == null) continue;
                geometry.Elevation = face.Origin.Z;
                // Each curve contributes only its start point, so an arc edge becomes a straight
                // chord to the next curve's start.
                foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                    loops.Add(loop.Select(c => new UV(c.GetEndPoint(0).X, c.GetEndPoint(0).Y)).ToList());
            }

            foreach (List<UV> loop in loops)
            {
                // A loop is an opening when some other loop of larger area contains the point
                // BuildPolygonCentroidPoint gives for it. Example: a 10×10 ft outline and a 1×1 ft
                // opening; the opening's point lies inside the 100 ft² loop, so it is a hole,
                // while no loop is larger than the outline, so the outline is an outer loop.
                bool isHole = loops.Any(other => !ReferenceEquals(other, loop) &&
                                                 GetPolygonAreaAbs(other) > GetPolygonAreaAbs(loop) &&
                                                 IsPointInsidePolygon(other, ToUv(BuildPolygonCentroidPoint(loop, 0.0))));
                (isHole ? geometry.HoleLoops : geometry.OuterLoops).Add(new PlanarPolygonLoop { Points = loop });
            }

            return geometry;
        }

        private static UV ToUv(XYZ p)
        {
            return new UV(p.X, p.Y);
        }

        /// <summary>
        /// Fails when no floor was picked, or when the stored id no longer gives a Floor.
        /// </summary>
        private Floor RequireSelectedFloor(Document doc)
        {
            Floor floor = doc.GetElement(_state.SelectedFloorId) as Floor;
            if (floor == null)
                throw new InvalidOperationException("Плита не выбрана: нажмите «Выбрать плиту».");
            return floor;
        }

        private RebarZonesDocument RequireLoadedDocument()
        {
            if (_state.LoadedDocument == null)
                throw new InvalidOperationException("JSON зон не загружен.");
            return _state.LoadedDocument;
        }

        // A point of the JSON (metres, the app's X-Z plane) on the model plan (feet): X to X, Z to Y, then the
        // preview contour's move and rotation once it is applied.
        private UV TransformJsonPointToModel(RebarPoint2 point)
        {
            // Metres to millimetres to feet: Z = 1.5 m gives 1500 mm, which is about 4.921 ft.
            double x = MmToFt(point.X * 1000.0);
            double y = MmToFt(point.Z * 1000.0);
            // Before any apply, the point is only offset by the initial origin, which
            // CreatePreviewContour sets to zero, so JSON (0;0) lands on the model origin.
            if (!_state.HasAppliedTransform)
                return new UV(_state.PreviewInitialOriginX + x, _state.PreviewInitialOriginY + y);

            // Rotates about the applied origin by the anchor's angle. Example: at 90°, a JSON
            // point 1 ft along X lands 1 ft along model Y from the origin.
            double cos = Math.Cos(_state.AppliedRotationRad);
            double sin = Math.Sin(_state.AppliedRotationRad);
            return new UV(
                _state.AppliedOriginX + x * cos - y * sin,
                _state.AppliedOriginY + x * sin + y * cos);
        }

        /// <summary>
        /// A null contour or null corner list gives an empty polygon, and null corners are dropped,
        /// so the result can have fewer than three points; callers check the curve count.
        /// </summary>
        private List<UV> BuildZonePolygonFt(RebarZoneContour contour)
        {
            var polygon = new List<UV>();
            if (contour?.CornersXZ == null) return polygon;
            foreach (RebarPoint2 p in contour.CornersXZ)
            {
                if (p != null)
                    polygon.Add(TransformJsonPointToModel(p));
            }

            return polygon;
        }

        /// <summary>
        /// Yields (layer, zone) pairs lazily, skipping layers without a zone list and null zones.
        /// </summary>
        private IEnumerable<Tuple<RebarLayer, RebarZone>> EnumerateZones(RebarZonesDocument document)
        {
            foreach (RebarLayer layer in document.Layers.Where(l => l?.Zones != null))
            {
                foreach (RebarZone zone in layer.Zones.Where(z => z != null))
                    yield return Tuple.Create(layer, zone);
            }
        }

        private void CreatePreviewContour(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            ViewPlan viewPlan = RequireActivePlanView(app);
            RebarZonesDocument document = RequireLoadedDocument();

            // Corners of all zones are pooled, because the preview is one rectangle around every
            // zone rather than a shape per zone.
            var corners = EnumerateZones(document)
                .Where(x => x.Item2.Contour?.CornersXZ != null)
                .SelectMany(x => x.Item2.Contour.CornersXZ)
                .Where(p => p != null)
                .ToList();
            if (corners.Count < 3)
                throw new InvalidOperationException("В JSON нет зон с контуром: нечего показывать.");

            // Takes whichever FilledRegionType the collector returns first, with no choice of
            // pattern.
            FilledRegionType regionType = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
            if (regionType == null)
                throw new InvalidOperationException("В документе нет типа заливки (FilledRegionType).");

            // An earlier preview still in the document is removed first; DeletePreviewContour runs
            // its own transaction, so it must run before the one below starts.
            if (_state.PreviewGroupId != ElementId.InvalidElementId && doc.GetElement(_state.PreviewGroupId) != null)
                DeletePreviewContour(app);

            // Контур предпросмотра: габарит всех зон JSON, начало JSON (0;0) в начале координат модели.
            _state.PreviewInitialOriginX = 0.0;
            _state.PreviewInitialOriginY = 0.0;
            // Clearing this drops any earlier applied position, so zone previews fall back to the
            // untransformed JSON until ApplyPreviewTransform runs again.
            _state.HasAppliedTransform = false;
            // Bounding rectangle of all corners in feet. Example: X from -2 m to 4 m gives a width
            // of 6 m.
            double minX = MmToFt(corners.Min(p => p.X) * 1000.0);
            double maxX = MmToFt(corners.Max(p => p.X) * 1000.0);
            double minY = MmToFt(corners.Min(p => p.Z) * 1000.0);
            double maxY = MmToFt(corners.Max(p => p.Z) * 1000.0);
            // Drawn at the view's level elevation, or at 0 when the view has no GenLevel.
            double elevation = viewPlan.GenLevel?.Elevation ?? 0.0;
            var outline = new List<UV> { new UV(minX, minY), new UV(maxX, minY), new UV(maxX, maxY), new UV(minX, maxY) };
            // Two 1000 mm anchor lines start at JSON (0;0) along its X and Y axes;
            // ApplyPreviewTransform reads the X one back after the user moves the group.
            double anchorLength = MmToFt(1000.0);

            using (var t = new Transaction(doc, "SmartRebar: контур JSON"))
            {
                t.Start();
                FilledRegion region = FilledRegion.Create(doc, regionType.Id, viewPlan.Id,
                    new List<CurveLoop> { CurveLoop.Create(BuildClosedCurvesFromPolygon(outline, elevation)) });
                DetailCurve anchorX = doc.Create.NewDetailCurve(viewPlan, Line.CreateBound(new XYZ(0, 0, elevation), new XYZ(anchorLength, 0, elevation)));
                DetailCurve anchorY = doc.Create.NewDetailCurve(viewPlan, Line.CreateBound(new XYZ(0, 0, elevation), new XYZ(0, anchorLength, elevation)));
                // Grouping keeps the rectangle and anchors together when the user moves or rotates
                // them.
                Group group = doc.Create.NewGroup(new List<ElementId> { region.Id, anchorX.Id, anchorY.Id });
                t.Commit();

                // Ids are stored only after Commit; if any step throws, disposing the uncommitted
                // transaction rolls it back and _state keeps its old ids.
                _state.PreviewGroupId = group.Id;
                _state.PreviewFilledRegionId = region.Id;
                _state.PreviewAnchorXId = anchorX.Id;
                _state.PreviewAnchorYId = anchorY.Id;
                _state.PreviewViewId = viewPlan.Id;
            }

            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Контур JSON создан: группа Id={0}, заливка Id={1}, оси Id={2}/{3}; габарит {4:F2} × {5:F2} м. Переместите и поверните группу на плиту, затем «Применить положение».",
                _state.PreviewGroupId.IntegerValue,
                _state.PreviewFilledRegionId.IntegerValue,
                _state.PreviewAnchorXId.IntegerValue,
                _state.PreviewAnchorYId.IntegerValue,
                FtToM(maxX - minX),
                FtToM(maxY - minY)));
        }

        private void ApplyPreviewTransform(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            // Only the X anchor is read: its start gives the origin and its direction gives the
            // rotation.
            var anchorX = doc.GetElement(_state.PreviewAnchorXId) as DetailCurve;
            if (anchorX?.GeometryCurve == null)
                throw new InvalidOperationException("Контур JSON не найден: создайте его заново.");

            XYZ start = anchorX.GeometryCurve.GetEndPoint(0);
            // When NormalizePlanDirection returns null, the model X axis is used, which means a
            // rotation of 0.
            XYZ direction = NormalizePlanDirection(anchorX.GeometryCurve.GetEndPoint(1).Subtract(start)) ?? XYZ.BasisX;
            _state.AppliedOriginX = start.X;
            _state.AppliedOriginY = start.Y;
            // Example: an anchor turned to point along model +Y gives Atan2(1, 0) = 90°.
            _state.AppliedRotationRad = Math.Atan2(direction.Y, direction.X);
            _state.HasAppliedTransform = true;

            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Положение применено: смещение=({0:F3}; {1:F3}) м, поворот={2:F2}°.",
                FtToM(_state.AppliedOriginX - _state.PreviewInitialOriginX),
                FtToM(_state.AppliedOriginY - _state.PreviewInitialOriginY),
                RadToDeg(_state.AppliedRotationRad)));
        }

        private void DeletePreviewContour(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            int deleted = 0;
            using (var t = new Transaction(doc, "SmartRebar: удалить контур JSON"))
            {
                t.Start();
                // Deleting the group can also remove its members, so each id is checked with
                // GetElement first; the count adds every id Delete reports, dependents included.
                foreach (ElementId id in new[] { _state.PreviewGroupId, _state.PreviewFilledRegionId, _state.PreviewAnchorXId, _state.PreviewAnchorYId })
                {
                    if (id != ElementId.InvalidElementId && doc.GetElement(id) != null)
                        deleted += doc.Delete(id).Count;
                }

                t.Commit();
            }

            // All ids are reset even when none of the elements still existed, so a later
            // CreatePreviewContour starts clean.
            _state.PreviewGroupId = ElementId.InvalidElementId;
            _state.PreviewFilledRegionId = ElementId.InvalidElementId;
            _state.PreviewAnchorXId = ElementId.InvalidElementId;
            _state.PreviewAnchorYId = ElementId.InvalidElementId;
            _state.PreviewViewId = ElementId.InvalidElementId;
            _window?.AppendLog("Контур JSON удалён: элементов=" + deleted + ".");
        }

        private void CreateZonesPreview(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            ViewPlan viewPlan = RequireActivePlanView(app);
            RebarZonesDocument document = RequireLoadedDocument();
            // Earlier zone lines are removed first, in their own transaction, before the new one
            // starts.
            if (_state.ZonesPreviewElementIds.Count > 0)
                DeleteZonesPreview(app);

            double elevation = viewPlan.GenLevel?.Elevation ?? 0.0;
            int zones = 0;
            int skipped = 0;
            using (var t = new Transaction(doc, "SmartRebar: предпросмотр зон"))
            {
                t.Start();
                foreach (Tuple<RebarLayer, RebarZone> item in EnumerateZones(document))
                {
                    List<UV> polygon = BuildZonePolygonFt(item.Item2.Contour);
                    // A zone whose curve list has fewer than three curves is logged and skipped
                    // rather than stopping the whole preview.
                    IList<Curve> curves = BuildClosedCurvesFromPolygon(polygon, elevation);
                    if (curves.Count < 3)
                    {
                        skipped++;
                        _window?.AppendLog("Зона " + (item.Item2.Id ?? "?") + " (" + (item.Item1.Layer ?? "?") + "): нет контура, пропуск.");
                        continue;
                    }

                    foreach (Curve curve in curves)
                        _state.ZonesPreviewElementIds.Add(doc.Create.NewDetailCurve(viewPlan, curve).Id);
                    zones++;
                }

                t.Commit();
            }

            _state.ZonesPreviewViewId = viewPlan.Id;
            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Предпросмотр зон: зон={0}, линий={1}, пропущено={2}{3}.",
                zones,
                _state.ZonesPreviewElementIds.Count,
                skipped,
                _state.HasAppliedTransform ? string.Format(CultureInfo.InvariantCulture, ", поворот {0:F2}°", RadToDeg(_state.AppliedRotationRad)) : ", без смещения"));
        }

        private void DeleteZonesPreview(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            int deleted = 0;
            using (var t = new Transaction(doc, "SmartRebar: удалить предпросмотр зон"))
            {
                t.Start();
                foreach (ElementId id in _state.ZonesPreviewElementIds)
                {
                    // Lines the user already deleted are skipped, so only elements still present
                    // are counted.
                    if (doc.GetElement(id) != null)
                        deleted += doc.Delete(id).Count;
                }

                t.Commit();
            }

            _state.ZonesPreviewElementIds.Clear();
            _state.ZonesPreviewViewId = ElementId.InvalidElementId;
            _window?.AppendLog("Предпросмотр зон удалён: элементов=" + deleted + ".");
        }

        /// <summary>
        /// Types with a family name show as "family: type"; other elements show only their name.
        /// </summary>
        private static string DisplayName(Element e)
        {
            var type = e as ElementType;
            return string.IsNullOrEmpty(type?.FamilyName) ? e.Name : type.FamilyName + ": " + e.Name;
        }

        private List<KeyValuePair<ElementId, string>> CollectTypes(string key, IEnumerable<Element> elements)
        {
            // Sorted by display name; the list replaces any earlier one under the same key.
            var list = elements.OrderBy(DisplayName).Select(e => new KeyValuePair<ElementId, string>(e.Id, DisplayName(e))).ToList();
            GenerationTypes[key] = list;
            return list;
        }

        /// <summary>
        /// Keeps the current selection when it is still in the list, otherwise takes the first
        /// entry, or InvalidElementId when the list is empty. Example: a type deleted since the
        /// last load is replaced by the first type in sorted order.
        /// </summary>
        private static ElementId FirstOr(ElementId current, List<KeyValuePair<ElementId, string>> list)
        {
            if (current != ElementId.InvalidElementId && list.Any(x => x.Key == current))
                return current;
            return list.Count > 0 ? list[0].Key : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the digits after the first Latin or Cyrillic B that is followed by a digit.
        /// "Плита B25 верх" gives 25; a null name or a name with no match gives 0. The loop stops
        /// one character early because the next character must exist, and a digit run beyond int
        /// range makes int.Parse throw.
        /// </summary>
        private static int ParseConcreteClass(string name)
        {
            // "B25", "В25" (кириллица) в имени типа семейства.
            for (int i = 0; name != null && i < name.Length - 1; i++)
            {
                if ((name[i] == 'B' || name[i] == 'В') && char.IsDigit(name[i + 1]))
                {
                    int end = i + 1;
                    while (end < name.Length && char.IsDigit(name[end])) end++;
                    return int.Parse(name.Substring(i + 1, end - i - 1), CultureInfo.InvariantCulture);
                }
            }

            return 0;
        }

        private void LoadGenerationTypes(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            // Clearing first means kinds with no types in this document end up with empty lists,
            // not stale ones.
            GenerationTypes.Clear();

            var area = CollectTypes(AreaTypesKey, new FilteredElementCollector(doc).OfClass(typeof(AreaReinforcementType)));
            var path = CollectTypes(PathTypesKey, new FilteredElementCollector(doc).OfClass(typeof(PathReinforcementType)));
            var hooks = CollectTypes(HookTypesKey, new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)));
            var bars = CollectTypes(BarTypesKey, new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)));
            // Family symbols are read once and then filtered by category for the tag and
            // span-symbol lists and for the A101 scan below.
            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            var areaTags = CollectTypes(AreaTagTypesKey, symbols.Where(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_AreaReinTags));
            var areaSpans = CollectTypes(AreaSpanSymbolTypesKey, symbols.Where(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_AreaReinSpanSymbol));
            var pathTags = CollectTypes(PathTagTypesKey, symbols.Where(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_PathReinTags));
            var pathSpans = CollectTypes(PathSpanSymbolTypesKey, symbols.Where(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_PathReinSpanSymbol));
            var dimensions = CollectTypes(DimensionTypesKey, new FilteredElementCollector(doc).OfClass(typeof(DimensionType)));

            // Earlier selections survive a reload as long as their types still exist.
            _state.SelectedAreaReinforcementTypeId = FirstOr(_state.SelectedAreaReinforcementTypeId, area);
            _state.SelectedPathReinforcementTypeId = FirstOr(_state.SelectedPathReinforcementTypeId, path);
            _state.SelectedAreaReinforcementTagTypeId = FirstOr(_state.SelectedAreaReinforcementTagTypeId, areaTags);
            _state.SelectedAreaReinforcementSpanSymbolTypeId = FirstOr(_state.SelectedAreaReinforcementSpanSymbolTypeId, areaSpans);
            _state.SelectedPathReinforcementTagTypeId = FirstOr(_state.SelectedPathReinforcementTagTypeId, pathTags);
            _state.SelectedPathReinforcementSpanSymbolTypeId = FirstOr(_state.SelectedPathReinforcementSpanSymbolTypeId, pathSpans);
            _state.SelectedDimensionTypeId = FirstOr(_state.SelectedDimensionTypeId, dimensions);

            // Диаметр стержня (мм) -> тип стержня.
            _state.DiameterToBarTypeId.Clear();
            foreach (RebarBarType barType in new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>())
            {
                // Nominal diameter in feet rounded to whole millimetres: 0.03937 ft gives 12 mm.
                int diameterMm = (int)Math.Round(FtToMm(barType.BarNominalDiameter));
                // The first bar type found for a diameter wins, and types rounding to 0 mm are
                // skipped.
                if (diameterMm > 0 && !_state.DiameterToBarTypeId.ContainsKey(diameterMm))
                    _state.DiameterToBarTypeId[diameterMm] = barType.Id;
            }

            // Семейства IFC A101: 1001 (прямое) и 1201 (П-образное), по классу бетона из имени типа.
            foreach (FamilySymbol symbol in symbols)
            {
                string familyName = symbol.FamilyName ?? symbol.Family?.Name ?? string.Empty;
                A101RebarFamilyKind kind;
                // "1001" is tested before "1201", so a family name containing both counts as
                // Straight1001.
                if (familyName.Contains("1001")) kind = A101RebarFamilyKind.Straight1001;
                else if (familyName.Contains("1201")) kind = A101RebarFamilyKind.Bent1201;
                else continue;
                // A type name with no B-number is added with concrete class 0.
                _a101Catalog.Add(kind, ParseConcreteClass(symbol.Name), symbol);
            }

            // The A101 lists come from the catalog, not straight from the collector, so they hold
            // whatever the catalog returns for each kind.
            var straight = CollectTypes(StraightFamilyKey, _a101Catalog.GetSymbols(A101RebarFamilyKind.Straight1001));
            var bent = CollectTypes(BentFamilyKey, _a101Catalog.GetSymbols(A101RebarFamilyKind.Bent1201));
            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Типы загружены: площадь={0}, траектория={1}, отгибы={2}, стержни={3} (Ø {4}), марки={5}/{6}, обозначения={7}/{8}, размеры={9}, A101 1001={10}, 1201={11}.",
                area.Count,
                path.Count,
                hooks.Count,
                bars.Count,
                string.Join(", ", _state.DiameterToBarTypeId.Keys.OrderBy(x => x)),
                areaTags.Count,
                pathTags.Count,
                areaSpans.Count,
                pathSpans.Count,
                dimensions.Count,
                straight.Count,
                bent.Count));
        }
    }
}
