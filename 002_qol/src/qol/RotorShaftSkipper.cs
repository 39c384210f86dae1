/*
 * A component that, once Initialize is called, forces a RotorShaft into a stopped, zero-condition,
 * detached state by writing its fields through reflection. The values are written a single time,
 * and nothing in the component writes them again.
 */
using System.Reflection;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        public class RotorShaftSkipper : MonoBehaviour
        {
            private RotorShaft rotorShaft;
            private FieldInfo angularSpeedField;
            private FieldInfo angularSpeedRatioField;
            private FieldInfo conditionField;
            private FieldInfo detachedField;

            /// <summary>
            /// Must be called after the component is added; the cached fields stay null until it
            /// runs.
            /// </summary>
            public void Initialize(RotorShaft rotorShaft)
            {
                this.rotorShaft = rotorShaft;

                // Access private fields:
                var type = typeof(RotorShaft);
                // Both Public and NonPublic are searched, so the lookup works whatever the field's
                // access. A missing field yields null, and the ?. operator then skips its write
                // below.
                angularSpeedField = type.GetField("angularSpeed", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                angularSpeedRatioField = type.GetField("angularSpeedRatio", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                conditionField = type.GetField("condition", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                detachedField = type.GetField("detached", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                // Immediately override their values once at start:
                angularSpeedField?.SetValue(rotorShaft, 0f);
                angularSpeedRatioField?.SetValue(rotorShaft, 0f);
                conditionField?.SetValue(rotorShaft, 0f);
                detachedField?.SetValue(rotorShaft, true);  // Mark as already detached
            }

            void Update()
            {
            }

            void FixedUpdate()
            {
            }
        }
    }
}
