/*
 * Holds the UI choices and numeric options that are kept between sessions as one flat object of
 * public settable properties. Type and family choices are stored as display-name strings rather
 * than object references. Most properties have no initializer and start as null, zero or false.
 * The initialized ones give defaults, such as 25 for concrete class and covers, that stay in place
 * when the serializer finds no value for them. Diameter-to-bar-type pairs live in a list of small
 * records that are written as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace SmartRebar.UI
{
    [Serializable]
    public sealed class PersistedUiSettings
    {
        public string SelectedStraightFamilyDisplayName { get; set; }
        public string SelectedStraightFamilyTypeDisplayName { get; set; }
        public string SelectedBentFamilyDisplayName { get; set; }
        public string SelectedBentFamilyTypeDisplayName { get; set; }

        /// <summary>
        /// Rotation correction stored in degrees; 0 when never set.
        /// </summary>
        public double A101PhysicalRotationCorrectionDeg { get; set; }

        public bool DetailedLogEnabled { get; set; }

        public bool As1Enabled { get; set; }
        public string As1FaceTag { get; set; }
        public string As1DirectionTag { get; set; }

        public bool As2Enabled { get; set; }
        public string As2FaceTag { get; set; }
        public string As2DirectionTag { get; set; }

        public bool As3Enabled { get; set; }
        public string As3FaceTag { get; set; }
        public string As3DirectionTag { get; set; }

        public bool As4Enabled { get; set; }
        public string As4FaceTag { get; set; }
        public string As4DirectionTag { get; set; }

        public string SelectedDimensionTypeDisplayName { get; set; }

        /// <summary>
        /// The Mm, Percent and SqM suffixes give the unit each number is read in.
        /// </summary>
        public int PathOpeningsUseThresholdMm { get; set; }
        public int PathAreaCutoffPercent { get; set; }
        public double PathCutAreaThresholdSqM { get; set; }

        public int AreaTagRightOffsetMm { get; set; }

        public string SelectedAreaTypeDisplayName { get; set; }
        public string SelectedPathTypeDisplayName { get; set; }
        public string SelectedHookTypeDisplayName { get; set; }
        public string SelectedAreaTagTypeDisplayName { get; set; }
        public string SelectedSpanSymbolTypeDisplayName { get; set; }
        public string SelectedPathTagTypeDisplayName { get; set; }
        public string SelectedPathSpanSymbolTypeDisplayName { get; set; }

        /// <summary>
        /// These initializers are the fallback values a freshly built instance carries until loaded
        /// data overwrites them.
        /// </summary>
        public int A101ConcreteClass { get; set; } = 25;
        public int A101FaceCoverMm { get; set; } = 25;
        public int A101EndCoverMm { get; set; } = 25;

        public int OpeningsIgnoreThresholdMm { get; set; } = 100;
        public double A101OpeningAreaIgnorePercent { get; set; } = 5.0;

        public int A101MinimumAutoSubzoneWidthMm { get; set; } = 200;
        public double A101OpeningFullCutWidthPercent { get; set; } = 70.0;
        public int A101MaxOpeningsAlongAutoStrip { get; set; } = 2;
        /// <summary>
        /// Stored as a plain string; no check ties it to a fixed set of values.
        /// </summary>
        public string A101OpeningConflictTag { get; set; } = "Auto1201ElseRed";

        /// <summary>
        /// Starts at 0 on a new instance.
        /// </summary>
        public int SettingsVersion { get; set; } = 0;
        public int A101BatchSize { get; set; } = 150;

        /// <summary>
        /// Each list entry is written as an element named "Mapping"; the list starts empty rather
        /// than null, so callers can add to it without a null check.
        /// </summary>
        [XmlArrayItem("Mapping")]
        public List<PersistedDiameterMapping> DiameterMappings { get; set; } = new List<PersistedDiameterMapping>();
    }

    [Serializable]
    public sealed class PersistedDiameterMapping
    {
        /// <summary>
        /// Written as XML attributes, so each mapping serializes as a single element carrying the
        /// diameter and the display name.
        /// </summary>
        [XmlAttribute]
        public int DiameterMm { get; set; }

        [XmlAttribute]
        public string BarTypeDisplayName { get; set; }
    }
}
