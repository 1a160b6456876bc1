/*
 * Private nested enum of material categories and struct of per-light data, shared across this
 * partial plugin class.
 */
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Values count from zero in declaration order, so Other is 5; reordering shifts later
        /// values.
        /// </summary>
        private enum BakeMaterial
        {
            Wood,
            Stone,
            Marble,
            Grausten,
            Iron,
            Other,
            CoreWood,
            DarkWood,
            DarkWoodRoofs,
            AshWood,
            Thatch,
            Copper,
            Flametal,
            Crystal,
            Ice,
            Timberwood,
            Finewood
        }

        private struct CrystalSimpleLight
        {
            public Vector4 position;
            public Vector4 color;
            public Vector4 direction;
            /// <summary>
            /// Squared range, not the range itself.
            /// </summary>
            public float rangeSquared;
        }
    }
}
