// Stand-in for the game's namespaces that the mod's files import without using anything from them; one marker type
// each, so that the imports resolve.
namespace DamageNumbersPro { public class DamageNumber : UnityEngine.MonoBehaviour { } }

namespace Landfall.TABS.AI { public class BehaviorTree { } }

namespace Landfall.TABS.AI.Behaviors { public class Behavior { } }

namespace Landfall.TABS.AI.Components { public struct IsDead { } }

namespace Landfall.TABS.Workshop { public class WorkshopUploader { } }
