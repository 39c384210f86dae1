using System.Collections.Generic;
using UnityEngine;

namespace qol
{
    /// <summary>
    /// The lights bright enough to count for exposure; LightAnimation_Patch registers each once its
    /// intensity passes 100000.
    /// </summary>
    public static class ExposureController
    {
        public static readonly HashSet<Light> brightLights = new HashSet<Light>();

        public static void RegisterBrightLight(Light light)
        {
            if (light != null)
                brightLights.Add(light);
        }
    }
}
