// Stand-in for the game's pickups (RoR2): droplets that land a little later, pickups lying on the map,
// and the Command artifact's cube with its options. Patched methods are never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PickupDropletController : MonoBehaviour
    {
        public const float FallTime = 0.5f;
        private GenericPickupController.CreatePickupInfo createPickupInfo;
        private float landTime;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity);
        }

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            PickupDropletController droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.transform.position = position;
            droplet.createPickupInfo.pickup = pickup;
            // It flies along its velocity, without physics, and lands where it would be after a
            // second of horizontal travel.
            droplet.createPickupInfo.position = position + new Vector3(velocity.x, 0f, velocity.z);
            // Landing waits a fixed FallTime of unscaled time, whereas the game's physics droplet
            // lands when it touches the ground. So here a droplet lands even while time is scaled
            // to zero.
            droplet.landTime = Time.unscaledTime + FallTime;
        }

        private void Update()
        {
            if (Time.unscaledTime < landTime)
            {
                return;
            }
            PickupDef def = PickupCatalog.GetPickupDef(createPickupInfo.pickup.pickupIndex);
            bool command = RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Command);
            if (command && def != null && def.coinValue == 0)
            {
                CreateCommandCube();
            }
            else
            {
                GenericPickupController.CreatePickup(createPickupInfo);
            }
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateCommandCube()
        {
            PickupPickerController picker = new GameObject("CommandCube").AddComponent<PickupPickerController>();
            picker.transform.position = createPickupInfo.position;
            picker.SetOptionsFromPickup(createPickupInfo.pickup);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
        }

        public UniquePickup pickup;

        public static GenericPickupController CreatePickup(CreatePickupInfo info)
        {
            GenericPickupController controller = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            controller.transform.position = info.position;
            controller.pickup = info.pickup;
            return controller;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            gameObject.name = "GenericPickup " + (def != null ? def.internalName : "?");
        }
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        private Option[] options = new Option[0];
        private UniquePickup? pickupThatGeneratedOptions;

        /// <summary>Stand-in only: the options offered, for the host to show.</summary>
        public IEnumerable<PickupIndex> offered
        {
            get { return options.Select(o => o.pickup.pickupIndex); }
        }

        internal void SetOptionsFromPickup(UniquePickup pickup)
        {
            pickupThatGeneratedOptions = pickup;
            options = GetOptionsFromPickupState(pickup);
        }

        /// <summary>The droppable pickups of the same tier (or the same kind of equipment).</summary>
        private static Option[] GetOptionsFromPickupState(UniquePickup pickup)
        {
            PickupDef source = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            List<Option> result = new List<Option>();
            foreach (PickupDef def in PickupCatalog.allPickups)
            {
                bool same;
                if (source == null)
                {
                    same = false;
                }
                else if (source.itemIndex != ItemIndex.None)
                {
                    ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                    same = item != null && !item.hidden && item.inDroppableTier && item.tier == source.itemTier;
                }
                else
                {
                    EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                    same = source.equipmentIndex != EquipmentIndex.None && equipment != null && equipment.canDrop && def.isLunar == source.isLunar;
                }
                if (same)
                {
                    Option option = new Option();
                    option.pickup = new UniquePickup(def.pickupIndex);
                    option.available = true;
                    result.Add(option);
                }
            }
            return result.ToArray();
        }
    }
}
