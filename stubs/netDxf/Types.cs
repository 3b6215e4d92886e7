// Stand-in for the netDxf library (not served by NuGet; not its code): the values, tables and entities the project's
// DXF scripts use, written from their calls and the DXF format. DxfDocument.cs writes and reads them as ASCII DXF.
using System;
using System.Collections.Generic;
using System.Linq;

namespace netDxf
{
    /// <summary>
    /// Vector3 here holds three bare fields, while netDxf's Vector3 also provides vector arithmetic
    /// operators and helper methods.
    /// </summary>
    public struct Vector3
    {
        public double X, Y, Z;
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Vector2
    {
        public double X, Y;
        public Vector2(double x, double y) { X = x; Y = y; }
    }

    // The DXF versions by their $ACADVER names (Header.DxfVersionNames maps the two).
    public enum DxfVersion { Unknown, AutoCad12, AutoCad13, AutoCad14, AutoCad2000, AutoCad2004, AutoCad2007, AutoCad2010, AutoCad2013, AutoCad2018 }

    // An AutoCAD colour index (ACI 1-255; 256 = by layer); made from RGB it keeps the true colour and the nearest index.
    public class AciColor
    {
        public short Index = 7;
        public byte R = 255, G = 255, B = 255;
        public bool UseTrueColor;

        public static AciColor Blue => FromIndex(5);
        public static AciColor DarkGray => FromIndex(8);
        internal static AciColor ByLayer => new AciColor { Index = 256 };

        public AciColor() { }

        public AciColor(byte r, byte g, byte b)
        {
            R = r; G = g; B = b;
            UseTrueColor = true;
            int best = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                byte[] c = Palette(i);
                int d = (c[0] - r) * (c[0] - r) + (c[1] - g) * (c[1] - g) + (c[2] - b) * (c[2] - b);
                if (d < best) { best = d; Index = i; }
            }
        }

        public AciColor(double r, double g, double b)
            : this((byte)Math.Round(Math.Clamp(r, 0, 1) * 255), (byte)Math.Round(Math.Clamp(g, 0, 1) * 255), (byte)Math.Round(Math.Clamp(b, 0, 1) * 255)) { }

        internal static AciColor FromIndex(short index)
        {
            byte[] c = Palette(index);
            return new AciColor { Index = index, R = c[0], G = c[1], B = c[2] };
        }

        // The ACI palette: 1-9 the basic colours, 10-249 24 hues x 5 shades x (full, pale), 250-255 greys.
        static byte[] Palette(short i)
        {
            switch (i)
            {
                case 1: return new byte[] { 255, 0, 0 };
                case 2: return new byte[] { 255, 255, 0 };
                case 3: return new byte[] { 0, 255, 0 };
                case 4: return new byte[] { 0, 255, 255 };
                case 5: return new byte[] { 0, 0, 255 };
                case 6: return new byte[] { 255, 0, 255 };
                case 7: return new byte[] { 255, 255, 255 };
                case 8: return new byte[] { 128, 128, 128 };
                case 9: return new byte[] { 192, 192, 192 };
            }
            if (i >= 250)
            {
                byte g = new byte[] { 51, 91, 132, 173, 214, 255 }[i - 250];
                return new byte[] { g, g, g };
            }
            double hue = (i - 10) / 10 * 15.0;
            double shade = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[(i % 10) / 2];
            bool pale = i % 2 == 1;
            double[] rgb = new double[3];
            for (int k = 0; k < 3; k++)
            {
                double h = ((hue - k * 120) % 360 + 360) % 360;
                double c = h <= 60 || h >= 300 ? 1 : h < 120 ? (120 - h) / 60 : h > 240 ? (h - 240) / 60 : 0;
                rgb[k] = (pale ? 0.5 + c / 2 : c) * shade * 255;
            }
            return rgb.Select(v => (byte)Math.Round(v)).ToArray();
        }
    }
}

