// Stand-in for netDxf's DxfDocument (not its code): holds the entities and layers, writes them as an ASCII DXF of
// AutoCAD 2000 (AC1015), and reads back the model space's LINE, CIRCLE and TEXT entities of an ASCII DXF of
// AutoCAD 2000 or later, with their layers. Written from the DXF reference.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf
{
    public class DxfDocument
    {
        readonly List<EntityObject> entities = new List<EntityObject>();
        readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase) { { "0", new Layer("0") } };
        TextWriter w;
        int handle;

        public DxfDocument() { }
        /// <summary>
        /// The version is ignored, and this stub always writes AutoCAD 2000 (AC1015); netDxf's
        /// constructor sets the version that the document is saved as.
        /// </summary>
        public DxfDocument(DxfVersion version) { }

        public IEnumerable<Line> Lines => entities.OfType<Line>();
        public IEnumerable<Circle> Circles => entities.OfType<Circle>();
        public IEnumerable<Text> Texts => entities.OfType<Text>();

        // A layer is known by its name (case aside): the first one added stands for all of that name.
        public void AddEntity(EntityObject entity)
        {
            if (layers.TryGetValue(entity.Layer.Name, out Layer known))
                entity.Layer = known;
            else
                layers.Add(entity.Layer.Name, entity.Layer);
            entities.Add(entity);
        }

        public bool Save(string file)
        {
            int seed = Write(TextWriter.Null, 0);
            using (StreamWriter writer = new StreamWriter(file, false, Encoding.ASCII))
                Write(writer, seed);
            return true;
        }

        // Writes the drawing; returns the next free handle.
        int Write(TextWriter writer, int seed)
        {
            w = writer;
            handle = 0;
            Section("HEADER");
            P(9, "$ACADVER"); P(1, "AC1015");
            P(9, "$DWGCODEPAGE"); P(3, "ANSI_1252");
            P(9, "$HANDSEED"); P(5, seed.ToString("X"));
            P(0, "ENDSEC");

            Section("TABLES");
            string table = Table("VPORT", 1);
            Record("VPORT", table, "AcDbViewportTableRecord", "*Active");
            foreach (int code in new[] { 10, 20, 11, 21, 12, 22, 13, 23, 14, 24, 15, 25, 16, 26, 36, 17, 27, 37, 40, 41, 42, 43, 44, 50, 51 })
                P(code, code == 11 || code == 21 || code == 36 || code == 41 ? 1.0 : code == 40 ? 10.0 : code == 42 ? 50.0 : 0.0);
            foreach (int code in new[] { 71, 72, 73, 74, 75, 76, 77, 78 })
                P(code, code == 72 ? 100 : code == 73 ? 1 : code == 74 ? 3 : 0);
            P(0, "ENDTAB");
            table = Table("LTYPE", 3);
            foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
            {
                Record("LTYPE", table, "AcDbLinetypeTableRecord", name);
                P(3, name == "Continuous" ? "Solid line" : ""); P(72, 65); P(73, 0); P(40, 0.0);
            }
            P(0, "ENDTAB");
            table = Table("LAYER", layers.Count);
            foreach (Layer layer in layers.Values)
            {
                Record("LAYER", table, "AcDbLayerTableRecord", layer.Name);
                Color(layer.Color);
                P(6, "Continuous");
            }
            P(0, "ENDTAB");
            table = Table("STYLE", 1);
            Record("STYLE", table, "AcDbTextStyleTableRecord", "Standard");
            P(40, 0.0); P(41, 1.0); P(50, 0.0); P(71, 0); P(42, 2.5); P(3, "txt"); P(4, "");
            P(0, "ENDTAB");
            Table("VIEW", 0); P(0, "ENDTAB");
            Table("UCS", 0); P(0, "ENDTAB");
            table = Table("APPID", 1);
            Record("APPID", table, "AcDbRegAppTableRecord", "ACAD");
            P(0, "ENDTAB");
            table = Table("DIMSTYLE", 1);
            P(100, "AcDbDimStyleTable");
            Record("DIMSTYLE", table, "AcDbDimStyleTableRecord", "Standard");
            P(0, "ENDTAB");
            table = Table("BLOCK_RECORD", 2);
            string model = Record("BLOCK_RECORD", table, "AcDbBlockTableRecord", "*Model_Space");
            string paper = Record("BLOCK_RECORD", table, "AcDbBlockTableRecord", "*Paper_Space");
            P(0, "ENDTAB");
            P(0, "ENDSEC");

            Section("BLOCKS");
            foreach (var (name, owner) in new[] { ("*Model_Space", model), ("*Paper_Space", paper) })
            {
                P(0, "BLOCK"); P(5, H()); P(330, owner); P(100, "AcDbEntity");
                if (owner == paper) P(67, 1);
                P(8, "0"); P(100, "AcDbBlockBegin"); P(2, name); P(70, 0); P(10, 0.0); P(20, 0.0); P(30, 0.0); P(3, name); P(1, "");
                P(0, "ENDBLK"); P(5, H()); P(330, owner); P(100, "AcDbEntity");
                if (owner == paper) P(67, 1);
                P(8, "0"); P(100, "AcDbBlockEnd");
            }
            P(0, "ENDSEC");

            Section("ENTITIES");
            foreach (EntityObject entity in entities)
                Entity(entity, model);
            P(0, "ENDSEC");

            Section("OBJECTS");
            string root = H(), group = H();
            P(0, "DICTIONARY"); P(5, root); P(330, "0"); P(100, "AcDbDictionary"); P(281, 1); P(3, "ACAD_GROUP"); P(350, group);
            P(0, "DICTIONARY"); P(5, group); P(330, root); P(100, "AcDbDictionary"); P(281, 1);
            P(0, "ENDSEC");
            P(0, "EOF");
            return handle + 1;
        }

        void Entity(EntityObject entity, string owner)
        {
            // Entities other than these six kinds are written as nothing here, while netDxf writes
            // many more entity types.
            switch (entity)
            {
                case Line line:
                    Start("LINE", owner, entity); P(100, "AcDbLine"); Point(10, line.StartPoint); Point(11, line.EndPoint);
                    break;
                case Circle circle:
                    Start("CIRCLE", owner, entity); P(100, "AcDbCircle"); Point(10, circle.Center); P(40, circle.Radius);
                    break;
                case Text text:
                    Start("TEXT", owner, entity); P(100, "AcDbText"); Point(10, text.Position); P(40, text.Height);
                    P(1, Escape(text.Value)); P(50, text.Rotation); P(7, "Standard"); P(100, "AcDbText");
                    break;
                case Face3d face:
                    Start("3DFACE", owner, entity); P(100, "AcDbFace");
                    for (int i = 0; i < 4; i++)
                        Point(10 + i, face.Vertexes[i]);
                    break;
                case Polyline polyline:
                    string line3d = Start("POLYLINE", owner, entity);
                    P(100, "AcDb3dPolyline"); P(66, 1); Point(10, new Vector3(0, 0, 0)); P(70, 8);
                    foreach (Vector3 vertex in polyline.Vertexes)
                    {
                        Start("VERTEX", line3d, entity); P(100, "AcDbVertex"); P(100, "AcDb3dPolylineVertex"); Point(10, vertex); P(70, 32);
                    }
                    Start("SEQEND", line3d, entity);
                    break;
                case PolyfaceMesh mesh:
                    string polyface = Start("POLYLINE", owner, entity);
                    P(100, "AcDbPolyFaceMesh"); P(66, 1); Point(10, new Vector3(0, 0, 0)); P(70, 64); P(71, mesh.Vertexes.Count); P(72, mesh.Faces.Count);
                    foreach (PolyfaceMeshVertex vertex in mesh.Vertexes)
                    {
                        Start("VERTEX", polyface, entity); P(100, "AcDbVertex"); P(100, "AcDbPolyFaceMeshVertex"); Point(10, vertex.Location); P(70, 192);
                    }
                    foreach (PolyfaceMeshFace face in mesh.Faces)
                    {
                        Start("VERTEX", polyface, entity); P(100, "AcDbFaceRecord"); Point(10, new Vector3(0, 0, 0)); P(70, 128);
                        for (int i = 0; i < face.VertexIndexes.Length && i < 4; i++)
                            P(71 + i, face.VertexIndexes[i]);
                    }
                    Start("SEQEND", polyface, entity);
                    break;
            }
        }

        string Start(string kind, string owner, EntityObject entity)
        {
            string h = H();
            P(0, kind); P(5, h); P(330, owner); P(100, "AcDbEntity"); P(8, entity.Layer.Name);
            if (entity.Color.Index != 256)
                Color(entity.Color);
            return h;
        }

        void Color(AciColor color)
        {
            P(62, color.Index);
            if (color.UseTrueColor)
                P(420, (color.R << 16) | (color.G << 8) | color.B);
        }

        void Section(string name) { P(0, "SECTION"); P(2, name); }

        string Table(string name, int count)
        {
            string h = H();
            P(0, "TABLE"); P(2, name); P(5, h); P(330, "0"); P(100, "AcDbSymbolTable"); P(70, count);
            return h;
        }

        string Record(string kind, string table, string subclass, string name)
        {
            string h = H();
            P(0, kind); P(kind == "DIMSTYLE" ? 105 : 5, h); P(330, table); P(100, "AcDbSymbolTableRecord"); P(100, subclass); P(2, Escape(name)); P(70, 0);
            return h;
        }

        void Point(int code, Vector3 v) { P(code, v.X); P(code + 10, v.Y); P(code + 20, v.Z); }
        string H() => (++handle).ToString("X");
        void P(int code, string value) { w.Write(code.ToString().PadLeft(3)); w.Write("\r\n"); w.Write(value); w.Write("\r\n"); }
        void P(int code, int value) => P(code, value.ToString(CultureInfo.InvariantCulture));
        void P(int code, double value) => P(code, value.ToString("0.0##############", CultureInfo.InvariantCulture));

        // AutoCAD 2000 files are ANSI: other characters are written as \U+XXXX.
        static string Escape(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s ?? "")
                b.Append(c < 127 ? c.ToString() : "\\U+" + ((int)c).ToString("X4"));
            return b.ToString();
        }

        // The version the file's header names ($ACADVER); Unknown when it names none.
        public static DxfVersion CheckDxfFileVersion(string file, out bool isBinary)
        {
            return ReadHeader(file, out isBinary, out string codePage);
        }

        static DxfVersion ReadHeader(string file, out bool isBinary, out string codePage)
        {
            codePage = null;
            DxfVersion version = DxfVersion.Unknown;
            using (StreamReader reader = new StreamReader(file, Encoding.Latin1))
            {
                string code = reader.ReadLine();
                isBinary = code != null && code.StartsWith("AutoCAD Binary DXF");
                while (!isBinary && code != null)
                {
                    string value = reader.ReadLine()?.Trim();
                    if (code.Trim() == "0" && (value == "ENDSEC" || value == "EOF"))
                        break;
                    if (code.Trim() == "9" && (value == "$ACADVER" || value == "$DWGCODEPAGE"))
                    {
                        reader.ReadLine();
                        string setting = reader.ReadLine()?.Trim() ?? "";
                        if (value == "$ACADVER")
                            version = DxfVersionNames.Parse(setting);
                        else
                            codePage = setting;
                    }
                    code = reader.ReadLine();
                }
            }
            return version;
        }

        public static DxfDocument Load(string file)
        {
            DxfVersion version = ReadHeader(file, out bool isBinary, out string codePage);
            // netDxf also reads binary DXF, but this stub throws for it.
            if (isBinary)
                throw new NotSupportedException(file + ": binary DXF is not supported, only ASCII DXF");
            if (version < DxfVersion.AutoCad2000)
                throw new NotSupportedException(file + ": DXF version " + version + " is not supported, AutoCAD 2000 (AC1015) or later is needed");
            Encoding encoding = Encoding.UTF8;
            if (version < DxfVersion.AutoCad2007 && codePage != null && codePage.StartsWith("ANSI_", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(codePage.Substring(5), out int number))
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                encoding = Encoding.GetEncoding(number);
            }
            string[] lines = File.ReadAllLines(file, encoding);

            DxfDocument document = new DxfDocument();
            string section = null;
            for (int i = 0; i + 1 < lines.Length; )
            {
                // one record: the "0" pair of its kind and the pairs up to the next "0"
                string kind = lines[i + 1].Trim();
                Dictionary<int, string> values = new Dictionary<int, string>();
                for (i += 2; i + 1 < lines.Length && lines[i].Trim() != "0"; i += 2)
                    values.TryAdd(int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1]);
                string name = values.GetValueOrDefault(2)?.Trim();
                if (kind == "EOF")
                    break;
                // Entities flagged with 67 = 1 (paper space) are dropped here, while netDxf keeps
                // them in their paper-space layout.
                if (kind == "SECTION")
                    section = name;
                else if (kind == "ENDSEC")
                    section = null;
                else if (section == "TABLES" && kind == "LAYER" && name != null)
                    document.layers[Unescape(name)] = ReadLayer(Unescape(name), values);
                else if (section == "ENTITIES" && values.GetValueOrDefault(67)?.Trim() != "1")
                    document.ReadEntity(kind, values);
            }
            return document;
        }

        static Layer ReadLayer(string name, Dictionary<int, string> values)
        {
            Layer layer = new Layer(name);
            // The sign of group 62 is dropped, so a layer stored as off comes back visible, and
            // the flags in group 70 (frozen, locked) are not read; netDxf keeps both.
            short index = (short)Math.Abs(Number(values, 62, 7));
            if (values.ContainsKey(420))
            {
                int rgb = (int)Number(values, 420, 0);
                layer.Color = new AciColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) { Index = index };
            }
            else
                layer.Color = AciColor.FromIndex(index);
            return layer;
        }

        void ReadEntity(string kind, Dictionary<int, string> values)
        {
            EntityObject entity;
            switch (kind)
            {
                case "LINE":
                    entity = new Line { StartPoint = Point(values, 10), EndPoint = Point(values, 11) };
                    break;
                case "CIRCLE":
                    entity = new Circle(Point(values, 10), Number(values, 40, 0));
                    break;
                case "TEXT":
                    // a justified text (72/73 set, but not aligned 3 or fit 5) is placed at its second point
                    int horizontal = (int)Number(values, 72, 0), vertical = (int)Number(values, 73, 0);
                    bool second = (horizontal != 0 || vertical != 0) && horizontal != 3 && horizontal != 5 && values.ContainsKey(11);
                    entity = new Text(Unescape(values.GetValueOrDefault(1) ?? ""), Point(values, second ? 11 : 10), Number(values, 40, 0))
                    {
                        Rotation = Number(values, 50, 0)
                    };
                    break;
                default:
                    return;
            }
            // Only the layer name is read back, and the entity's own color (62/420) and linetype
            // are left at their defaults, unlike netDxf, which reads them.
            entity.Layer = new Layer(Unescape(values.GetValueOrDefault(8)?.Trim() ?? "0"));
            AddEntity(entity);
        }

        static Vector3 Point(Dictionary<int, string> values, int code) =>
            new Vector3(Number(values, code, 0), Number(values, code + 10, 0), Number(values, code + 20, 0));

        static double Number(Dictionary<int, string> values, int code, double missing) =>
            values.TryGetValue(code, out string s) ? double.Parse(s.Trim(), CultureInfo.InvariantCulture) : missing;

        static string Unescape(string s) =>
            Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }
}
