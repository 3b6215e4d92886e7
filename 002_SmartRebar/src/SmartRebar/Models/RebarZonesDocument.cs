/*
 * Reads a zones JSON file with Newtonsoft.Json into a layer → zone → contour tree. Load is the
 * single entry point, and it hands callers a document whose layer list is never null.
 * LayerGenerationMapping is not part of the file: it holds the per-layer choice of whether to
 * generate the layer and with which face and direction, as the window edits it for each of
 * As1..As4.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SmartRebar.Models
{
    // The zones JSON that the FemNet app's LiraTableImporter saves ("Разрезы.json"): layers As1..As4, each with its
    // zones; a zone's outline is its corners in the app's X-Z plane, in metres.
    public class RebarZonesDocument
    {
        public List<RebarLayer> Layers { get; set; } = new List<RebarLayer>();

        /// <summary>
        /// File.ReadAllText and the deserializer throw on a missing file or malformed JSON, and
        /// Load lets those exceptions propagate unchanged.
        /// </summary>
        public static RebarZonesDocument Load(string path)
        {
            RebarZonesDocument doc = JsonConvert.DeserializeObject<RebarZonesDocument>(File.ReadAllText(path));
            // The deserializer returns null when the whole JSON value is null, so there is no
            // document to return.
            if (doc == null)
                throw new InvalidDataException("Файл не содержит JSON зон армирования: " + path);
            // A missing "Layers" property keeps the initializer's empty list, but an explicit null
            // overwrites it, so null is replaced here and callers can iterate without checking.
            if (doc.Layers == null)
                doc.Layers = new List<RebarLayer>();
            return doc;
        }
    }

    public class RebarLayer
    {
        public string Layer { get; set; }
        public string ModelLayerName { get; set; }
        public int ModelLayerIndex { get; set; }
        public double AngleDeg { get; set; }
        public List<RebarZone> Zones { get; set; } = new List<RebarZone>();
    }

    public class RebarZone
    {
        public string Id { get; set; }
        public double AngleDeg { get; set; }
        public int SelectedDiameterMm { get; set; }
        public int SelectedStepMm { get; set; }
        /// <summary>
        /// Contour and its CornersXZ have no initializer, so they stay null whenever the JSON omits
        /// them.
        /// </summary>
        public RebarZoneContour Contour { get; set; }
    }

    public class RebarZoneContour
    {
        public RebarPoint2[] CornersXZ { get; set; }
    }

    public class RebarPoint2
    {
        public double X { get; set; }
        public double Z { get; set; }
    }

    public class LayerGenerationMapping
    {
        public bool Enabled { get; set; }
        public ReinforcementFaceKind Face { get; set; }
        public ReinforcementDirectionKind Direction { get; set; }
    }
}
