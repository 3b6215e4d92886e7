/*
 * Places the generated reinforcement into a Revit document and configures it, with each step kept
 * inside a transaction so that failures roll back. The A101 family instances are made either as a
 * whole batch or one zone at a time. Both paths run the same sequence: create and comment the
 * instance, regenerate, confirm the element still exists, align it, commit, and only then report
 * ids and log lines back to the caller. Dimensions are created in one outer transaction, with a
 * sub-transaction for each horizontal chain, each vertical chain and each zone, and the chains
 * decide which per-zone dimension kinds are skipped. Area reinforcement is set up by activating
 * one target slot, writing bar type, spacing and hook into it, and then switching off the other
 * three slots. Every phase is timed in the shared performance profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using SmartRebar.Models;
using SmartRebar.Services;

namespace SmartRebar.Infrastructure
{
    public partial class SmartRebarExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Creates every zone in the batch inside one transaction, so the batch succeeds or fails
        /// as a whole. The caller's createdIds, successfullyCreatedZones and detailedLog are
        /// appended to only after a successful commit, which leaves them untouched on any failure.
        /// Returns true with empty failureText on success. Otherwise it returns false and
        /// failureText explains why, and IsA101GlobalBatchFailure can then tell whether retrying
        /// zone by zone would make sense.
        /// </summary>
        private bool TryCreateA101FastBatch(
            Document doc,
            ViewPlan viewPlan,
            SlabPlacementContext slabContext,
            FamilySymbol straightSymbol,
            FamilySymbol bentSymbol,
            IList<A101PreparedZone> batch,
            IList<ElementId> createdIds,
            IList<A101PreparedZone> successfullyCreatedZones,
            IList<string> detailedLog,
            A101PerformanceProfile perf,
            out string failureText)
        {
            failureText = string.Empty;

            // A null or empty batch counts as success and opens no transaction.
            if (batch == null || batch.Count == 0)
                return true;

            // The symbols are checked before the transaction starts. A batch that holds only
            // straight zones needs no bent symbol, and the reverse also holds.
            if (batch.Any(x => x.FamilyKind == A101RebarFamilyKind.Straight1001) && straightSymbol == null)
            {
                failureText = "Не найден FamilySymbol прямой зоны 1001.";
                return false;
            }

            if (batch.Any(x => x.FamilyKind == A101RebarFamilyKind.Bent1201) && bentSymbol == null)
            {
                failureText = "Не найден FamilySymbol П-образной зоны 1201.";
                return false;
            }

            // Diagnostics are buffered here and copied to detailedLog only after commit, so a
            // rolled-back batch leaves no log lines behind.
            List<FamilyInstance> createdInstances = new List<FamilyInstance>();
            List<string> localDiagLog = new List<string>();

            using (Transaction t = new Transaction(doc, "SmartRebar GARDAREX IFC batch (" + batch.Count + ")"))
            {
                SmartRebarExternalEventHandler.RollbackZoneOnErrorsFailuresPreprocessor failurePreprocessor = null;

                try
                {
                    t.Start();
                    // The returned preprocessor stays null if Start throws.
                    // BuildZoneTransactionFailureText receives it in every failure path to build
                    // the final message.
                    failurePreprocessor = ConfigureTransactionToRollbackZoneOnErrors(t);

                    // Each phase stops its own timer in a finally block, so time spent up to a
                    // throw is still recorded.
                    perf.CreateAndSet.Start();
                    try
                    {
                        // Exactly one entry is added to createdInstances for each batch item, in
                        // batch order. The alignment loop below relies on this when it pairs
                        // createdInstances[i] with batch[i].
                        foreach (A101PreparedZone prepared in batch)
                        {
                            string diag;
                            FamilyInstance inst = A101IfcRebarService.CreateA101Instance(
                                doc,
                                slabContext,
                                prepared,
                                straightSymbol,
                                bentSymbol,
                                _state.A101FaceCoverMm,
                                _state.A101EndCoverMm,
                                viewPlan.Scale,
                                _state.A101PhysicalRotationCorrectionDeg,
                                out diag);

                            // The comment tag depends on the family kind. Anything that is not
                            // Bent1201 is tagged as the straight family.
                            string instanceComment = prepared.FamilyKind == A101RebarFamilyKind.Bent1201
                                ? "IFC1201"
                                : "IFC1001";
                            TryWriteComment(
                                inst,
                                BuildGeneratedReinforcementComment(
                                    instanceComment,
                                    prepared.Layer,
                                    prepared.Zone,
                                    prepared.Mapping));

                            createdInstances.Add(inst);
                            if (VerboseGeometryDiagnostics && !string.IsNullOrWhiteSpace(diag)) localDiagLog.Add("DIAG " + diag);

                            // The parameter GUID dump for a bent instance is written once per
                            // batch. Later bent instances find the prefix already present in
                            // localDiagLog and skip the dump.
                            if (VerboseGeometryDiagnostics && prepared.FamilyKind == A101RebarFamilyKind.Bent1201 && !localDiagLog.Any(x => x.StartsWith("DIAG GARDAREX-1201-PARAMS", StringComparison.Ordinal)))
                            {
                                localDiagLog.Add("DIAG GARDAREX-1201-PARAMS | " + A101IfcRebarService.DumpA101ParameterGuids(inst));
                            }
                        }
                    }
                    finally
                    {
                        if (perf.CreateAndSet.IsRunning) perf.CreateAndSet.Stop();
                    }

                    // A single Regenerate call covers the whole batch instead of one call per
                    // instance. RegenerateCalls therefore grows by one per batch.
                    perf.Regenerate.Start();
                    try
                    {
                        doc.Regenerate();
                        perf.RegenerateCalls++;
                    }
                    finally
                    {
                        if (perf.Regenerate.IsRunning) perf.Regenerate.Stop();
                    }

                    // If any instance is null, invalid or gone from the document after
                    // regeneration, the whole batch fails. The throw leads to the catch block,
                    // which rolls everything back.
                    foreach (FamilyInstance inst in createdInstances)
                    {
                        if (inst == null || inst.Id == ElementId.InvalidElementId || doc.GetElement(inst.Id) == null)
                            throw new InvalidOperationException("Revit удалил один из FamilyInstance после пакетной Regenerate().");
                    }

                    // Alignment runs after regeneration, which it needs because it works from the
                    // instance's current geometry. The first failed alignment ends the loop and
                    // rolls back the batch, and BoundingBoxAlignFailures counts it.
                    perf.BoundingBoxAlign.Start();
                    try
                    {
                        for (int i = 0; i < createdInstances.Count; i++)
                        {
                            FamilyInstance inst = createdInstances[i];
                            A101PreparedZone prepared = batch[i];

                            perf.BoundingBoxAlignAttempts++;

                            bool alignMoved;
                            string detail;
                            string alignFailure;
                            if (!A101IfcRebarService.TryAlignInstanceBoundingBoxCenter(doc, inst, prepared, viewPlan, out alignMoved, out detail, out alignFailure))
                            {
                                perf.BoundingBoxAlignFailures++;
                                throw new InvalidOperationException("Не удалось выровнять IFC-семейство по видимой/физической геометрии: " + alignFailure);
                            }

                            if (alignMoved)
                                perf.BoundingBoxMoves++;

                            if (VerboseGeometryDiagnostics && !string.IsNullOrWhiteSpace(detail)) localDiagLog.Add("DIAG " + detail);
                        }
                    }
                    finally
                    {
                        if (perf.BoundingBoxAlign.IsRunning) perf.BoundingBoxAlign.Stop();
                    }

                    // The commit is timed separately. A non-Committed status returns false without
                    // throwing, and the failure text is built from the preprocessor and the
                    // status.
                    TransactionStatus status;
                    perf.Commit.Start();
                    try
                    {
                        status = t.Commit();
                    }
                    finally
                    {
                        if (perf.Commit.IsRunning) perf.Commit.Stop();
                    }

                    if (status != TransactionStatus.Committed)
                    {
                        failureText = BuildZoneTransactionFailureText(
                            failurePreprocessor,
                            "Пакетная транзакция IFC завершилась со статусом " + status + ".");
                        return false;
                    }

                    // Ids and zones are published only here, after a confirmed commit, so the
                    // caller never sees ids of rolled-back elements.
                    foreach (FamilyInstance inst in createdInstances)
                        createdIds.Add(inst.Id);

                    foreach (A101PreparedZone prepared in batch)
                        successfullyCreatedZones.Add(prepared);

                    foreach (string line in localDiagLog)
                        detailedLog.Add(line);

                    return true;
                }
                catch (Exception exBatch)
                {
                    // The finally blocks above already stop their own timers. These checks cover
                    // every timer whatever phase threw, so the profile is never left with a
                    // running stopwatch.
                    if (perf.CreateAndSet.IsRunning) perf.CreateAndSet.Stop();
                    if (perf.Regenerate.IsRunning) perf.Regenerate.Stop();
                    if (perf.BoundingBoxAlign.IsRunning) perf.BoundingBoxAlign.Stop();
                    if (perf.Commit.IsRunning) perf.Commit.Stop();

                    // Rollback runs only while the transaction is still Started. A throw from
                    // inside Commit, or after it, leaves nothing to roll back here.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();

                    failureText = BuildZoneTransactionFailureText(failurePreprocessor, exBatch.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Does the same work as the batch path for a single zone in its own transaction, so one
        /// bad zone cannot undo the others. Results and diagnostics are added to the caller's lists
        /// only after commit. Unlike the batch path, it writes diagnostics for success and the
        /// parameter GUID dump for every zone.
        /// </summary>
        private bool TryCreateA101SingleZone(
            Document doc,
            ViewPlan viewPlan,
            SlabPlacementContext slabContext,
            FamilySymbol straightSymbol,
            FamilySymbol bentSymbol,
            A101PreparedZone prepared,
            IList<ElementId> createdIds,
            IList<A101PreparedZone> successfullyCreatedZones,
            IList<string> detailedLog,
            A101PerformanceProfile perf,
            out string failureText)
        {
            failureText = string.Empty;
            // A null zone, or a missing symbol for its family kind, fails before any transaction
            // opens.
            if (prepared == null)
            {
                failureText = "Не задана IFC-зона.";
                return false;
            }

            if (prepared.FamilyKind == A101RebarFamilyKind.Straight1001 && straightSymbol == null)
            {
                failureText = "Не найден FamilySymbol прямой зоны 1001.";
                return false;
            }

            if (prepared.FamilyKind == A101RebarFamilyKind.Bent1201 && bentSymbol == null)
            {
                failureText = "Не найден FamilySymbol П-образной зоны 1201.";
                return false;
            }

            using (Transaction t = new Transaction(doc, "SmartRebar GARDAREX IFC zone " + (prepared?.ZoneId ?? "?")))
            {
                SmartRebarExternalEventHandler.RollbackZoneOnErrorsFailuresPreprocessor failurePreprocessor = null;
                try
                {
                    t.Start();
                    // The preprocessor is kept for BuildZoneTransactionFailureText, which turns a
                    // non-committed status or an exception into the failureText returned to the
                    // caller.
                    failurePreprocessor = ConfigureTransactionToRollbackZoneOnErrors(t);

                    FamilyInstance inst;
                    string diag;
                    string detail;
                    perf.CreateAndSet.Start();
                    try
                    {
                        inst = A101IfcRebarService.CreateA101Instance(
                            doc,
                            slabContext,
                            prepared,
                            straightSymbol,
                            bentSymbol,
                            _state.A101FaceCoverMm,
                            _state.A101EndCoverMm,
                            viewPlan.Scale,
                            _state.A101PhysicalRotationCorrectionDeg,
                            out diag);

                        string instanceComment = prepared.FamilyKind == A101RebarFamilyKind.Bent1201
                            ? "IFC1201"
                            : "IFC1001";
                        TryWriteComment(
                            inst,
                            BuildGeneratedReinforcementComment(
                                instanceComment,
                                prepared.Layer,
                                prepared.Zone,
                                prepared.Mapping));
                    }
                    finally
                    {
                        if (perf.CreateAndSet.IsRunning) perf.CreateAndSet.Stop();
                    }

                    perf.Regenerate.Start();
                    try
                    {
                        doc.Regenerate();
                        perf.RegenerateCalls++;
                    }
                    finally
                    {
                        if (perf.Regenerate.IsRunning) perf.Regenerate.Stop();
                    }

                    // Revit can delete the new instance during regeneration. That case is turned
                    // into an exception so that the catch block rolls back and reports it.
                    if (doc.GetElement(inst.Id) == null)
                        throw new InvalidOperationException("Revit удалил FamilyInstance после Regenerate().");

                    perf.BoundingBoxAlign.Start();
                    try
                    {
                        // Attempts are counted before the call, so attempts minus failures gives
                        // the successful alignments.
                        perf.BoundingBoxAlignAttempts++;

                        bool alignMoved;
                        string alignFailure;
                        if (!A101IfcRebarService.TryAlignInstanceBoundingBoxCenter(doc, inst, prepared, viewPlan, out alignMoved, out detail, out alignFailure))
                        {
                            perf.BoundingBoxAlignFailures++;
                            throw new InvalidOperationException("Не удалось выровнять IFC-семейство по видимой/физической геометрии: " + alignFailure);
                        }

                        if (alignMoved)
                            perf.BoundingBoxMoves++;
                    }
                    finally
                    {
                        if (perf.BoundingBoxAlign.IsRunning) perf.BoundingBoxAlign.Stop();
                    }

                    TransactionStatus status;
                    perf.Commit.Start();
                    try
                    {
                        status = t.Commit();
                    }
                    finally
                    {
                        if (perf.Commit.IsRunning) perf.Commit.Stop();
                    }

                    // A non-Committed status returns false without throwing. The outer using block
                    // still disposes the transaction.
                    if (status != TransactionStatus.Committed)
                    {
                        failureText = BuildZoneTransactionFailureText(
                            failurePreprocessor,
                            "Транзакция IFC зоны завершилась со статусом " + status + ".");
                        return false;
                    }

                    // The zone is reported as created only after the commit succeeded.
                    createdIds.Add(inst.Id);
                    successfullyCreatedZones.Add(prepared);

                    // diag is always logged here when verbose diagnostics are on, even when it is
                    // empty, while detail and the GUID dump are logged only when they are not
                    // blank.
                    if (VerboseGeometryDiagnostics)
                    {
                        detailedLog.Add("DIAG GARDAREX-SAFE-OK | " + diag);
                        if (!string.IsNullOrWhiteSpace(detail))
                            detailedLog.Add("DIAG " + detail);

                        string paramGuids = A101IfcRebarService.DumpA101ParameterGuids(inst);
                        if (!string.IsNullOrWhiteSpace(paramGuids))
                            detailedLog.Add("DIAG GARDAREX-PARAM-GUIDS | " + paramGuids);
                    }

                    return true;
                }
                catch (Exception exZone)
                {
                    // Stops any timer left running by a throw in any phase, then rolls back only
                    // if the transaction is still Started.
                    if (perf.CreateAndSet.IsRunning) perf.CreateAndSet.Stop();
                    if (perf.Regenerate.IsRunning) perf.Regenerate.Stop();
                    if (perf.BoundingBoxAlign.IsRunning) perf.BoundingBoxAlign.Stop();
                    if (perf.Commit.IsRunning) perf.Commit.Stop();

                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();

                    failureText = BuildZoneTransactionFailureText(failurePreprocessor, exZone.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sorts a failure message into errors that would repeat for every zone and errors that
        /// concern one zone. It does this by case-insensitive substring search over four fixed
        /// phrases. The third phrase matches the missing-FamilySymbol messages that both creation
        /// methods above produce, so those count as global. Null text is treated as empty and
        /// returns false.
        /// </summary>
        private bool IsA101GlobalBatchFailure(string failureText)
        {
            string s = failureText ?? string.Empty;

            return s.IndexOf("отсутствует обязательный параметр", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("доступен только для чтения", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("Не найден FamilySymbol", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("не найден тип семейства", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Creates all requested dimensions in one outer transaction that skips warnings. Each
        /// horizontal chain group, vertical chain group and single request gets its own
        /// sub-transaction, so a failure there rolls back only that part and processing goes on.
        /// Created ids and stored element ids are appended to the two caller-supplied lists.
        /// </summary>
        private void CreateA101Dimensions(
            Document doc,
            ViewPlan viewPlan,
            IList<DimensionRequestInfo> dimensionRequests,
            IList<ElementId> createdDimensionIds,
            IList<ElementId> storedDimensionElementIds)
        {
            // With no requests, no transaction is opened and both lists are left as they are.
            if (dimensionRequests == null || dimensionRequests.Count == 0)
                return;

            using (Transaction tDims = new Transaction(doc, "SmartRebar - Generate Dimensions"))
            {
                tDims.Start();
                ConfigureTransactionToSkipWarnings(tDims);

                // Requests for which BuildDimensionPlacementInfo returns null are dropped from the
                // chain grouping. They are still passed to TryCreateZoneDimensions in the final
                // loop, which iterates the original request list.
                List<DimensionPlacementInfo> orderedDimensionPlacements = dimensionRequests
                    .Select(request => BuildDimensionPlacementInfo(doc, viewPlan, request))
                    .Where(x => x != null)
                    .ToList();

                // These sets hold the RequestIndex of every request already covered by a chain.
                // The final loop uses them to turn off the matching per-zone dimension kind.
                HashSet<int> dimensionRequestIndexesWithChains = new HashSet<int>();
                HashSet<int> dimensionRequestIndexesWithVerticalChains = new HashSet<int>();

                foreach (List<DimensionPlacementInfo> sourceGroup in BuildHorizontalDimensionGroups(orderedDimensionPlacements))
                {
                    // A group with fewer than two placements forms no chain, and its requests keep
                    // their own per-zone dimensions.
                    if (sourceGroup == null || sourceGroup.Count < 2)
                        continue;

                    // If the chain call throws, only this sub-transaction is rolled back. The
                    // group's indexes are then never added to the set, so those requests still get
                    // their individual dimensions.
                    using (SubTransaction stChain = new SubTransaction(doc))
                    {
                        try
                        {
                            stChain.Start();

                            IList<ElementId> chainCreatedIds;
                            List<ElementId> chainStoredElementIds;
                            chainCreatedIds = TryCreateHorizontalDimensionChain(
                                doc,
                                viewPlan,
                                sourceGroup,
                                out chainStoredElementIds);

                            if (chainCreatedIds != null)
                            {
                                foreach (ElementId createdId in chainCreatedIds)
                                    if (createdId != null && createdId != ElementId.InvalidElementId)
                                        createdDimensionIds.Add(createdId);
                            }

                            if (chainStoredElementIds != null)
                            {
                                foreach (ElementId storedId in chainStoredElementIds)
                                    if (storedId != null && storedId != ElementId.InvalidElementId)
                                        storedDimensionElementIds.Add(storedId);
                            }

                            // Requests are marked as chained only after the chain call returned
                            // without throwing.
                            foreach (DimensionPlacementInfo item in sourceGroup)
                                dimensionRequestIndexesWithChains.Add(item.RequestIndex);

                            stChain.Commit();
                        }
                        catch
                        {
                            if (stChain.GetStatus() == TransactionStatus.Started) stChain.RollBack();
                        }
                    }
                }

                // Vertical chains follow the same rules as the horizontal ones but record into
                // their own set, so a request can be covered in one direction and not in the
                // other.
                foreach (List<DimensionPlacementInfo> sourceGroup in BuildVerticalDimensionGroups(orderedDimensionPlacements))
                {
                    if (sourceGroup == null || sourceGroup.Count < 2)
                        continue;

                    using (SubTransaction stV = new SubTransaction(doc))
                    {
                        try
                        {
                            stV.Start();

                            IList<ElementId> vChainCreatedIds;
                            List<ElementId> vChainStoredElementIds;
                            vChainCreatedIds = TryCreateVerticalDimensionChain(
                                doc,
                                viewPlan,
                                sourceGroup,
                                out vChainStoredElementIds);

                            if (vChainCreatedIds != null)
                            {
                                foreach (ElementId createdId in vChainCreatedIds)
                                    if (createdId != null && createdId != ElementId.InvalidElementId)
                                        createdDimensionIds.Add(createdId);
                            }

                            if (vChainStoredElementIds != null)
                            {
                                foreach (ElementId storedId in vChainStoredElementIds)
                                    if (storedId != null && storedId != ElementId.InvalidElementId)
                                        storedDimensionElementIds.Add(storedId);
                            }

                            foreach (DimensionPlacementInfo item in sourceGroup)
                                dimensionRequestIndexesWithVerticalChains.Add(item.RequestIndex);

                            stV.Commit();
                        }
                        catch
                        {
                            if (stV.GetStatus() == TransactionStatus.Started) stV.RollBack();
                        }
                    }
                }

                // Each request gets its own sub-transaction. Example: with RequestIndex values 0,
                // 1 and 2, where 0 and 1 form a horizontal chain and no vertical chain exists,
                // request 2 gets both flags true, while requests 0 and 1 get false for the
                // horizontal flag and true for the vertical flag.
                foreach (DimensionRequestInfo dimensionRequest in dimensionRequests)
                {
                    using (SubTransaction stDim = new SubTransaction(doc))
                    {
                        try
                        {
                            stDim.Start();

                            IList<ElementId> dimensionCreatedIds;
                            List<ElementId> dimensionStoredElementIds;
                            // The last two arguments are true only for directions not already
                            // covered by a chain of that request.
                            dimensionCreatedIds = TryCreateZoneDimensions(
                                doc,
                                viewPlan,
                                dimensionRequest.ZoneId,
                                dimensionRequest.Polygon,
                                dimensionRequest.Elevation,
                                out dimensionStoredElementIds,
                                !dimensionRequestIndexesWithChains.Contains(dimensionRequest.RequestIndex),
                                !dimensionRequestIndexesWithVerticalChains.Contains(dimensionRequest.RequestIndex));

                            if (dimensionCreatedIds != null)
                            {
                                foreach (ElementId createdId in dimensionCreatedIds)
                                    if (createdId != null && createdId != ElementId.InvalidElementId)
                                        createdDimensionIds.Add(createdId);
                            }

                            if (dimensionStoredElementIds != null)
                            {
                                foreach (ElementId storedId in dimensionStoredElementIds)
                                    if (storedId != null && storedId != ElementId.InvalidElementId)
                                        storedDimensionElementIds.Add(storedId);
                            }

                            stDim.Commit();
                        }
                        catch
                        {
                            if (stDim.GetStatus() == TransactionStatus.Started) stDim.RollBack();
                        }
                    }
                }

                // A failed or errored sub-step never aborts the outer transaction. Only this final
                // commit status decides whether the collected ids are kept.
                TransactionStatus dimStatus = tDims.Commit();

                if (dimStatus != TransactionStatus.Committed)
                {
                    // Clear empties the caller's lists completely, including any entries they held
                    // before this call.
                    createdDimensionIds.Clear();
                    storedDimensionElementIds.Clear();
                }
                else
                {
                    // On success the created dimension ids are appended to the stored list as
                    // well, so storedDimensionElementIds ends up holding both the chain or zone
                    // stored ids and every created dimension id.
                    foreach (ElementId id in createdDimensionIds)
                        storedDimensionElementIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Maps a mapping to exactly one true flag out of four. Example: Face Bottom with Direction
        /// Minor gives bottomMinor = true. Any face other than Top counts as bottom, and any
        /// direction other than Major counts as minor. A null mapping leaves all four flags false.
        /// </summary>
        private void ResolveActiveSlot(LayerGenerationMapping mapping, out bool topMajor, out bool topMinor, out bool bottomMajor, out bool bottomMinor)
        {
            topMajor = false;
            topMinor = false;
            bottomMajor = false;
            bottomMinor = false;

            if (mapping == null) return;

            if (mapping.Face == ReinforcementFaceKind.Top)
            {
                if (mapping.Direction == ReinforcementDirectionKind.Major) topMajor = true;
                else topMinor = true;
            }
            else
            {
                if (mapping.Direction == ReinforcementDirectionKind.Major) bottomMajor = true;
                else bottomMinor = true;
            }
        }

        /// <summary>
        /// Turns a created AreaReinforcement into a single-slot layout for the zone's face and
        /// direction. It writes type, spacing and hook into the target slot, switches off the other
        /// three slots, and tags the instance comment. The caller must have a transaction open,
        /// because the method writes parameters and regenerates.
        /// </summary>
        private void ConfigureAreaReinforcementInstance(
            AreaReinforcement area,
            RebarZone zone,
            ElementId barTypeId,
            ElementId hookTypeId,
            LayerGenerationMapping mapping)
        {
            if (area == null) throw new ArgumentNullException(nameof(area));
            if (zone == null) throw new ArgumentNullException(nameof(zone));
            if (mapping == null) throw new ArgumentNullException(nameof(mapping));
            // Bar type and a positive step are required. A step of zero or less throws, because it
            // would give a spacing of zero or less.
            if (barTypeId == null || barTypeId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Не задан RebarBarType для AreaReinforcement.");
            if (zone.SelectedStepMm <= 0)
                throw new InvalidOperationException(
                    $"Некорректный шаг армирования у зоны {zone.Id ?? "<null>"}: {zone.SelectedStepMm} мм.");

            Document doc = area.Document;
            if (doc == null) throw new InvalidOperationException("AreaReinforcement не принадлежит документу Revit.");

            // The spacing is converted from the zone's step in millimetres into document internal
            // units before it is written to the spacing parameter.
            double spacingFeet = MmToFt(zone.SelectedStepMm);

            BuiltInParameter targetActiveBip;
            BuiltInParameter targetBarTypeBip;
            BuiltInParameter targetSpacingBip;
            BuiltInParameter targetHookTypeBip;
            string slotName;
            // This throws when no slot can be resolved, before anything is written to the element.
            ResolveTargetSlotParameters(mapping, out targetActiveBip, out targetBarTypeBip, out targetSpacingBip, out targetHookTypeBip, out slotName);

            // 1) Сначала активируем ТОЛЬКО целевой слот.
            //    При этом рабочий тип/шаг/крюк записывается в тот же слот.
            ApplyAreaSlot(area, targetActiveBip, targetBarTypeBip, targetSpacingBip, targetHookTypeBip, barTypeId, spacingFeet, hookTypeId);
            // Regenerating before the other slots are touched means the element never passes
            // through a state in which no slot is marked active. The existence check right after
            // the call catches Revit deleting the element.
            doc.Regenerate();

            if (doc.GetElement(area.Id) == null)
            {
                throw new InvalidOperationException(
                    "Revit удалил AreaReinforcement после активации целевого слота " + slotName +
                    ". Zone=" + (zone.Id ?? "<null>") + ".");
            }

            // 2) Только потом отключаем остальные слоты.
            foreach (BuiltInParameter bip in GetOtherActiveSlotParameters(targetActiveBip))
            {
                ClearAreaSlot(area, bip, BuiltInParameter.INVALID, BuiltInParameter.INVALID, BuiltInParameter.INVALID);
            }
            // A second regeneration and existence check confirm that the element survived the
            // other slots being switched off. Both checks add the zone and slot names to the
            // exception message.
            doc.Regenerate();

            if (doc.GetElement(area.Id) == null)
            {
                throw new InvalidOperationException(
                    "Revit удалил AreaReinforcement после отключения неактивных слотов. Zone=" + (zone.Id ?? "<null>") +
                    "; Slot=" + slotName + ".");
            }

            // The comment is written only if the parameter exists and is writable. The Config
            // marker keeps repeated calls from appending the suffix again.
            Parameter commentParam = area.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (commentParam != null && !commentParam.IsReadOnly)
            {
                string baseComment = commentParam.AsString() ?? string.Empty;
                string suffix = $" | Slot={slotName} | Ø{zone.SelectedDiameterMm} | Step={zone.SelectedStepMm} | Config=TargetSlotActive_OthersOff";
                // Example: an empty comment with slot TopMajor, diameter 12 and step 200 becomes
                // "SmartRebar | Slot=TopMajor | Ø12 | Step=200 |
                // Config=TargetSlotActive_OthersOff". A non-empty comment gets the suffix appended
                // instead.
                if (string.IsNullOrWhiteSpace(baseComment))
                    commentParam.Set("SmartRebar" + suffix);
                else if (!baseComment.Contains("Config=TargetSlotActive_OthersOff"))
                    commentParam.Set(baseComment + suffix);
            }
        }

        /// <summary>
        /// Translates the single active flag from ResolveActiveSlot into four parameter ids and a
        /// slot name. The ids are stored as integer casts of BuiltInParameter, and each branch
        /// assigns its own fixed set. The active-flag ids used here must match the four that
        /// GetOtherActiveSlotParameters lists, or a slot could be left switched on.
        /// </summary>
        private void ResolveTargetSlotParameters(
            LayerGenerationMapping mapping,
            out BuiltInParameter activeBip,
            out BuiltInParameter barTypeBip,
            out BuiltInParameter spacingBip,
            out BuiltInParameter hookTypeBip,
            out string slotName)
        {
            if (mapping == null) throw new ArgumentNullException(nameof(mapping));

            bool topMajor;
            bool topMinor;
            bool bottomMajor;
            bool bottomMinor;
            ResolveActiveSlot(mapping, out topMajor, out topMinor, out bottomMajor, out bottomMinor);

            if (topMajor)
            {
                activeBip = (BuiltInParameter)(-1018100);
                barTypeBip = (BuiltInParameter)(-1018105);
                spacingBip = (BuiltInParameter)(-1018121);
                hookTypeBip = (BuiltInParameter)(-1018113);
                slotName = "TopMajor";
            }
            else if (topMinor)
            {
                activeBip = (BuiltInParameter)(-1018102);
                barTypeBip = (BuiltInParameter)(-1018106);
                spacingBip = (BuiltInParameter)(-1018122);
                hookTypeBip = (BuiltInParameter)(-1018114);
                slotName = "TopMinor";
            }
            else if (bottomMajor)
            {
                activeBip = (BuiltInParameter)(-1018103);
                barTypeBip = (BuiltInParameter)(-1018107);
                spacingBip = (BuiltInParameter)(-1018123);
                hookTypeBip = (BuiltInParameter)(-1018115);
                slotName = "BottomMajor";
            }
            else if (bottomMinor)
            {
                activeBip = (BuiltInParameter)(-1018104);
                barTypeBip = (BuiltInParameter)(-1018108);
                spacingBip = (BuiltInParameter)(-1018124);
                hookTypeBip = (BuiltInParameter)(-1018116);
                slotName = "BottomMinor";
            }
            else
            {
                // It can only be reached if ResolveActiveSlot sets no flag, and for a non-null
                // mapping every branch there sets one.
                throw new InvalidOperationException("Не удалось определить целевой слот армирования.");
            }
        }

        /// <summary>
        /// Yields the three active-flag parameters other than the target, in fixed order. Example:
        /// when the target is the first entry, the second, third and fourth are returned. If the
        /// target is not in the array, all four are returned.
        /// </summary>
        private IEnumerable<BuiltInParameter> GetOtherActiveSlotParameters(BuiltInParameter targetActiveBip)
        {
            BuiltInParameter[] allActiveBips = new[]
            {
                (BuiltInParameter)(-1018100),
                (BuiltInParameter)(-1018102),
                (BuiltInParameter)(-1018103),
                (BuiltInParameter)(-1018104)
            };

            foreach (BuiltInParameter bip in allActiveBips)
            {
                if (bip == targetActiveBip) continue;
                yield return bip;
            }
        }



        private int BoolToRevitInt(bool value)
        {
            return value ? 1 : 0;
        }

        /// <summary>
        /// Only the active flag is written, set to 0. The bar type, spacing and hook parameters
        /// passed in are ignored, and the caller passes INVALID for them.
        /// </summary>
        private void ClearAreaSlot(Element area, BuiltInParameter activeBip, BuiltInParameter barTypeBip, BuiltInParameter spacingBip, BuiltInParameter hookTypeBip)
        {
            if (area == null) return;
            SetIntParam(area, activeBip, 0);
        }

        /// <summary>
        /// Switches the slot on and writes its bar type, spacing and hook. Each write goes through
        /// the guarded setters, so a missing, read-only or wrongly typed parameter is skipped
        /// without any error.
        /// </summary>
        private void ApplyAreaSlot(Element area, BuiltInParameter activeBip, BuiltInParameter barTypeBip, BuiltInParameter spacingBip, BuiltInParameter hookTypeBip, ElementId barTypeId, double spacingFeet, ElementId hookTypeId)
        {
            SetIntParam(area, activeBip, 1);
            SetElementIdParam(area, barTypeBip, barTypeId);
            SetDoubleParam(area, spacingBip, spacingFeet);
            // A null or invalid hook id writes InvalidElementId, which clears any hook the slot
            // had before.
            if (hookTypeId != null && hookTypeId != ElementId.InvalidElementId)
                SetElementIdParam(area, hookTypeBip, hookTypeId);
            else
                SetElementIdParam(area, hookTypeBip, ElementId.InvalidElementId);
        }

        /// <summary>
        /// The setters write only when the element is non-null and the parameter exists, is
        /// writable and has the matching storage type. In every other case they do nothing and
        /// report nothing.
        /// </summary>
        private void SetIntParam(Element e, BuiltInParameter bip, int value)
        {
            if (e == null) return;
            Parameter p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer)
                p.Set(value);
        }

        private void SetDoubleParam(Element e, BuiltInParameter bip, double value)
        {
            if (e == null) return;
            Parameter p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                p.Set(value);
        }

        private void SetElementIdParam(Element e, BuiltInParameter bip, ElementId value)
        {
            if (e == null) return;
            Parameter p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId)
                p.Set(value ?? ElementId.InvalidElementId);
        }

        /// <summary>
        /// Returns a horizontal unit vector for the bar direction.
        /// </summary>
        private XYZ BuildMajorDirection(RebarLayer layer, RebarZone zone, double previewRotationRad, LayerGenerationMapping mapping)
        {
            // The zone angle takes precedence over the layer angle. With neither present the base
            // angle is 0 degrees.
            double angleDeg = 0.0;
            if (zone != null)
                angleDeg = zone.AngleDeg;
            else if (layer != null)
                angleDeg = layer.AngleDeg;

            // Minor direction is the major direction turned by a quarter turn.
            if (mapping != null && mapping.Direction == ReinforcementDirectionKind.Minor)
                angleDeg += 90.0;

            // Example: a zone angle of 30 with a Minor mapping and a preview rotation of 0 gives
            // 120 degrees, which is the vector (-0.5, 0.866, 0).
            double angleRad = angleDeg * Math.PI / 180.0 + previewRotationRad;
            XYZ dir = new XYZ(Math.Cos(angleRad), Math.Sin(angleRad), 0.0);
            // A near-zero vector falls back to the X axis instead of being normalized.
            if (dir.GetLength() < 1e-9) return XYZ.BasisX;
            return dir.Normalize();
        }
    }
}
