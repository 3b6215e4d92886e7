/*
 * Generates reinforcement for every enabled layer, and also deletes and reports what was
 * generated. GenerateAreaReinforcement checks the plan view, the selected floor, the loaded JSON,
 * the enabled layers and the mode before any transaction, and builds the slab geometry once. In
 * Revit mode each zone is committed separately by CreateZoneReinforcement, and a zone that throws
 * becomes a red region through RecordFailedZone. In A101 mode zones are only collected by
 * PrepareA101Zone and placed afterwards, in batches, by CreateA101Zones. Dimensions come last for
 * all placed polygons. Every created id goes into `_state` lists, which the delete and diagnose
 * requests read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Clipper2Lib;
using SmartRebar.Models;
using SmartRebar.Services;

namespace SmartRebar.Infrastructure
{
    // The main job: for each enabled As1..As4 mapping and each zone of its JSON layer, the zone on the slab clipped
    // against the slab less its openings, then path or area reinforcement (or the A101 IFC families), with tags,
    // span symbols, comments and dimensions; zones that fail get a red marker with their comment. Then delete and
    // diagnose what was generated.
    public partial class SmartRebarExternalEventHandler
    {
        /// <summary>
        /// Path counts zones done by path reinforcement, Area counts area elements, A101 counts
        /// instances, Skipped counts zones with no contour or nothing on the slab, and Failed
        /// counts red zones.
        /// </summary>
        private sealed class GenerationCounters
        {
            public int Path;
            public int Area;
            public int A101;
            public int Skipped;
            public int Failed;
        }

        /// <summary>
        /// Yields pairs of 1-based layer number and mapping, in the fixed order As1..As4; the
        /// number is the key FindJsonLayer uses.
        /// </summary>
        private IEnumerable<Tuple<int, LayerGenerationMapping>> EnabledMappings()
        {
            var mappings = new[] { _state.As1Mapping, _state.As2Mapping, _state.As3Mapping, _state.As4Mapping };
            for (int i = 0; i < mappings.Length; i++)
            {
                if (mappings[i].Enabled)
                    yield return Tuple.Create(i + 1, mappings[i]);
            }
        }

        /// <summary>
        /// Prefers a layer whose ModelLayerIndex equals the number, then falls back to the name
        /// ("As2" also matches "as2"). Null layers are skipped, and the result is null when neither
        /// match exists.
        /// </summary>
        private static RebarLayer FindJsonLayer(RebarZonesDocument document, int index)
        {
            string name = "As" + index.ToString(CultureInfo.InvariantCulture);
            return document.Layers.FirstOrDefault(l => l != null && l.ModelLayerIndex == index) ??
                   document.Layers.FirstOrDefault(l => l != null && string.Equals(l.Layer, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A hole counts only with at least 3 points and a largest dimension strictly above the
        /// threshold; smaller holes are treated as solid slab.
        /// </summary>
        private bool IsSignificantHole(PlanarPolygonLoop hole)
        {
            return hole?.Points != null && hole.Points.Count >= 3 && GetLoopMaxDimensionMm(hole.Points) > _state.OpeningsIgnoreThresholdMm;
        }

        private static PathD ToPathD(IList<UV> polygon)
        {
            var path = new PathD(polygon.Count);
            foreach (UV p in polygon)
                path.Add(new PointD(p.U, p.V));
            return path;
        }

        // The zone ∩ the slab's outer loops − the openings larger than the threshold. Openings wholly inside a piece
        // stay inside it: Revit leaves the host's openings out of the reinforcement by itself.
        private List<List<UV>> ClipZoneToSlab(IList<UV> zonePolygon, SlabPlanarGeometry slabGeom)
        {
            var result = new List<List<UV>>();
            if (zonePolygon == null || zonePolygon.Count < 3 || slabGeom == null)
                return result;

            // The region the zone may use is the outer loops minus significant holes, with
            // coordinates kept to 6 decimals.
            var outers = new PathsD(slabGeom.OuterLoops.Where(l => l?.Points != null && l.Points.Count >= 3).Select(l => ToPathD(l.Points)));
            var holes = new PathsD(slabGeom.HoleLoops.Where(IsSignificantHole).Select(l => ToPathD(l.Points)));
            PathsD slabRegion = Clipper.Difference(outers, holes, FillRule.NonZero, 6);

            var clipper = new ClipperD(6);
            clipper.AddSubject(new PathsD { ToPathD(zonePolygon) });
            clipper.AddClip(slabRegion);
            var tree = new PolyTreeD();
            clipper.Execute(ClipType.Intersection, FillRule.NonZero, tree);
            // Only the top-level polygons of the tree are read; any hole children they carry are
            // not.
            for (int i = 0; i < tree.Count; i++)
            {
                PathD outer = tree[i].Polygon;
                // Slivers under 1e-4 ft² (about 9 mm²) are dropped.
                if (outer == null || outer.Count < 3 || Math.Abs(Clipper.Area(outer)) < 1e-4)
                    continue;
                List<UV> piece = outer.Select(p => new UV(p.x, p.y)).ToList();
                // A negative area means clockwise, so the piece is reversed and every piece comes
                // out counter-clockwise.
                if (Clipper.Area(outer) < 0)
                    piece.Reverse();
                result.Add(piece);
            }

            return result;
        }

        private SlabPlacementContext BuildSlabPlacementContext(Floor floor, SlabPlanarGeometry slabGeom)
        {
            // With no thickness parameter the thickness is 0, so top and bottom coincide.
            double thickness = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
            var significant = new SlabPlanarGeometry
            {
                OuterLoops = slabGeom.OuterLoops,
                HoleLoops = slabGeom.HoleLoops.Where(IsSignificantHole).ToList(),
                Elevation = slabGeom.Elevation
            };
            // Elevation is taken as the top face: with elevation 0 and 0.82 ft thickness, the
            // bottom is −0.82 ft. HoleBounds holds one box per significant hole.
            return new SlabPlacementContext
            {
                Floor = floor,
                PlanarGeometry = significant,
                HoleBounds = significant.HoleLoops.Select(h => PlanarBounds2D.FromPoints(h.Points)).ToList(),
                TopElevation = slabGeom.Elevation,
                BottomElevation = slabGeom.Elevation - thickness
            };
        }

        private void GenerateAreaReinforcement(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            ViewPlan viewPlan = RequireActivePlanView(app);
            Floor floor = RequireSelectedFloor(doc);
            RebarZonesDocument document = RequireLoadedDocument();
            var mappings = EnabledMappings().ToList();
            if (mappings.Count == 0)
                throw new InvalidOperationException("Не включён ни один слой As1..As4.");

            // Setting either A101 symbol selects A101 mode; only Revit mode needs an area
            // reinforcement type.
            bool a101Mode = _state.A101StraightFamilySymbolId != ElementId.InvalidElementId ||
                            _state.A101BentFamilySymbolId != ElementId.InvalidElementId;
            if (!a101Mode && _state.SelectedAreaReinforcementTypeId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Тип армирования по площади не выбран: нажмите «Загрузить типы».");

            SlabPlanarGeometry slabGeom = BuildSlabGeometry(floor);
            SlabPlacementContext slabContext = BuildSlabPlacementContext(floor, slabGeom);
            var counters = new GenerationCounters();
            var dimensionRequests = new List<DimensionRequestInfo>();
            var a101Zones = new List<A101PreparedZone>();
            // The side on which the tag goes alternates between zones that succeed, and a failed
            // zone does not flip it.
            bool placeAbove = true;

            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Армирование: режим={0}, слои={1}, поворот={2:F2}°.",
                a101Mode ? "A101 IFC" : "Revit Area/Path",
                string.Join(",", mappings.Select(m => "As" + m.Item1 + "→" + m.Item2.Face + "/" + m.Item2.Direction)),
                RadToDeg(_state.AppliedRotationRad)));

            foreach (Tuple<int, LayerGenerationMapping> entry in mappings)
            {
                LayerGenerationMapping mapping = entry.Item2;
                RebarLayer layer = FindJsonLayer(document, entry.Item1);
                // A missing or empty layer is logged and changes no counter.
                if (layer?.Zones == null || layer.Zones.Count == 0)
                {
                    _window?.AppendLog("As" + entry.Item1 + ": в JSON нет зон этого слоя.");
                    continue;
                }

                foreach (RebarZone zone in layer.Zones.Where(z => z != null))
                {
                    List<UV> src = BuildZonePolygonFt(zone.Contour);
                    if (src.Count < 3)
                    {
                        counters.Skipped++;
                        _window?.AppendLog("Зона " + (zone.Id ?? "?") + ": нет контура, пропуск.");
                        continue;
                    }

                    // Clipping filters holes by significance itself, so the raw slab geometry is
                    // passed.
                    List<List<UV>> clipped = ClipZoneToSlab(src, slabGeom);
                    AppendDetailedZoneLogs("GEN", layer, zone, zone.Contour, src, clipped, _state.AppliedRotationRad, slabGeom, null);
                    if (clipped.Count == 0)
                    {
                        counters.Skipped++;
                        _window?.AppendLog("Зона " + (zone.Id ?? "?") + " (" + BuildSmartRebarLayerLabel(layer, mapping) +
                                           "): вне плиты или целиком в проёме, пропуск." +
                                           (VerboseGeometryDiagnostics ? " " + BuildEmptyClipDiagnostics(src, slabGeom) : string.Empty));
                        continue;
                    }

                    XYZ major = BuildMajorDirection(layer, zone, _state.AppliedRotationRad, mapping);
                    // A101 mode receives the unclipped contour and makes its own checks against
                    // the slab.
                    if (a101Mode)
                    {
                        PrepareA101Zone(doc, viewPlan, slabContext, layer, zone, mapping, src, major, a101Zones, counters);
                        continue;
                    }

                    // A zone that throws does not stop the loop; it is recorded as a red zone
                    // drawn from its unclipped contour.
                    try
                    {
                        List<UV> placed = CreateZoneReinforcement(doc, viewPlan, floor, slabGeom, layer, zone, mapping, src, clipped, major, placeAbove, counters);
                        placeAbove = !placeAbove;
                        // RequestIndex is the list's current count, so indices run 0, 1, 2… across
                        // both modes.
                        dimensionRequests.Add(new DimensionRequestInfo { RequestIndex = dimensionRequests.Count, ZoneId = zone.Id, Polygon = placed, Elevation = slabGeom.Elevation });
                    }
                    catch (Exception ex)
                    {
                        RecordFailedZone(doc, viewPlan, layer, zone, mapping, src, slabGeom.Elevation, ex.Message, counters);
                    }
                }
            }

            if (a101Zones.Count > 0)
                CreateA101Zones(doc, viewPlan, slabContext, a101Zones, dimensionRequests, counters);

            // Dimensions are made only when a dimension type is chosen; stored ids can repeat,
            // hence Distinct.
            if (dimensionRequests.Count > 0 && _state.SelectedDimensionTypeId != ElementId.InvalidElementId)
            {
                var dimensionIds = new List<ElementId>();
                var storedIds = new List<ElementId>();
                CreateA101Dimensions(doc, viewPlan, dimensionRequests, dimensionIds, storedIds);
                _state.GeneratedDimensionIds.AddRange(storedIds.Distinct());
                _window?.AppendLog("Размеры: " + dimensionIds.Count + " (с опорными линиями " + storedIds.Distinct().Count() + ").");
            }

            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Армирование завершено: Path={0}, Area={1}, A101={2}, пропущено={3}, не создано={4}; марок={5}, обозначений={6}.",
                counters.Path,
                counters.Area,
                counters.A101,
                counters.Skipped,
                counters.Failed,
                _state.GeneratedTagIds.Count,
                _state.GeneratedSpanSymbolIds.Count));
        }

        // One zone in one transaction: path reinforcement when TryBuildPathPlacement accepts it, else area
        // reinforcement for each clipped piece. Returns the polygon placed (for the dimensions).
        private List<UV> CreateZoneReinforcement(
            Document doc,
            ViewPlan viewPlan,
            Floor floor,
            SlabPlanarGeometry slabGeom,
            RebarLayer layer,
            RebarZone zone,
            LayerGenerationMapping mapping,
            List<UV> src,
            List<List<UV>> clipped,
            XYZ major,
            bool placeAbove,
            GenerationCounters counters)
        {
            ElementId barTypeId;
            // Both checks throw before the transaction starts, so nothing is created and the
            // caller's catch draws a red zone.
            if (!_state.DiameterToBarTypeId.TryGetValue(zone.SelectedDiameterMm, out barTypeId))
                throw new InvalidOperationException("Нет типа стержня Ø" + zone.SelectedDiameterMm + " в проекте.");
            if (zone.SelectedStepMm <= 0)
                throw new InvalidOperationException("Некорректный шаг армирования: " + zone.SelectedStepMm + " мм.");

            double elevation = slabGeom.Elevation;
            var created = new List<ElementId>();
            var tags = new List<ElementId>();
            var spans = new List<ElementId>();
            List<UV> placed;
            string mode;
            using (var t = new Transaction(doc, "SmartRebar: зона " + (zone.Id ?? "?")))
            {
                t.Start();
                // The preprocessor makes Revit errors roll the zone back, and its text is used in
                // the failure message when Commit does not succeed.
                RollbackZoneOnErrorsFailuresPreprocessor preprocessor = ConfigureTransactionToRollbackZoneOnErrors(t);

                IList<Curve> pathCurves;
                List<UV> visual;
                string pathDiagnostic;
                int pathIndex = -1;
                if (TryBuildPathPlacement(src, clipped, slabGeom, major, out pathCurves, out visual, out pathDiagnostic))
                {
                    mode = "Path";
                    PathReinforcement path = TryCreatePathReinforcement(doc, viewPlan, floor, pathCurves, visual,
                        _state.SelectedPathReinforcementTypeId, barTypeId, _state.SelectedHookTypeId);
                    TryWriteGeneratedMetadata(path, layer, zone, mapping);
                    ConfigurePathReinforcementInstance(path, zone, barTypeId, _state.SelectedHookTypeId, mapping);
                    TryApplyPathPrimaryBarLength(path, visual, major);
                    created.Add(path.Id);
                    IndependentTag tag = TryCreatePathReinforcementTag(doc, viewPlan, path, visual, src, elevation, placeAbove);
                    if (tag != null) tags.Add(tag.Id);
                    PathReinSpanSymbol span = TryCreatePathReinforcementSpanSymbol(doc, viewPlan, path, visual, src, elevation);
                    if (span != null) spans.Add(span.Id);
                    AppendPathParameterDump(doc, path, zone, layer);
                    placed = visual;
                    // The path takes the largest clipped piece, so the loop below skips that
                    // index.
                    pathIndex = GetLargestPolygonIndex(clipped);
                }
                else
                {
                    mode = "Area";
                    // Without a path, the largest piece is the one the dimensions use.
                    placed = clipped[GetLargestPolygonIndex(clipped)];
                }

                // The pieces that the path does not take (each piece when there is no path) get area reinforcement;
                // the zone's tag is the path's, else it goes on the piece nearest the centre.
                int tagIndex = pathIndex < 0 ? GetCenterPreferredPolygonIndex(clipped, src) : pathIndex;
                // For example, with 3 pieces and the path on piece 1, pieces 0 and 2 get area
                // reinforcement and the tag is the path's. With no path, all 3 get area
                // reinforcement and only the tag piece gets a tag and span symbol.
                for (int i = 0; i < clipped.Count; i++)
                {
                    if (i == pathIndex)
                        continue;
                    AreaReinforcement area = AreaReinforcement.Create(doc, floor, BuildClosedCurvesFromPolygon(clipped[i], elevation), major,
                        _state.SelectedAreaReinforcementTypeId, barTypeId, _state.SelectedHookTypeId);
                    TryWriteGeneratedMetadata(area, layer, zone, mapping);
                    ConfigureAreaReinforcementInstance(area, zone, barTypeId, _state.SelectedHookTypeId, mapping);
                    created.Add(area.Id);
                    if (i != tagIndex)
                        continue;
                    IndependentTag tag = TryCreateAreaReinforcementTag(doc, viewPlan, area, clipped[i], src, elevation, placeAbove);
                    if (tag != null) tags.Add(tag.Id);
                    RebarSystemSpanSymbol span = TryCreateAreaReinforcementSpanSymbol(doc, viewPlan, area, clipped[i], src, elevation);
                    if (span != null) spans.Add(span.Id);
                }

                // A failed commit throws before the ids are recorded, so nothing from a
                // rolled-back zone enters `_state`.
                TransactionStatus status = t.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException(BuildZoneTransactionFailureText(preprocessor, "Транзакция зоны завершилась со статусом " + status + "."));
                if (VerboseGeometryDiagnostics)
                    _window?.AppendLog("DIAG PATH-DECISION | zone=" + (zone.Id ?? "?") + " | " + pathDiagnostic);
            }

            _state.GeneratedReinforcementIds.AddRange(created);
            _state.GeneratedTagIds.AddRange(tags);
            _state.GeneratedSpanSymbolIds.AddRange(spans);
            if (mode == "Path") counters.Path++;
            // The path element is taken out of the area count: a path plus 2 areas adds 1 to Path
            // and 2 to Area.
            counters.Area += created.Count - (mode == "Path" ? 1 : 0);
            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Зона {0} ({1}): {2}, Ø{3} шаг {4}, элементов={5}, марок={6}, обозначений={7}.",
                zone.Id ?? "?",
                BuildSmartRebarLayerLabel(layer, mapping),
                mode,
                zone.SelectedDiameterMm,
                zone.SelectedStepMm,
                created.Count,
                tags.Count,
                spans.Count));
            return placed;
        }

        // A zone that could not be made: a red region over it, commented with the reason, so the user finds it.
        private void RecordFailedZone(Document doc, ViewPlan viewPlan, RebarLayer layer, RebarZone zone, LayerGenerationMapping mapping, List<UV> polygon, double elevation, string reason, GenerationCounters counters)
        {
            // The zone is counted even when no region can be drawn below.
            counters.Failed++;
            string comment = BuildFailedZoneComment(layer, zone, mapping, reason);
            _window?.AppendLog("Зона " + BuildFailedZoneKey(layer, zone) + " не создана: " + reason);
            // The descending order on a bool puts types whose names contain "красн" or "red"
            // first; otherwise the collector's first type is used.
            FilledRegionType regionType = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                .OrderByDescending(x => (x.Name ?? string.Empty).IndexOf("красн", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        (x.Name ?? string.Empty).IndexOf("red", StringComparison.OrdinalIgnoreCase) >= 0)
                .FirstOrDefault();
            if (regionType == null || polygon == null || polygon.Count < 3)
                return;

            using (var t = new Transaction(doc, "SmartRebar: красная зона"))
            {
                t.Start();
                FilledRegion region = FilledRegion.Create(doc, regionType.Id, viewPlan.Id,
                    new List<CurveLoop> { CurveLoop.Create(BuildClosedCurvesFromPolygon(polygon, elevation)) });
                TryWriteComment(region, comment);
                t.Commit();
                // The region's id joins the reinforcement list, so deleting generated elements
                // removes it too.
                _state.GeneratedReinforcementIds.Add(region.Id);
            }
        }

        /// <summary>
        /// The suffix tells strips of one zone apart, for example "Z3/2"; a zone without an id gets
        /// "?".
        /// </summary>
        private A101PreparedZone NewPrepared(A101RebarFamilyKind kind, RebarLayer layer, RebarZone zone, LayerGenerationMapping mapping, List<UV> polygon, XYZ major, A101OuterEdgeConflictInfo conflict, double sourceLengthFt, string suffix)
        {
            return new A101PreparedZone
            {
                FamilyKind = kind,
                Layer = layer,
                Zone = zone,
                Mapping = mapping,
                ZoneId = (zone.Id ?? "?") + suffix,
                Polygon = polygon,
                BarDirection = major,
                OuterEdgeConflict = conflict,
                SourceBarLengthFt = sourceLengthFt
            };
        }

        // A101: the zone becomes one or more IFC family instances by the rules of A101ZoneGeometryService: straight
        // 1001 inside the slab, bent 1201 where the bars meet the slab edge or an opening (by the opening mode).
        private void PrepareA101Zone(Document doc, ViewPlan viewPlan, SlabPlacementContext slab, RebarLayer layer, RebarZone zone, LayerGenerationMapping mapping, List<UV> src, XYZ major, List<A101PreparedZone> prepared, GenerationCounters counters)
        {
            double coverFt = MmToFt(_state.A101FaceCoverMm);
            // This is the same face elevation rule as CreateA101Instance, using the session's
            // cover.
            double faceElevation = mapping.Face == ReinforcementFaceKind.Bottom ? slab.BottomElevation + coverFt : slab.TopElevation - coverFt;
            string failure;
            List<A101OuterEdgeStripPlan> plans = null;

            if (A101ZoneGeometryService.IsFullyInsideOuterBoundary(src, slab))
            {
                A101OpeningOverlapInfo overlap = A101ZoneGeometryService.CalculateSignificantHoleOverlap(src, slab);
                // An overlap counts as an opening only above the ignore percentage: 3% with a 5%
                // limit still gives one straight 1001.
                bool opening = overlap != null && overlap.HasIntersection && overlap.Percent > _state.A101OpeningAreaIgnorePercent;
                if (!opening || _state.A101OpeningConflictMode == A101OpeningConflictMode.IgnoreOpening)
                {
                    prepared.Add(NewPrepared(A101RebarFamilyKind.Straight1001, layer, zone, mapping, src, major, null, 0.0, string.Empty));
                    return;
                }

                if (_state.A101OpeningConflictMode == A101OpeningConflictMode.RedZone)
                {
                    RecordFailedZone(doc, viewPlan, layer, zone, mapping, src, slab.TopElevation,
                        string.Format(CultureInfo.InvariantCulture, "зона пересекает проём ({0:F1}% площади).", overlap.Percent), counters);
                    return;
                }

                A101OpeningRecoverySummary summary;
                if (!A101ZoneGeometryService.TryBuildOpeningStripRecovery(src, major, slab, faceElevation, _state.A101FaceCoverMm,
                        _state.A101MinimumAutoSubzoneWidthMm, _state.A101OpeningFullCutWidthPercent, _state.A101MaxOpeningsAlongAutoStrip,
                        out plans, out summary, out failure))
                {
                    RecordFailedZone(doc, viewPlan, layer, zone, mapping, src, slab.TopElevation, "проём: " + failure, counters);
                    return;
                }
            }
            else
            {
                A101OuterEdgeConflictInfo conflict;
                List<UV> clippedPolygon;
                double clippedLengthFt;
                // A zone crossing the slab edge first tries a single edge conflict clipped
                // straight, which yields one bent 1201 with the clipped polygon and length.
                // Otherwise it tries stepped strips, then adaptive strips, and only when both fail
                // does it become a red zone.
                if (A101ZoneGeometryService.TryBuildSingleLongitudinalOuterEdgeConflict(src, major, slab, faceElevation, out conflict, out failure) &&
                    A101ZoneGeometryService.TryBuildStraightClipAtOuterEdge(src, major, conflict, _state.A101EndCoverMm, out clippedPolygon, out clippedLengthFt, out failure))
                {
                    prepared.Add(NewPrepared(A101RebarFamilyKind.Bent1201, layer, zone, mapping, clippedPolygon, major, conflict, clippedLengthFt, string.Empty));
                    return;
                }

                if (!A101ZoneGeometryService.TryBuildSteppedOuterEdgeStripRecovery(src, major, slab, faceElevation, out plans, out failure) &&
                    !A101ZoneGeometryService.TryBuildAdaptiveOuterEdgeStripRecovery(src, major, slab, faceElevation, _state.A101MinimumAutoSubzoneWidthMm, out plans, out failure))
                {
                    RecordFailedZone(doc, viewPlan, layer, zone, mapping, src, slab.TopElevation, "край плиты: " + failure, counters);
                    return;
                }
            }

            // Strips are numbered by their position among all plans, so skipped plans leave gaps
            // in the suffixes. Plans that neither reinforce nor fail locally are dropped.
            for (int i = 0; i < plans.Count; i++)
            {
                A101OuterEdgeStripPlan plan = plans[i];
                if (plan.OuterEdgeAction == A101OuterEdgeStripAction.Reinforce)
                    prepared.Add(NewPrepared(plan.FamilyKind, layer, zone, mapping, plan.Polygon, major, plan.OuterEdgeConflict, plan.SourceBarLengthFt, "/" + (i + 1)));
                else if (plan.OuterEdgeAction == A101OuterEdgeStripAction.LocalizedFailure)
                    RecordFailedZone(doc, viewPlan, layer, zone, mapping, plan.Polygon, slab.TopElevation, plan.LocalFailureReason ?? plan.Diagnostic, counters);
            }
        }

        private void CreateA101Zones(Document doc, ViewPlan viewPlan, SlabPlacementContext slab, List<A101PreparedZone> zones, List<DimensionRequestInfo> dimensionRequests, GenerationCounters counters)
        {
            // Each kind's symbol is the catalogue's entry for the concrete class, else the chosen
            // symbol, else the catalogue's first; a null symbol makes CreateA101Instance throw for
            // that kind.
            FamilySymbol straight = _a101Catalog.Get(A101RebarFamilyKind.Straight1001, _state.A101ConcreteClass) ??
                                    doc.GetElement(_state.A101StraightFamilySymbolId) as FamilySymbol ??
                                    _a101Catalog.GetFirst(A101RebarFamilyKind.Straight1001);
            FamilySymbol bent = _a101Catalog.Get(A101RebarFamilyKind.Bent1201, _state.A101ConcreteClass) ??
                                doc.GetElement(_state.A101BentFamilySymbolId) as FamilySymbol ??
                                _a101Catalog.GetFirst(A101RebarFamilyKind.Bent1201);
            var perf = new A101PerformanceProfile();
            var createdIds = new List<ElementId>();
            var done = new List<A101PreparedZone>();
            var detailedLog = new List<string>();
            // The batch size is at least 1. Seven zones in batches of 3 run as zones 0–2, 3–5 and
            // 6.
            int batchSize = Math.Max(1, _state.A101BatchSize);

            for (int start = 0; start < zones.Count; start += batchSize)
            {
                List<A101PreparedZone> batch = zones.Skip(start).Take(batchSize).ToList();
                string failure;
                if (TryCreateA101FastBatch(doc, viewPlan, slab, straight, bent, batch, createdIds, done, detailedLog, perf, out failure))
                    continue;

                _window?.AppendLog("A101: пакет " + (start / batchSize + 1) + " не создан: " + failure);
                // After a global failure every zone of the batch goes red with the batch's reason.
                // Otherwise each zone is retried alone, and only those that fail again go red,
                // with their own reason.
                bool global = IsA101GlobalBatchFailure(failure);
                foreach (A101PreparedZone zone in batch)
                {
                    string zoneFailure = failure;
                    if (global || !TryCreateA101SingleZone(doc, viewPlan, slab, straight, bent, zone, createdIds, done, detailedLog, perf, out zoneFailure))
                        RecordFailedZone(doc, viewPlan, zone.Layer, zone.Zone, zone.Mapping, zone.Polygon, slab.TopElevation, zoneFailure, counters);
                }
            }

            foreach (string line in detailedLog)
                _window?.AppendLog(line);
            foreach (A101PreparedZone zone in done)
            {
                // Dimensions are requested only for zones actually created, at the slab's top
                // elevation.
                dimensionRequests.Add(new DimensionRequestInfo { RequestIndex = dimensionRequests.Count, ZoneId = zone.ZoneId, Polygon = zone.Polygon, Elevation = slab.TopElevation });
                _window?.AppendLog(string.Format(CultureInfo.InvariantCulture, "Зона {0}: A101 {1}, Ø{2} шаг {3}.",
                    zone.ZoneId, (int)zone.FamilyKind, zone.Zone.SelectedDiameterMm, zone.Zone.SelectedStepMm));
            }

            _state.GeneratedReinforcementIds.AddRange(createdIds);
            // The count is of instances, not of zones.
            counters.A101 += createdIds.Count;
            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "A101: экземпляров={0} из {1}; create={2} мс, regenerate={3} мс ({4}), align={5} мс (сдвигов {6}, ошибок {7}), commit={8} мс.",
                createdIds.Count,
                zones.Count,
                perf.CreateAndSet.ElapsedMilliseconds,
                perf.Regenerate.ElapsedMilliseconds,
                perf.RegenerateCalls,
                perf.BoundingBoxAlign.ElapsedMilliseconds,
                perf.BoundingBoxMoves,
                perf.BoundingBoxAlignFailures,
                perf.Commit.ElapsedMilliseconds));
        }

        private static bool IsSmartRebarComment(Element e)
        {
            string comment = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            // Matches comments starting with exactly "SmartRebar |", compared ordinally.
            return comment != null && comment.StartsWith("SmartRebar |", StringComparison.Ordinal);
        }

        private void DeleteGeneratedAreaReinforcement(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            var ids = _state.GeneratedTagIds
                .Concat(_state.GeneratedSpanSymbolIds)
                .Concat(_state.GeneratedDimensionIds)
                .Concat(_state.GeneratedReinforcementIds)
                .ToList();

            // Что создано в прошлых сеансах, находится по комментарию "SmartRebar | ...".
            ids.AddRange(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => !(e is RebarInSystem) && IsSmartRebarComment(e))
                .Select(e => e.Id));

            int deleted = 0;
            using (var t = new Transaction(doc, "SmartRebar: удалить армирование"))
            {
                t.Start();
                // Distinct and the GetElement check skip ids already gone. Delete returns
                // dependents too, so the total can exceed the number of ids.
                foreach (ElementId id in ids.Distinct())
                {
                    if (doc.GetElement(id) != null)
                        deleted += doc.Delete(id).Count;
                }

                t.Commit();
            }

            // The lists are cleared only after the transaction, so the next run starts empty.
            _state.GeneratedTagIds.Clear();
            _state.GeneratedSpanSymbolIds.Clear();
            _state.GeneratedDimensionIds.Clear();
            _state.GeneratedReinforcementIds.Clear();
            _window?.AppendLog("Удалено элементов SmartRebar: " + deleted + ".");
        }

        private void DiagnoseGeneratedAreaReinforcement(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            int found = 0;
            // Only the reinforcement list is walked, which includes red regions. For each element
            // found, the first dependent RebarInSystem is reported as a sample.
            foreach (ElementId id in _state.GeneratedReinforcementIds)
            {
                Element e = doc.GetElement(id);
                if (e == null)
                {
                    _window?.AppendLog("DIAG Id=" + id.IntegerValue + ": элемент удалён.");
                    continue;
                }

                found++;
                _window?.AppendLog("DIAG " + e.GetType().Name + " Id=" + id.IntegerValue + " | " + FormatElementParameters(e));
                IList<ElementId> bars = e.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem)));
                if (bars.Count > 0 && doc.GetElement(bars[0]) is RebarInSystem ris)
                    _window?.AppendLog("DIAG   RebarInSystem Id=" + ris.Id.IntegerValue + " | " + FormatElementParameters(ris));
            }

            _window?.AppendLog(string.Format(
                CultureInfo.InvariantCulture,
                "Диагностика: элементов={0} (найдено {1}), марок={2}, обозначений={3}, размеров и опор={4}.",
                _state.GeneratedReinforcementIds.Count,
                found,
                _state.GeneratedTagIds.Count,
                _state.GeneratedSpanSymbolIds.Count,
                _state.GeneratedDimensionIds.Count));
        }
    }
}
