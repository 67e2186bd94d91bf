/*
 * Records an upgrade tier from 0 to 2 for each robot slot and turns those tiers into robot stats
 * with linear formulas. Upgrade pays in metal and spare parts from IslandEconomy and gives the
 * metal back if the parts payment fails. Capture and Restore move the tier array to and from
 * saves. RuntimeMaterial ties a material created at runtime to the lifetime of its GameObject.
 */
using System.Linq;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class RobotEquipment
    {
        /// <summary>
        /// Indexed by the RobotSlot value cast to int. The array has ten entries, one per slot.
        /// </summary>
        private readonly int[] tiers = new int[10];
        public int Level(RobotSlot slot) => tiers[(int)slot];
        /// <summary>
        /// The price rises with each tier: tier 0 costs 3 metal and 1 part, and tier 1 costs 6
        /// metal and 2 parts.
        /// </summary>
        public int Cost(RobotSlot slot) => 3 * (Level(slot) + 1);
        public int PartsCost(RobotSlot slot) => Level(slot) + 1;
        /// <summary>
        /// Returns a copy, so a caller cannot change the live tiers through it.
        /// </summary>
        public int[] Capture() => (int[])tiers.Clone();

        /// <summary>
        /// A null or short array fills the missing slots with 0, and values are clamped, e.g. {5,
        /// -1} becomes tiers 2 and 0.
        /// </summary>
        public void Restore(int[] saved)
        {
            for (var i = 0; i < tiers.Length; i++)
                tiers[i] = saved != null && i < saved.Length ?
                    Mathf.Clamp(saved[i], 0, 2) : 0;
        }

        /// <summary>
        /// Checks max tier and stock before spending anything. Because either spend can still fail,
        /// the metal is refunded if the parts payment fails, so a failed upgrade costs nothing.
        /// </summary>
        public bool Upgrade(RobotSlot slot, IslandEconomy stock)
        {
            if (Level(slot) >= 2 || stock.Available(Resource.Metal) < Cost(slot) ||
                stock.Available(Resource.SpareParts) < PartsCost(slot)) return false;
            if (!stock.SpendConstruction(Resource.Metal, Cost(slot))) return false;
            if (!stock.SpendConstruction(Resource.SpareParts, PartsCost(slot)))
            {
                stock.Refund(Resource.Metal, Cost(slot));
                return false;
            }
            tiers[(int)slot]++;
            return true;
        }

        public int ScannerRadius => 2 + Level(RobotSlot.Sensors);
        /// <summary>
        /// Example: both arms at tier 2 and utility at 0 give 1 / (1 + .8), about .56 seconds per
        /// unit.
        /// </summary>
        public float MiningSecondsPerUnit =>
            1f / (1f + .2f * (Level(RobotSlot.LeftArm) + Level(RobotSlot.RightArm)) +
                .1f * Level(RobotSlot.Utility));
        public float CargoCapacity => 180 + 120 * Level(RobotSlot.Backpack);
        public float BatteryCapacity => 100 + 50 * Level(RobotSlot.Battery);
        public float Speed =>
            1f + .15f * Level(RobotSlot.Movement) + .05f * Level(RobotSlot.Signal);
        public float Efficiency =>
            1f + .2f * Level(RobotSlot.Chassis) + .15f * Level(RobotSlot.Armor);
        public float SignalRange => 26 + 12 * Level(RobotSlot.Signal);
        public float Reach => 3.5f + .5f * Level(RobotSlot.Sensors);
        /// <summary>
        /// Both arms above tier 0 earn a bonus of 5. One arm at tier 1 gives 10; both arms at tier
        /// 1 give 5 + 10 + 5 = 20.
        /// </summary>
        public int MiningYield => 5 + 5 * (Level(RobotSlot.LeftArm) +
            Level(RobotSlot.RightArm)) + (Level(RobotSlot.LeftArm) > 0 &&
            Level(RobotSlot.RightArm) > 0 ? 5 : 0);
        /// <summary>
        /// Utility tier 2 gives .5 / 1.6 = .3125 seconds.
        /// </summary>
        public float MiningInterval => .5f / (1f + .3f * Level(RobotSlot.Utility));
        public float WorkSpeed => 1f + .3f *
            (Level(RobotSlot.LeftArm) + Level(RobotSlot.RightArm)) +
            .15f * Level(RobotSlot.Utility) + .1f * Level(RobotSlot.Backpack);
        /// <summary>
        /// Each tier adds 2 mass, up to 40 when all ten slots are at tier 2.
        /// </summary>
        public float Mass => tiers.Sum() * 2f;

        public static string SlotName(RobotSlot slot)
        {
            switch (slot)
            {
                case RobotSlot.LeftArm:
                    return GameText.T("Left arm / drill");
                case RobotSlot.RightArm:
                    return GameText.T("Right arm / drill");
                default:
                    return GameText.T(slot.ToString());
            }
        }

        /// <summary>
        /// The trash flag picks the trash worker's wording. The default case covers every slot not
        /// listed, such as Utility.
        /// </summary>
        public static string Effect(RobotSlot slot, bool trash)
        {
            switch (slot)
            {
                case RobotSlot.Chassis:
                case RobotSlot.Armor:
                    return GameText.T("Lower battery drain");
                case RobotSlot.Movement:
                case RobotSlot.Signal:
                    return GameText.T(slot == RobotSlot.Signal && !trash ?
                        "Longer datalink range" : "Faster movement");
                case RobotSlot.Sensors:
                    return GameText.T(trash ? "Higher obstacle clearance" :
                        "Scanner range and mining reach");
                case RobotSlot.LeftArm:
                case RobotSlot.RightArm:
                    return GameText.T(trash ? "Faster construction" :
                        "Faster mining");
                case RobotSlot.Backpack:
                    return GameText.T(trash ? "More materials per work cycle" :
                        "Larger cargo hold");
                case RobotSlot.Battery:
                    return GameText.T("Higher battery capacity");
                default:
                    return GameText.T(trash ? "Faster construction" :
                        "Faster mining cycles");
            }
        }
    }

    public sealed class RuntimeMaterial : MonoBehaviour
    {
        private Material owned;
        public void Initialize(Material material) { owned = material; }
        /// <summary>
        /// Destroys the held material when this component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (owned != null) Destroy(owned);
        }
    }
}
