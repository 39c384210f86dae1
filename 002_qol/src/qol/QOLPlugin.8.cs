/*
 * Redraws the gun pipper on the boresight HUD state after each UpdateWeaponDisplay when the
 * betterPip setting is on. The state's private images, weapon info and target velocity and
 * acceleration are read through cached reflection handles. The game's pips are given sprites from
 * three textures found by name among loaded assets, and a radial range ring is added under the
 * target pip. Each call then places a lead pip at the predicted target screen position and mirrors
 * the other pip about the boresight. The ring fills with distance over maximum range. All of this
 * state is static and shared by every HUDBoresightState.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using qol.PatchConfig;
namespace qol;

public partial class QOLPlugin
{
    [HarmonyPatch(typeof(HUDBoresightState))]
    [HarmonyPatch(nameof(HUDBoresightState.UpdateWeaponDisplay))]
    [PatchConfig("Technical", "betterPip", true, "Show advanced pip with better lead calculation and more displayed info. Requires game restart.")]
    internal static class SimpleDualPipPatch
    {
        /// <summary>
        /// Set from the current state on every call; held in static fields so SetupPip and
        /// CreateRangeRing can reach them.
        /// </summary>
        private static Image projectedPosition;
        private static Image targetPosition; 
        private static Image boresight;
        private static Image rangeRing;

        /// <summary>
        /// Filled by InitializeReflectionFields, which runs whenever projectedPositionField is
        /// still null.
        /// </summary>
        private static FieldInfo projectedPositionField;
        private static FieldInfo targetPositionField;
        private static FieldInfo boresightField;
        private static FieldInfo lineField;
        private static FieldInfo weaponInfoField;
        private static FieldInfo targetVelField;
        private static FieldInfo targetAccelSmoothedField;

        /// <summary>
        /// pipTex1 becomes the lead pip sprite, pipTex2 the target pip sprite and pipTex3 the range
        /// ring sprite.
        /// </summary>
        private static Texture2D pipTex1;
        private static Texture2D pipTex2;
        private static Texture2D pipTex3;
        
        // Configurable properties
        [PatchValue("leadPipSize", "Size of the lead pip indicator. Requires betterPip config and game restart.")]
        public static float LeadPipSize = 15f;
        
        /// <summary>
        /// These sizes are UI sizeDelta values. They are read only when the sprites are rebuilt or
        /// the ring is created, so a change shows after those steps run again.
        /// </summary>
        [PatchValue("lagPipSize", "Size of the lag pip indicator. Requires betterPip config and game restart.")]
        public static float LagPipSize = 50f;
        
        [PatchValue("boresightSize", "Size of the boresight indicator. Requires betterPip config and game restart.")]
        public static float BoresightSize = 15f;
        
        [PatchValue("rangeRingSize", "Size of the range ring around lag pip. Requires betterPip config and game restart.")]
        public static float RangeRingSize = 60f;

        /// <summary>
        /// Becomes true once SetupPip has applied the sprites and sizes. It is reset when textures
        /// are reloaded or the ring is recreated, so the sprites are rebuilt on the next pass.
        /// </summary>
        private static bool setupDone = false;

        /// <summary>
        /// Read once, at patch time, from the betterPip setting.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PatchConfigRegistry.IsEnabled(typeof(SimpleDualPipPatch));
        }
        
        /// <summary>
        /// Harmony binds aircraft and targetList by name to the arguments of UpdateWeaponDisplay.
        /// </summary>
        [HarmonyPostfix]
        private static void ManagePips(HUDBoresightState __instance, Aircraft aircraft, List<Unit> targetList)
        {
            if (projectedPositionField == null)
            {
                InitializeReflectionFields(__instance);
            }
            
            // Get current aircraft pips
            projectedPosition = (Image)projectedPositionField.GetValue(__instance);
            targetPosition = (Image)targetPositionField.GetValue(__instance);
            boresight = (Image)boresightField.GetValue(__instance);
            Image line = (Image)lineField.GetValue(__instance);
            WeaponInfo info = (WeaponInfo)weaponInfoField.GetValue(__instance);
            Vector3 vel = (Vector3)targetVelField.GetValue(__instance);
            Vector3 targetAccelSmoothed = (Vector3)targetAccelSmoothedField.GetValue(__instance);
            
            // Any missing texture causes a fresh search by name, and setupDone is reset so
            // SetupPip builds the sprites from the new textures. Until all three are loaded the
            // game's own pips are left as they are.
            if (pipTex1 == null || pipTex2 == null || pipTex3 == null)
            {
               LoadTextures();
               setupDone = false;
               if (pipTex1 == null || pipTex2 == null || pipTex3 == null) return;
            }

            // Unity's overloaded == also treats a destroyed ring as null, so a ring lost with its
            // parent is rebuilt under the current target pip.
            if (rangeRing == null || rangeRing.gameObject == null) 
            {
                CreateRangeRing(__instance, targetPosition);
                setupDone = false;
            }

            if (!setupDone)
            {
                SetupPip();
            }

            if (rangeRing == null)
            {
                CreateRangeRing(__instance, targetPosition);
            }
                
            // Both pips and the ring are switched on first so they reappear once a valid target
            // returns. The checks below turn them off again.
            projectedPosition.enabled = true;
            targetPosition.enabled = true;
            rangeRing.enabled = true; 
            
            // Only the first target is tracked. An empty list, a null entry or a disabled target
            // hides the pips and the ring.
            if (targetList.Count == 0 || targetList[0] == null || targetList[0].disabled)
            {
                projectedPosition.enabled = false;
                targetPosition.enabled = false;
                rangeRing.enabled = false;
                return;
            }
            
            // Compares the world distance between aircraft and target with the weapon's maximum
            // range. Beyond that range the pips and ring are hidden.
            float distance = Vector3.Distance(aircraft.transform.position, targetList[0].transform.position);
            float maxRange = info.targetRequirements.maxRange;
            
            if (distance > maxRange)
            {
                projectedPosition.enabled = false;
                targetPosition.enabled = false;
                rangeRing.enabled = false; 
                return;
            }
            
            // The lead time comes from TargetCalc using the weapon's muzzle velocity and drag
            // coefficient along with the aircraft's rigidbody.
            float leadTime = TargetCalc.TargetLeadTime(targetList[0], aircraft.gameObject, aircraft.rb, info.muzzleVelocity, info.dragCoef, 3);
            Vector3 predictedTargetPosition = new Vector3();
            // Predicted position = target position + (target velocity − own velocity)·t +
            // ½·(9.81·up + smoothed target acceleration)·t². The upward gravity term raises the
            // aim point by the drop over t, for example 4.905 m at t = 1 s.
            predictedTargetPosition = targetList[0].transform.position + ((vel - aircraft.rb.velocity) * leadTime) + (0.5f * (Vector3.up * 9.81f + targetAccelSmoothed) * (leadTime * leadTime));
            
            // WorldToScreenPoint returns pixel x and y with depth in z. The depth is zeroed so the
            // point lies on the screen plane.
            Vector3 screenPosition = SceneSingleton<CameraStateManager>.i.mainCamera.WorldToScreenPoint(predictedTargetPosition);
            screenPosition = Vector3.Scale(screenPosition, new Vector3(1,1,0));
            Vector3 translation = targetPosition.transform.position;
            // The target pip's position before this call is shifted by the boresight-to-lead
            // offset taken the other way. With boresight (500,400), lead point (520,380) and
            // target pip at (510,410), it moves to (490,430). The translation must be read before
            // the pip is moved.
            Vector3 finalProjectedLoc = boresight.transform.position - screenPosition + translation;
            finalProjectedLoc = Vector3.Scale(finalProjectedLoc, new Vector3(1,1,0));
            projectedPosition.transform.position = screenPosition;
            targetPosition.transform.position = finalProjectedLoc;
            
            // Fill is distance over maximum range, kept within 0..1. For example, 1500 m at a 2000
            // m range gives 0.75.
            float fillAmount = Mathf.Clamp01(distance / maxRange);
            rangeRing.fillAmount = fillAmount;

            // The game's own line image is hidden on every call that reaches this point.
            line.enabled = false;
        }

        /// <summary>
        /// Loads the three textures and looks up all seven fields, public or not, logging each one
        /// that is missing. The textures are loaded here as well as in LoadTextures.
        /// </summary>
        private static void InitializeReflectionFields(HUDBoresightState instance)
        {
            var type = typeof(HUDBoresightState);
            
            // Load textures
            pipTex1 = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(img => img.name.Equals("leadPipper", System.StringComparison.InvariantCultureIgnoreCase));
            pipTex2 = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(img => img.name.Equals("CCIP_pipper", System.StringComparison.InvariantCultureIgnoreCase));
            pipTex3 = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(img => img.name.Equals("CircleThick", System.StringComparison.InvariantCultureIgnoreCase));
            
            projectedPositionField = type.GetField("projectedPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            targetPositionField = type.GetField("targetPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            boresightField = type.GetField("boresight", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            lineField = type.GetField("line", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            weaponInfoField = type.GetField("weaponInfo", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            targetVelField = type.GetField("targetVel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            targetAccelSmoothedField = type.GetField("targetAccelSmoothed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                
            if (projectedPositionField == null)
                Debug.LogError("Could not find projectedPosition field!");
            if (targetPositionField == null)
                Debug.LogError("Could not find targetPosition field!");
            if (boresightField == null)
                Debug.LogError("Could not find boresight field!");
            if (lineField == null)
                Debug.LogError("Could not find line field!");
            if (weaponInfoField == null)
                Debug.LogError("Could not find weaponInfo field!");
            if (targetVelField == null)
                Debug.LogError("Could not find targetVel field!");
            if (targetAccelSmoothedField == null)
                Debug.LogError("Could not find targetAccelSmoothed field!");
        }
        
        /// <summary>
        /// Creates new sprites with centred pivots and applies the configured sizes. The boresight
        /// keeps its texture but is cropped to the central half. A 128×128 texture gives the rect
        /// (32,32,64,64), and because the rect is taken from the full texture, repeated calls give
        /// the same crop.
        /// </summary>
        private static void SetupPip()
        {
            var projectedPositionRT = projectedPosition.rectTransform;
            var targetPositionRT = targetPosition.rectTransform;
            var boresightRT = boresight.rectTransform;
            
            projectedPosition.sprite = Sprite.Create(pipTex1, 
                new Rect(0, 0, pipTex1.width, pipTex1.height), 
                new Vector2(0.5f, 0.5f));
                
            targetPosition.sprite = Sprite.Create(pipTex2, 
                new Rect(0, 0, pipTex2.width, pipTex2.height), 
                new Vector2(0.5f, 0.5f));
                
            boresight.sprite = Sprite.Create(boresight.sprite.texture, 
                new Rect(boresight.sprite.texture.width/4, boresight.sprite.texture.height/4, 
                    boresight.sprite.texture.width/2, boresight.sprite.texture.height/2),
                new Vector2(0.5f, 0.5f));

            projectedPositionRT.sizeDelta = new Vector2(LeadPipSize, LeadPipSize);
            targetPositionRT.sizeDelta = new Vector2(LagPipSize, LagPipSize);
            boresightRT.sizeDelta = new Vector2(BoresightSize, BoresightSize);

            setupDone = true;
        }
        /// <summary>
        /// Builds the ring as a child of the given pip, at its centre, so it follows the pip. It is
        /// a radial 360 fill starting from the bottom and rotated 180° on z. It starts empty and
        /// takes the pip's colour and material. It needs pipTex3, which ManagePips ensures by
        /// returning early while any texture is missing.
        /// </summary>
        private static void CreateRangeRing(HUDBoresightState instance, Image pip)
        {
            // Create GameObject
            GameObject rangeRingObj = new GameObject("RangeRing");
            rangeRingObj.transform.SetParent(pip.transform);
            rangeRingObj.transform.localPosition = Vector3.zero;
            rangeRingObj.transform.localScale = Vector3.one;

            // Setup Image
            rangeRing = rangeRingObj.AddComponent<Image>();
            rangeRing.sprite = Sprite.Create(pipTex3, 
                new Rect(0, 0, pipTex3.width, pipTex3.height), 
                new Vector2(0.5f, 0.5f));
                
            rangeRing.type = Image.Type.Filled;
            rangeRing.fillMethod = Image.FillMethod.Radial360;
            rangeRing.fillOrigin = (int)Image.Origin360.Bottom;
            rangeRing.fillAmount = 0f;
            
            // Size it
            rangeRing.rectTransform.sizeDelta = new Vector2(RangeRingSize, RangeRingSize);

            rangeRingObj.transform.localEulerAngles = new Vector3(0, 0, 180);
            rangeRing.color = pip.color; 
            rangeRing.material = pip.material; 
        }
        /// <summary>
        /// Searches every loaded Texture2D, ignoring case in the name. Each field becomes null when
        /// no texture with that name is loaded, which makes ManagePips try again on its next call.
        /// </summary>
        private static void LoadTextures()
        {
            pipTex1 = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(
                img => img.name.Equals("leadPipper", System.StringComparison.InvariantCultureIgnoreCase));
            pipTex2 = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(
                img => img.name.Equals("CCIP_pipper", System.StringComparison.InvariantCultureIgnoreCase));
            pipTex3 = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(
                img => img.name.Equals("CircleThick", System.StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
