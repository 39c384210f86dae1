// Stand-in for Rewired, the game's input library: the plug-ins only import its namespaces, which exist through a type each.
// No Rewired.Player: QOLPlugin.3.cs imports Rewired beside NuclearOption.Networking and names the game's Player.
namespace Rewired
{
    internal class ReInput { }
}

namespace Rewired.Demos
{
    internal class DemoPlaceholder { }
}
