/*
 * Reads and writes the window settings as an XML file in the user's application-data folder, and
 * copies them between that PersistedUiSettings record and the live SmartRebarSessionState. Load
 * and Save only move the record to and from disk. ApplyTo pushes a loaded record into the state,
 * and CaptureFrom fills the record from the state before a save. Enum values are stored as name
 * strings and parsed back, so a tag that does not parse leaves the state's current value in place.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using SmartRebar.Infrastructure;
using SmartRebar.Models;

namespace SmartRebar.UI
{
    // Saves and loads the window's settings (PersistedUiSettings, XML) and carries them to and from the session state.
    public static class UiSettingsStore
    {
        /// <summary>
        /// Built fresh on each read from the per-user roaming application-data folder plus a
        /// SmartRebar subfolder; that folder need not exist until Save creates it.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SmartRebar",
                    "SmartRebar.settings.xml");
            }
        }

        public static PersistedUiSettings Load(string path)
        {
            // A missing file is not an error: the caller gets an object from the parameterless
            // constructor, and ApplyTo's zero guards then keep the state's own defaults for the
            // guarded values.
            if (!File.Exists(path))
                return new PersistedUiSettings();
            // Malformed XML is not caught here; XmlSerializer throws and the exception reaches the
            // caller.
            using (var stream = File.OpenRead(path))
                return (PersistedUiSettings)new XmlSerializer(typeof(PersistedUiSettings)).Deserialize(stream);
        }

        public static void Save(string path, PersistedUiSettings settings)
        {
            // The first save creates the SmartRebar folder; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create truncates an existing file, so each save replaces the whole document.
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(PersistedUiSettings)).Serialize(stream, settings);
        }

        // A value of 0 in an older file means "not saved yet": the state keeps its own default then.
        public static void ApplyTo(PersistedUiSettings s, SmartRebarSessionState state)
        {
            // These two values are copied without a guard, so a saved false or 0 overwrites
            // whatever the state held.
            state.DetailedLogEnabled = s.DetailedLogEnabled;
            state.A101PhysicalRotationCorrectionDeg = s.A101PhysicalRotationCorrectionDeg;
            ApplyMapping(state.As1Mapping, s.As1Enabled, s.As1FaceTag, s.As1DirectionTag);
            ApplyMapping(state.As2Mapping, s.As2Enabled, s.As2FaceTag, s.As2DirectionTag);
            ApplyMapping(state.As3Mapping, s.As3Enabled, s.As3FaceTag, s.As3DirectionTag);
            ApplyMapping(state.As4Mapping, s.As4Enabled, s.As4FaceTag, s.As4DirectionTag);
            // Only positive values are taken: for example, 0 or -5 leaves the state's current
            // threshold unchanged.
            if (s.PathOpeningsUseThresholdMm > 0) state.PathOpeningsUseThresholdMm = s.PathOpeningsUseThresholdMm;
            if (s.PathAreaCutoffPercent > 0) state.PathAreaCutoffPercent = s.PathAreaCutoffPercent;
            if (s.PathCutAreaThresholdSqM > 0) state.PathCutAreaThresholdSqM = s.PathCutAreaThresholdSqM;
            if (s.AreaTagRightOffsetMm > 0) state.AreaTagRightOffsetMm = s.AreaTagRightOffsetMm;
            if (s.OpeningsIgnoreThresholdMm > 0) state.OpeningsIgnoreThresholdMm = s.OpeningsIgnoreThresholdMm;
            if (s.A101ConcreteClass > 0) state.A101ConcreteClass = s.A101ConcreteClass;
            if (s.A101FaceCoverMm > 0) state.A101FaceCoverMm = s.A101FaceCoverMm;
            if (s.A101EndCoverMm > 0) state.A101EndCoverMm = s.A101EndCoverMm;
            // Unlike its neighbours this value has no guard, so a saved 0 replaces the state's
            // value.
            state.A101OpeningAreaIgnorePercent = s.A101OpeningAreaIgnorePercent;
            if (s.A101MinimumAutoSubzoneWidthMm > 0) state.A101MinimumAutoSubzoneWidthMm = s.A101MinimumAutoSubzoneWidthMm;
            if (s.A101OpeningFullCutWidthPercent > 0) state.A101OpeningFullCutWidthPercent = s.A101OpeningFullCutWidthPercent;
            if (s.A101MaxOpeningsAlongAutoStrip > 0) state.A101MaxOpeningsAlongAutoStrip = s.A101MaxOpeningsAlongAutoStrip;
            if (s.A101BatchSize > 0) state.A101BatchSize = s.A101BatchSize;
            // A null or unrecognised name fails TryParse and keeps the current mode. A numeric
            // string such as "1" also parses, even if no member has that value.
            if (Enum.TryParse(s.A101OpeningConflictTag, out A101OpeningConflictMode mode))
                state.A101OpeningConflictMode = mode;
        }

        /// <summary>
        /// The inverse of ApplyTo: every field is written from the state, including zeros, which
        /// ApplyTo will skip for the guarded values when they are read back.
        /// </summary>
        public static void CaptureFrom(SmartRebarSessionState state, PersistedUiSettings s)
        {
            s.DetailedLogEnabled = state.DetailedLogEnabled;
            s.A101PhysicalRotationCorrectionDeg = state.A101PhysicalRotationCorrectionDeg;
            s.As1Enabled = state.As1Mapping.Enabled;
            s.As1FaceTag = state.As1Mapping.Face.ToString();
            s.As1DirectionTag = state.As1Mapping.Direction.ToString();
            s.As2Enabled = state.As2Mapping.Enabled;
            s.As2FaceTag = state.As2Mapping.Face.ToString();
            s.As2DirectionTag = state.As2Mapping.Direction.ToString();
            s.As3Enabled = state.As3Mapping.Enabled;
            s.As3FaceTag = state.As3Mapping.Face.ToString();
            s.As3DirectionTag = state.As3Mapping.Direction.ToString();
            s.As4Enabled = state.As4Mapping.Enabled;
            s.As4FaceTag = state.As4Mapping.Face.ToString();
            s.As4DirectionTag = state.As4Mapping.Direction.ToString();
            s.PathOpeningsUseThresholdMm = state.PathOpeningsUseThresholdMm;
            s.PathAreaCutoffPercent = state.PathAreaCutoffPercent;
            s.PathCutAreaThresholdSqM = state.PathCutAreaThresholdSqM;
            s.AreaTagRightOffsetMm = state.AreaTagRightOffsetMm;
            s.OpeningsIgnoreThresholdMm = state.OpeningsIgnoreThresholdMm;
            s.A101ConcreteClass = state.A101ConcreteClass;
            s.A101FaceCoverMm = state.A101FaceCoverMm;
            s.A101EndCoverMm = state.A101EndCoverMm;
            s.A101OpeningAreaIgnorePercent = state.A101OpeningAreaIgnorePercent;
            s.A101MinimumAutoSubzoneWidthMm = state.A101MinimumAutoSubzoneWidthMm;
            s.A101OpeningFullCutWidthPercent = state.A101OpeningFullCutWidthPercent;
            s.A101MaxOpeningsAlongAutoStrip = state.A101MaxOpeningsAlongAutoStrip;
            // ToString gives the member name for a defined value, which is the form the TryParse
            // in ApplyTo reads back.
            s.A101OpeningConflictTag = state.A101OpeningConflictMode.ToString();
            s.A101BatchSize = state.A101BatchSize;
            // Stamped on every capture; ApplyTo does not read it.
            s.SettingsVersion = 1;
        }

        /// <summary>
        /// Enabled is always copied. Face and direction change only when their tag parses, so a
        /// null tag from an older file keeps the mapping's current value.
        /// </summary>
        private static void ApplyMapping(LayerGenerationMapping mapping, bool enabled, string faceTag, string directionTag)
        {
            mapping.Enabled = enabled;
            if (Enum.TryParse(faceTag, out ReinforcementFaceKind face))
                mapping.Face = face;
            if (Enum.TryParse(directionTag, out ReinforcementDirectionKind direction))
                mapping.Direction = direction;
        }
    }
}
