/*
 * Lists the ten equipment slots that robot gear fills.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Callaro.Prototype
{
    public enum RobotSlot { Chassis, Movement, Sensors, LeftArm, RightArm, Backpack, Battery, Signal, Utility, Armor }
}
