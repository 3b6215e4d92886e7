/*
 * Defines the identifiers of requests that can be raised and the mutable state shared across one
 * tool session. One SmartRebarSessionState instance is passed to both the handler and the window,
 * so values set on one side are seen by the other. It groups the loaded zones document and its
 * path, and the preview placement and applied transform. It also holds the chosen type ids, lists
 * of generated element ids, thresholds and A101 settings with their defaults, and four per-layer
 * generation mappings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using SmartRebar.Models;

namespace SmartRebar.Infrastructure
{
    /// <summary>
    /// Names each operation that can be requested. None is 0, the value an unset field of this enum
    /// holds.
    /// </summary>
    public enum SmartRebarRequestId
    {
        None = 0,
        ValidateActiveView,
        PickSlab,
        CreatePreviewContour,
        ApplyPreviewTransform,
        DeletePreviewContour,
        CreateZonesPreview,
        DeleteZonesPreview,
        LoadGenerationTypes,
        GenerateAreaReinforcement,
        DeleteGeneratedAreaReinforcement,
        DiagnoseGeneratedAreaReinforcement
    }

    public class SmartRebarSessionState
    {
        public RebarZonesDocument LoadedDocument { get; set; }
        public string LoadedJsonPath { get; set; }

        /// <summary>
        /// The initial preview origin is kept apart from the applied origin and rotation below, so
        /// both are available.
        /// </summary>
        public double PreviewInitialOriginX { get; set; }
        public double PreviewInitialOriginY { get; set; }
        public double AppliedOriginX { get; set; }
        public double AppliedOriginY { get; set; }
        public double AppliedRotationRad { get; set; }
        /// <summary>
        /// Marks whether the applied origin and rotation have been set. Until then, they hold the
        /// double default of 0.
        /// </summary>
        public bool HasAppliedTransform { get; set; }

        /// <summary>
        /// Type selections start as InvalidElementId, meaning none chosen yet, so readers should
        /// compare against it before using an id.
        /// </summary>
        public ElementId SelectedAreaReinforcementTagTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedAreaReinforcementSpanSymbolTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedPathReinforcementTagTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedPathReinforcementSpanSymbolTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedDimensionTypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// These lists are get-only. The instances last for the whole session and are filled or
        /// cleared in place rather than replaced.
        /// </summary>
        public List<ElementId> GeneratedTagIds { get; } = new List<ElementId>();
        public List<ElementId> GeneratedSpanSymbolIds { get; } = new List<ElementId>();
        public List<ElementId> GeneratedDimensionIds { get; } = new List<ElementId>();
        public List<ElementId> GeneratedReinforcementIds { get; } = new List<ElementId>();

        /// <summary>
        /// Numeric settings start at these defaults and keep them until something assigns a new
        /// value.
        /// </summary>
        public int OpeningsIgnoreThresholdMm { get; set; } = 300;
        public int PathOpeningsUseThresholdMm { get; set; } = 450;
        public int PathAreaCutoffPercent { get; set; } = 10;
        public double PathCutAreaThresholdSqM { get; set; } = 0.2;
        public int AreaTagRightOffsetMm { get; set; } = 900;
        /// <summary>
        /// Detailed logging is off unless enabled.
        /// </summary>
        public bool DetailedLogEnabled { get; set; } = false;

        public int A101ConcreteClass { get; set; } = 25;
        public ElementId A101StraightFamilySymbolId { get; set; } = ElementId.InvalidElementId;
        public ElementId A101BentFamilySymbolId { get; set; } = ElementId.InvalidElementId;
        public int A101FaceCoverMm { get; set; } = 25;
        public int A101EndCoverMm { get; set; } = 25;
        /// <summary>
        /// The default conflict mode is Auto1201ElseRed. The percent settings are doubles, so
        /// fractional values such as 5.0 or 70.0 are allowed.
        /// </summary>
        public A101OpeningConflictMode A101OpeningConflictMode { get; set; } = A101OpeningConflictMode.Auto1201ElseRed;
        public double A101OpeningAreaIgnorePercent { get; set; } = 5.0;
        public int A101MinimumAutoSubzoneWidthMm { get; set; } = 200;
        public double A101OpeningFullCutWidthPercent { get; set; } = 70.0;
        public int A101MaxOpeningsAlongAutoStrip { get; set; } = 2;
        public int A101BatchSize { get; set; } = 150;
        public double A101PhysicalRotationCorrectionDeg { get; set; } = 0.0;

        /// <summary>
        /// These hold the ids of the picked floor, the preview elements and the view the preview
        /// was drawn in. InvalidElementId means no such element is recorded.
        /// </summary>
        public ElementId SelectedFloorId { get; set; } = ElementId.InvalidElementId;
        public ElementId PreviewGroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId PreviewFilledRegionId { get; set; } = ElementId.InvalidElementId;
        public ElementId PreviewAnchorXId { get; set; } = ElementId.InvalidElementId;
        public ElementId PreviewAnchorYId { get; set; } = ElementId.InvalidElementId;
        public ElementId PreviewViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Zones preview elements are tracked as a list with their own view id, separate from the
        /// contour preview ids above.
        /// </summary>
        public List<ElementId> ZonesPreviewElementIds { get; } = new List<ElementId>();
        public ElementId ZonesPreviewViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// All four layer mappings start disabled with Major direction. As1 and As3 default to
        /// Bottom, and As2 and As4 to Top. Each is get-only, so the mapping objects are edited in
        /// place.
        /// </summary>
        public LayerGenerationMapping As1Mapping { get; } = new LayerGenerationMapping
        {
            Enabled = false,
            Face = ReinforcementFaceKind.Bottom,
            Direction = ReinforcementDirectionKind.Major
        };

        public LayerGenerationMapping As2Mapping { get; } = new LayerGenerationMapping
        {
            Enabled = false,
            Face = ReinforcementFaceKind.Top,
            Direction = ReinforcementDirectionKind.Major
        };

        public LayerGenerationMapping As3Mapping { get; } = new LayerGenerationMapping
        {
            Enabled = false,
            Face = ReinforcementFaceKind.Bottom,
            Direction = ReinforcementDirectionKind.Major
        };

        public LayerGenerationMapping As4Mapping { get; } = new LayerGenerationMapping
        {
            Enabled = false,
            Face = ReinforcementFaceKind.Top,
            Direction = ReinforcementDirectionKind.Major
        };

        public ElementId SelectedAreaReinforcementTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedPathReinforcementTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedHookTypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The dictionary starts empty and is filled in place. Reading it with the indexer for an
        /// absent diameter throws KeyNotFoundException.
        /// </summary>
        public Dictionary<int, ElementId> DiameterToBarTypeId { get; } = new Dictionary<int, ElementId>();
    }
}
