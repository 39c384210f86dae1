// Stand-in for Rewired, the game's input library: the player input whose axes qol reads.
using System.Collections.Generic;

namespace Rewired
{
    public class Player
    {
        public readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public float GetAxis(string actionName) => axes.TryGetValue(actionName, out float value) ? value : 0f;
    }
}