namespace netDxf.Header
{
    // The $ACADVER names of the versions.
    public static class DxfVersionNames
    {
        static readonly Dictionary<string, DxfVersion> names = new Dictionary<string, DxfVersion>
        {
            { "AC1009", DxfVersion.AutoCad12 }, { "AC1012", DxfVersion.AutoCad13 }, { "AC1014", DxfVersion.AutoCad14 },
            { "AC1015", DxfVersion.AutoCad2000 }, { "AC1018", DxfVersion.AutoCad2004 }, { "AC1021", DxfVersion.AutoCad2007 },
            { "AC1024", DxfVersion.AutoCad2010 }, { "AC1027", DxfVersion.AutoCad2013 }, { "AC1032", DxfVersion.AutoCad2018 },
        };

        public static DxfVersion Parse(string name) => names.TryGetValue(name.Trim().ToUpperInvariant(), out DxfVersion v) ? v : DxfVersion.Unknown;
    }
}

namespace netDxf.Tables
{
    public class Layer
    {
        public string Name;
        public AciColor Color = new AciColor();
        public Layer(string name) { Name = name; }
    }

    // Only named by the project (an alias in DXF_FemMeshController.cs); the writer's text style is "Standard".
    public class TextStyle
    {
        public string Name = "Standard";
    }
}

namespace netDxf.Blocks
{
    // Only imported by the project (DXF_FemMeshController.cs); the writer's blocks are the model and paper spaces.
    public static class ModelSpace
    {
        public const string Name = "*Model_Space";
    }
}

namespace netDxf.Entities
{
    using netDxf.Tables;

    /// <summary>
    /// EntityObject in netDxf also carries linetype, lineweight, transparency and other common
    /// settings; this stub keeps only a layer (default "0") and a colour (default by layer).
    /// </summary>
    public abstract class EntityObject
    {
        public Layer Layer = new Layer("0");
        public AciColor Color = AciColor.ByLayer;
    }

    /// <summary>
    /// Line has only a parameterless constructor here, unlike netDxf, which also offers a start and
    /// end point constructor.
    /// </summary>
    public class Line : EntityObject
    {
        public Vector3 StartPoint, EndPoint;
    }

    public class Circle : EntityObject
    {
        public Vector3 Center;
        public double Radius;
        public Circle(Vector3 center, double radius) { Center = center; Radius = radius; }
    }

    /// <summary>
    /// Text in netDxf also has alignment, style and width factor settings; this stub keeps only the
    /// value, position, height and rotation.
    /// </summary>
    public class Text : EntityObject
    {
        public string Value;
        public Vector3 Position;
        public double Height;
        public double Rotation;
        public Text(string value, Vector3 position, double height) { Value = value; Position = position; Height = height; }
        public Text(string value, Vector2 position, double height) : this(value, new Vector3(position.X, position.Y, 0), height) { }
    }

    public class Face3d : EntityObject
    {
        public Vector3[] Vertexes;
        public Face3d(Vector3 first, Vector3 second, Vector3 third) : this(first, second, third, third) { }
        public Face3d(Vector3 first, Vector3 second, Vector3 third, Vector3 fourth) { Vertexes = new[] { first, second, third, fourth }; }
    }

    // A 3-D polyline.
    public class Polyline : EntityObject
    {
        public List<Vector3> Vertexes;
        public Polyline(IEnumerable<Vector3> vertexes) { Vertexes = vertexes.ToList(); }
    }

    public class PolyfaceMeshVertex
    {
        public Vector3 Location;
        public PolyfaceMeshVertex(double x, double y, double z) { Location = new Vector3(x, y, z); }
    }

    // A face by the 1-based indexes of its vertexes (3 or 4).
    public class PolyfaceMeshFace
    {
        public short[] VertexIndexes;
        public PolyfaceMeshFace(IEnumerable<short> vertexIndexes) { VertexIndexes = vertexIndexes.ToArray(); }
    }

    public class PolyfaceMesh : EntityObject
    {
        public List<PolyfaceMeshVertex> Vertexes;
        public List<PolyfaceMeshFace> Faces;
        public PolyfaceMesh(IEnumerable<PolyfaceMeshVertex> vertexes, IEnumerable<PolyfaceMeshFace> faces) { Vertexes = vertexes.ToList(); Faces = faces.ToList(); }
    }
}
