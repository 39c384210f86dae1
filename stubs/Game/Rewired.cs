// Stand-in for Rewired, the game's input library: qol only imports its namespaces, which exist through one type each.
namespace Rewired
{
    // No Rewired.Player: QOLPlugin.3.cs imports Rewired beside NuclearOption.Networking and names the game's Player.
    internal class Placeholder { }
}

namespace Rewired.Demos
{
    internal class Placeholder { }
}
