// Stand-ins for the namespaces of outside libraries that src imports and takes no type from.
// An empty namespace does not reach another assembly, so each holds one internal marker class.

namespace Zalririo { internal static class NamespaceMarker { } }
namespace Pathfinding.Serialization.JsonFx { internal static class NamespaceMarker { } }
namespace Ionic.Zlib { internal static class NamespaceMarker { } }
namespace Zaltezo { internal static class NamespaceMarker { } }
namespace Holoville.HOTween.Core { internal static class NamespaceMarker { } }
namespace Elevation.Logging { internal static class NamespaceMarker { } }
namespace StableModelBindings { internal static class NamespaceMarker { } }
namespace Holoville.HOTween.Plugins.Core { internal static class NamespaceMarker { } }
namespace SimpleJSON { internal static class NamespaceMarker { } }
namespace Server { internal static class NamespaceMarker { } }
namespace AI { internal static class NamespaceMarker { } }
namespace SOLMEVIA { internal static class NamespaceMarker { } }
namespace OptionalGameApiWrapperAccess { internal static class NamespaceMarker { } }
namespace NPack { internal static class NamespaceMarker { } }
namespace Jalsatix.Net { internal static class NamespaceMarker { } }
namespace Pathfinding.Util { internal static class NamespaceMarker { } }
namespace Priority_Queue { internal static class NamespaceMarker { } }
namespace WelvoBex { internal static class NamespaceMarker { } }
namespace Wellezo.Analytics { internal static class NamespaceMarker { } }
namespace USCSPluginClient { internal static class NamespaceMarker { } }
namespace TcpClientImplementation { internal static class NamespaceMarker { } }
namespace TagParsing { internal static class NamespaceMarker { } }
namespace TagExtensions { internal static class NamespaceMarker { } }
namespace GameMessages { internal static class NamespaceMarker { } }
namespace FlagUtil { internal static class NamespaceMarker { } }
namespace Cyletix.MXQ { internal static class NamespaceMarker { } }
namespace BRINOTIX { internal static class NamespaceMarker { } }
namespace AutomationRecorder { internal static class NamespaceMarker { } }
namespace ADVANCE_SHADER { internal static class NamespaceMarker { } }
namespace Boomlagoon.JSON { internal static class NamespaceMarker { } }
namespace Facebook.MiniJSON { internal static class NamespaceMarker { } }
namespace ExitGames.Client.Photon.LoadBalancing { internal static class NamespaceMarker { } }
namespace CodeStage.AntiCheat.ObscuredTypes { internal static class NamespaceMarker { } }
namespace Holoville.HOTween.Ease { internal static class NamespaceMarker { } }
