/*
 * Replaces TargetCalc.TargetLeadTime with an iterative estimate of shell flight time under
 * exponential drag. It starts from straight-line distance over muzzle speed. It then repeatedly
 * moves the target along its velocity by that time and recomputes the time, capping the answer at
 * 120 seconds.
 */
using HarmonyLib;

namespace qol
{
    public partial class QOLPlugin
    {
        [HarmonyPatch(typeof(TargetCalc))]
        [HarmonyPatch("TargetLeadTime")]
        internal static class TargetLeadTimePatch
        {
            [HarmonyPrepare]
            static bool Prepare() { return false; }
            
            [HarmonyPatch("TargetLeadTime")]
            [HarmonyPrefix]
            static bool TargetLeadTimePrefix(Unit target, UnityEngine.GameObject gun, UnityEngine.Rigidbody muzzleRB, float muzzleVelocity, float dragCoef, int iterations, ref float __result)
            {
                // Zero iterations yields 0 rather than the first guess.
                if (iterations == 0)
                {
                    __result = 0;
                    return false; // Skip original method
                }

                var targetVelocity = target.rb != null ? target.rb.velocity : UnityEngine.Vector3.zero;
                float adjustedMuzzleVelocity = muzzleVelocity;

                if (muzzleRB != null)
                {
                    // Launcher velocity along the line to the target adds to muzzle speed: 1000
                    // m/s plus 200 m/s of closing speed gives 1200.
                    adjustedMuzzleVelocity += UnityEngine.Vector3.Dot(muzzleRB.velocity, (target.transform.position - gun.transform.position).normalized);
                }

                float time = UnityEngine.Vector3.Distance(target.transform.position, gun.transform.position) / adjustedMuzzleVelocity;

                for (int i = 0; i < iterations; i++)
                {
                    float dist = UnityEngine.Vector3.Distance(target.transform.position + targetVelocity * time, gun.transform.position);
                    // With drag k, distance d and speed v, the time is (e^(k*d/v) - 1)/k; k 0.001,
                    // d 1000 and v 1000 give about 1.0005 s.
                    time = (UnityEngine.Mathf.Pow(2.71828f, dragCoef * dist / adjustedMuzzleVelocity) - 1) / dragCoef;

                    // A dragCoef of 0 gives 0/0, which is NaN, so it lands here and returns 120.
                    if (!float.IsFinite(time) || time > 120)
                    {
                        __result = 120;
                        return false; // Skip original method
                    }
                }
                __result = time;

                return false; // Skip original method
            }
        }
    }
}
