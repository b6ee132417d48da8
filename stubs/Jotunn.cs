// Stand-in of Jotunn (the modding library): managers, configs and entities that src/ calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager { }
    public class ItemManager { }
    public class PieceManager { }
    public class NetworkManager { }
    public class RenderManager { }
    public class GUIManager { }
}
namespace Jotunn.Configs
{
    public class ItemConfig { }
    public class PieceConfig { }
    public class RequirementConfig { }
}
namespace Jotunn.Entities
{
    public class CustomItem { }
    public class CustomPiece { }
    public class CustomRPC { }
}
namespace Jotunn.Utils { public static class AssetUtils { } }
namespace Jotunn.Extensions { public static class Extensions { } }
namespace Jotunn { public static class Logger { } }
