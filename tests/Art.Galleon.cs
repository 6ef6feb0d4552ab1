using UnityEngine;

namespace Tests
{
    public static partial class Art
    {
        /// <summary>
        /// These are the upgrade roots under Upgrades/. Shutters is made separately, with its open
        /// and closed states.
        /// </summary>
        public static readonly string[] GalleonUpgrades =
        {
            "Lantern", "Cannon", "Nest", "Bell", "Brazier", "Hull", "Sail", "Barrel",
            "Anvil", "Mark", "Anchor", "Seating", "Quarters", "Boarding", "Mist", "Repair",
        };

        /// <summary>
        /// Each of these five sails gets a skinned renderer, cloth and wind, like the flag in
        /// AddCabin.
        /// </summary>
        public static readonly string[] GalleonSails =
        {
            "Ship/Sails/Sail_0/y_ParusMidLow", "Ship/Sails/Sail_1/y_ParusMidMid", "Ship/Sails/Sail_2/y_ParusMidTop",
            "Ship/Sails/Sail_3/y_ParusFrontLow", "Ship/Sails/Sail_4/y_ParusFrontTop",
        };

        /// <summary>The galleon's upgrade table with its buttons and talkers, the upgrade models, the armour, the sails and the props.</summary>
        public static void AddGalleon(AssetBundle bundle)
        {
            GameObject ship = bundle.LoadAsset<GameObject>("ShipGalleon_DO");
            GameObject table = Child(ship, "Interactive/UpgradeTable");
            Child(table, "Remove");
            Child(table, "RemoveProps");
            foreach (string talker in new[] { "Parrot", "Announcer" })
            {
                RandomSpeak speak = Ensure<RandomSpeak>(Child(table, talker));
                // A chance of 1 takes the random roll out of whether a talker speaks.
                speak.m_chance = 1f;
                speak.m_interval = 1f;
            }
            foreach (string upgrade in GalleonUpgrades) Child(ship, "Upgrades/" + upgrade);
            foreach (string colour in new[] { "White", "Black", "Red", "Blue", "Purple", "Orange" })
                Ensure<BoxCollider>(Child(ship, "Upgrades/Sail/Colors/" + colour));
            Child(ship, "Upgrades/Shutters/ShuttersOpen");
            Child(ship, "Upgrades/Shutters/ShuttersClosed");
            Ensure<MeshRenderer>(Child(ship, "Ship/x_Armor")).sharedMaterials = new[] { new Material { name = "ArmorBase" } };
            foreach (string sail in GalleonSails)
            {
                GameObject go = Child(ship, sail);
                Ensure<SkinnedMeshRenderer>(go).sharedMaterials = new[] { new Material { name = "SailBase" } };
                Ensure<Cloth>(go);
                Ensure<GlobalWind>(go);
            }
            Child(ship, "Props");
        }
    }
}
