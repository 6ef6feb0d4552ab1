using UnityEngine;
using UnityEngine.Audio;

namespace Tests
{
    public static partial class Art
    {
        /// <summary>The galleon's mark, storage, cabin, flag and sound parts; the crane's and the cargo cart's parts.</summary>
        public static void AddCabin(AssetBundle bundle)
        {
            GameObject galleon = bundle.LoadAsset<GameObject>("ShipGalleon_DO");
            Child(galleon, "Interactive/UpgradeTable");
            Ensure<BoxCollider>(Child(galleon, "Upgrades/Mark/Button"));
            // Starts hidden; the mark test expects it shown only while the ship is marked.
            Child(galleon, "Upgrades/Mark/Indicator").SetActive(false);
            foreach (string chest in new[] { "Large_1", "Large_2", "Medium_1", "Medium_2", "Small_1", "Small_2" })
                Ensure<BoxCollider>(Child(galleon, "Interactive/Containers/Container" + chest));
            Container cargo = Ensure<Container>(Child(galleon, "piece_chest"));
            cargo.m_rootObjectOverride = galleon.GetComponent<ZNetView>();

            // The cabin below deck: the first-person zone and the water-mask zone share it.
            GameObject cabin = Child(galleon, "CameraTrigger");
            // The box spans local y -3 to -1, and x and z -1.5 to 1.5.
            cabin.transform.localPosition = new Vector3(0f, -2f, 0f);
            Ensure<BoxCollider>(cabin).size = new Vector3(3f, 2f, 3f);
            GameObject mask = Child(galleon, "WatermaskTrigger");
            // Larger than the cabin box, spanning y -4 to 0 and x and z -2 to 2, so it holds the
            // point 3.6 below the origin where the tests put the player.
            mask.transform.localPosition = new Vector3(0f, -2f, 0f);
            Ensure<BoxCollider>(mask).size = new Vector3(4f, 4f, 4f);
            Ensure<MeshRenderer>(Child(galleon, "Hull/Watermask_Cabin"));

            GameObject flag = Child(galleon, "SailStatic/y_FlagBack");
            Ensure<Cloth>(flag);
            Ensure<GlobalWind>(flag);

            // This mixer belongs to the bundle. The mixer test expects these groups to be swapped
            // for the master mixer's groups of the same names, so SFX and Ambient must match
            // those.
            var bundleMixer = new AudioMixer { name = "BundleMixer" };
            Ensure<AudioSource>(Child(galleon, "Sfx/Creak")).outputAudioMixerGroup = new AudioMixerGroup { name = "SFX", audioMixer = bundleMixer };

            GameObject crane = bundle.LoadAsset<GameObject>("CraneCargo_DO");
            Ensure<BoxCollider>(Child(crane, "Button"));
            Child(crane, "ShipSearchCenter");
            Child(crane, "VehicleSearchCenter");
            Child(crane, "FXPoint");
            Ensure<Container>(Child(crane, "piece_chest"));

            GameObject cart = bundle.LoadAsset<GameObject>("CartCargo_DO");
            Ensure<Container>(Child(cart, "Container")).m_rootObjectOverride = cart.GetComponent<ZNetView>();
            Ensure<AudioSource>(Child(cart, "Wheels")).outputAudioMixerGroup = new AudioMixerGroup { name = "Ambient", audioMixer = bundleMixer };
        }
    }
}
