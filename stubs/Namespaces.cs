// Stand-in for the host platform: namespaces the commands import and use nothing from, each with a marker type so that it reaches other assemblies.
namespace Ans.Interop.Graphics { internal static class NamespaceMarker { } }
namespace Melmedex.Core.DataModel.Performance { internal static class NamespaceMarker { } }
namespace Melmedex.Core.Expressions { internal static class NamespaceMarker { } }
namespace Melmedex.Core.Performance { internal static class NamespaceMarker { } }
namespace Melmedex.Core.Protocol { internal static class NamespaceMarker { } }
namespace Melmedex.Core.Services.FileDefinition { internal static class NamespaceMarker { } }
namespace Melmedex.RegionCatalog.InterfaceInterop.Geometry.Regions { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.Commands { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.Common.Solver.ElectroMagnetic.Studies { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.Common.UI { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.Contracts.Progress { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.DataModelInformation { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.DataRepresentation { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.ExtensionMethods { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Core.Results { internal static class NamespaceMarker { } }
namespace Melmedex.Study.Services.Common.Meshing.BatchMesher.Contracts { internal static class NamespaceMarker { } }
namespace Melmedex.Utilities.IO.FileParsers.Delimited { internal static class NamespaceMarker { } }
