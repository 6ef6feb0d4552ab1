using UnityEngine;

namespace Tests
{
    public static partial class Art
    {
        /// <summary>The shipwreck pieces' loot containers: Container_1..3 on the full ship, Container on the fore- and afterpart. Crates keep theirs on the root.</summary>
        public static void AddShipwreck(AssetBundle bundle)
        {
            GameObject full = bundle.LoadAsset<GameObject>("ShipwreckFloatingShipFull_DO");
            foreach (string variant in new[] { "Container_1", "Container_2", "Container_3" })
                Ensure<Container>(Child(full, variant));
            foreach (string part in new[] { "ShipwreckFloatingShipFront_DO", "ShipwreckFloatingShipBack_DO" })
                Ensure<Container>(Child(bundle.LoadAsset<GameObject>(part), "Container"));
        }
    }
}
