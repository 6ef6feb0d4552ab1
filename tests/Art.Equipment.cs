using UnityEngine;

namespace Tests
{
    public static partial class Art
    {
        /// <summary>The galleon's equipment children (J20–J26), as the art gives them.</summary>
        public static void AddEquipment(AssetBundle bundle)
        {
            GameObject galleon = bundle.LoadAsset<GameObject>("ShipGalleon_DO");

            GameObject cannon = Child(galleon, "Upgrades/Cannon/CannonLeftBot_1");
            // On the left side at x -3. The muzzle sits one further out at -4, and the aim point
            // is inboard and up at -2, 3.
            cannon.transform.localPosition = new Vector3(-3f, 2f, 0f);
            Child(cannon, "Muzzle").transform.localPosition = new Vector3(-1f, 0f, 0f);
            Child(cannon, "AimPoint").transform.localPosition = new Vector3(1f, 1f, 0f);
            Child(cannon, "Cooldown").SetActive(false);
            Child(cannon, "BasePivot/BarrelPivot");

            Ensure<Collider>(Child(galleon, "Upgrades/Repair"));
            Child(galleon, "Upgrades/Nest/SpyglassFront");
            Child(galleon, "Upgrades/Bell/x_Bell");
            Child(galleon, "Upgrades/Barrel/x_FurnitureBarrelWineTop");
            Child(galleon, "Upgrades/Barrel/x_FurnitureBarrelWineLow");
            Child(galleon, "Upgrades/Anvil/x_FurnitureAnvil");

            Ensure<Door>(Child(galleon, "Upgrades/Anchor/AnchorToggle"));
            Child(galleon, "Upgrades/Anchor/AnchorVisual/AnchorUp");
            Child(galleon, "Upgrades/Anchor/AnchorVisual/AnchorDown").SetActive(false);

            foreach ((string side, float x) in new[] { ("Left", -3f), ("Right", 3f) })
            {
                GameObject root = Child(galleon, "Upgrades/Boarding/" + side);
                root.transform.localPosition = new Vector3(x, 2f, 0f);
                Child(root, "Control/RopeStart");
                Ensure<LineRenderer>(Child(root, "RopeVisual"));
                Child(root, "ShipTeleportButton");
                // The teleport point sits one unit inboard of its side. Left, at -3, gives local
                // +1, which is ship x -2; Right gives ship x 2.
                Child(root, "ShipTeleportPoint").transform.localPosition = new Vector3(-x / 3f, 0f, 0f);
                Child(root, "ShoreTeleportButton/ShoreTeleportPoint");
                Child(root, "ShoreTeleportButton/RopeEnd");
            }
        }
    }
}
