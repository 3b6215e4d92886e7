// Small replacement of BriefFiniteElementNet (not its code; the library is not served by NuGet): the scripts use it
// only as data, the nodes of a triangle element and their locations, and import some of its namespaces.
namespace BriefFiniteElementNet
{
    public struct Point
    {
        public double X, Y, Z;
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class Node
    {
        public Point Location;
        public Node(double x, double y, double z) { Location = new Point(x, y, z); }
    }
}

namespace BriefFiniteElementNet.Elements
{
    public class TriangleElement
    {
        public Node[] Nodes = new Node[3];
    }
}

// Namespaces the scripts import and use nothing from.
namespace BriefFiniteElementNet.Common { internal static class Namespace { } }
namespace BriefFiniteElementNet.Loads { internal static class Namespace { } }
namespace BriefFiniteElementNet.Sections { internal static class Namespace { } }
namespace BriefFiniteElementNet.Materials { internal static class Namespace { } }
namespace BriefFiniteElementNet.IO { internal static class Namespace { } }
