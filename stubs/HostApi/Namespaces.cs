// A plain stand-in of the host CAD application's API: the namespaces that the library only names
// in a using. A namespace exists for another assembly only while it holds a type, so each holds
// one internal marker and nothing else.
namespace Autodesk.Revit.Attributes
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    internal static class NamespaceMarker
    {
    }
}
