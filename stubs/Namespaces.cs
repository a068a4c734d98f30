// Stand-ins for the namespaces of outside libraries that src imports and takes no type from.
// An empty namespace does not reach another assembly, so each holds one internal marker class.

// Stands in for an outside library's namespace Zalririo.
namespace Zalririo { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Pathfinding.Serialization.JsonFx.
namespace Pathfinding.Serialization.JsonFx { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Ionic.Zlib.
namespace Ionic.Zlib { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Zaltezo.
namespace Zaltezo { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Holoville.HOTween.Core.
namespace Holoville.HOTween.Core { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Elevation.Logging.
namespace Elevation.Logging { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace StableModelBindings.
namespace StableModelBindings { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Holoville.HOTween.Plugins.Core.
namespace Holoville.HOTween.Plugins.Core { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace SimpleJSON.
namespace SimpleJSON { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Server.
namespace Server { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace AI.
namespace AI { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace SOLMEVIA.
namespace SOLMEVIA { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace OptionalGameApiWrapperAccess.
namespace OptionalGameApiWrapperAccess { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace NPack.
namespace NPack { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Jalsatix.Net.
namespace Jalsatix.Net { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Pathfinding.Util.
namespace Pathfinding.Util { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Priority_Queue.
namespace Priority_Queue { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace WelvoBex.
namespace WelvoBex { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Wellezo.Analytics.
namespace Wellezo.Analytics { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace USCSPluginClient.
namespace USCSPluginClient { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace TcpClientImplementation.
namespace TcpClientImplementation { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace TagParsing.
namespace TagParsing { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace TagExtensions.
namespace TagExtensions { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace GameMessages.
namespace GameMessages { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace FlagUtil.
namespace FlagUtil { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Cyletix.MXQ.
namespace Cyletix.MXQ { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace BRINOTIX.
namespace BRINOTIX { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace AutomationRecorder.
namespace AutomationRecorder { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace ADVANCE_SHADER.
namespace ADVANCE_SHADER { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Boomlagoon.JSON.
namespace Boomlagoon.JSON { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Facebook.MiniJSON.
namespace Facebook.MiniJSON { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace ExitGames.Client.Photon.LoadBalancing.
namespace ExitGames.Client.Photon.LoadBalancing { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace CodeStage.AntiCheat.ObscuredTypes.
namespace CodeStage.AntiCheat.ObscuredTypes { internal static class NamespaceMarker { } }

// Stands in for an outside library's namespace Holoville.HOTween.Ease.
namespace Holoville.HOTween.Ease { internal static class NamespaceMarker { } }
