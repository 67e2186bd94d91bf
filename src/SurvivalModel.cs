/*
 * Simulates the colony's life support against an IslandEconomy. Step splits elapsed time into
 * ticks of at most .25 seconds. Each tick burns charcoal for boiler power, runs water, air and
 * greenhouse production, consumes the crew's supplies, recomputes mass and lift, and adjusts
 * health. Health falls while any supply is missing or the island is overloaded, and slowly
 * recovers otherwise; once it reaches zero, further steps do nothing. Capture and Restore save and
 * load health, energy, gas fill and the boiler switch.
 */
using System;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class SurvivalModel
    {
        private readonly IslandEconomy stock;
        /// <summary>
        /// Kept apart from LiftCapacity because each tick rebuilds capacity from this base.
        /// </summary>
        private readonly float baseLift;
        public float Mass { get; private set; }
        public float LiftReserve => LiftCapacity - Mass;
        public float Energy { get; private set; } = 60;
        public float PowerOutput { get; private set; }
        public float PowerDemand { get; private set; }
        public bool UtilitiesPowered { get; private set; }
        public float Health { get; private set; } = 100;
        public float LiftGasFill { get; private set; } = 1f;
        public bool Dead => Health <= 0;
        public float LiftCapacity { get; private set; } = 900;
        public bool BoilerEnabled { get; set; } = true;
        public string Warning { get; private set; } = "";

        public SurvivalModel(IslandEconomy economy, float initialLift = 900)
        {
            stock = economy; baseLift = initialLift; LiftCapacity = initialLift;
        }

        /// <summary>
        /// Ignores zero, negative, NaN and infinite time and does nothing after death. Time is
        /// capped at 3600 seconds, so asking for 7200 simulates 3600 in 14400 ticks, stopping early
        /// if health reaches zero.
        /// </summary>
        public void Step(float seconds, UtilityCounts utilities)
        {
            if (seconds <= 0 || float.IsNaN(seconds) || float.IsInfinity(seconds) ||
                Dead) return;
            seconds = Math.Min(seconds, 3600f);
            while (seconds > 0 && !Dead)
            {
                var dt = Math.Min(.25f, seconds);
                seconds -= dt;
                Tick(dt, utilities);
            }
        }

        private void Tick(float dt, UtilityCounts u)
        {
            // The boiler runs only when switched on, at least one exists, and this tick's charcoal
            // (.035 per boiler per second) is actually spent. Otherwise output is zero for the
            // tick.
            var boiler = BoilerEnabled && u.Boilers > 0 &&
                stock.Spend(Resource.Charcoal, .035f * dt * u.Boilers);
            PowerOutput = boiler ? u.Boilers * 30 : 0;
            PowerDemand = 2 + u.Greenhouses * 5 +
                u.WaterProcessors * 6 + u.AirProcessors * 8;
            // Utilities run while any stored energy remains or output covers demand. Example: one
            // greenhouse and one water processor need 2 + 5 + 6 = 13.
            UtilitiesPowered = Energy > .01f || PowerOutput >= PowerDemand;
            if (UtilitiesPowered)
            {
                stock.Add(Resource.Water, u.WaterProcessors * .7f * dt);
                stock.Add(Resource.Oxygen, u.AirProcessors * .65f * dt);
                if (u.Greenhouses > 0 &&
                    stock.Spend(Resource.Water, u.Greenhouses * .12f * dt))
                {
                    stock.Add(Resource.Food, u.Greenhouses * .2f * dt);
                    stock.Add(Resource.Oxygen, u.Greenhouses * .06f * dt);
                }
            }
            // Demand is subtracted only while utilities run. Two boilers (60) against a demand of
            // 13 add 47 per second, clamped to 100.
            Energy = Math.Clamp(Energy +
                (PowerOutput - (UtilitiesPowered ? PowerDemand : 0)) * dt, 0, 100);
            // Food, water and oxygen are consumed every tick whatever the power state. A failed
            // spend marks that supply as missing.
            var food = stock.Spend(Resource.Food, .025f * dt);
            var water = stock.Spend(Resource.Water, .04f * dt);
            var oxygen = stock.Spend(Resource.Oxygen, .05f * dt);
            Mass = u.Tiles * 40 + u.Buildings * 65 + 60 + stock.Used * .15f +
                u.ExtraMass;
            // The gas fill drops by .00001 per second down to a floor of .5, which takes 50000
            // seconds from full.
            LiftGasFill = Math.Max(.5f, LiftGasFill - dt * .00001f);
            // Example: base 900, two balloons, full gas and one running boiler give (900 + 900) *
            // 1 + 120 = 1920.
            LiftCapacity = (baseLift + u.Balloons * 450) * LiftGasFill +
                (boiler ? u.Boilers * 120 : 0);
            // Missing oxygen alone drains 2 health per second, emptying full health in 50 seconds.
            // With no danger, health regains .08 per second.
            var danger = (food ? 0 : .3f) + (water ? 0 : .6f) +
                (oxygen ? 0 : 2f) + (LiftReserve < 0 ? .6f : 0);
            Health = Math.Clamp(Health + (danger > 0 ? -danger : .08f) * dt, 0, 100);
            // Shows only the most urgent problem, in this order: oxygen, water, food, overload,
            // power, low charcoal.
            Warning = !oxygen ? GameText.T("CRITICAL: mask oxygen depleted.") :
                !water ? GameText.T("CRITICAL: water depleted.") :
                !food ? GameText.T("Food depleted.") :
                LiftReserve < 0 ?
                GameText.T("OVERLOADED: losing altitude. Add lift.") :
                !UtilitiesPowered ? GameText.T("Utilities offline: no power.") :
                stock.Get(Resource.Charcoal) < 2 ?
                GameText.T("Charcoal running low. Process charred wood.") :
                GameText.T("Systems stable.");
        }

        public SavedSurvival Capture() => new SavedSurvival
        {
            health = Health, energy = Energy, gas = LiftGasFill, boiler = BoilerEnabled
        };

        /// <summary>
        /// Clamps saved values into their valid ranges, with gas fill kept between .5 and 1.
        /// </summary>
        public void Restore(SavedSurvival saved)
        {
            Health = Math.Clamp(saved.health, 0, 100);
            Energy = Math.Clamp(saved.energy, 0, 100);
            LiftGasFill = Math.Clamp(saved.gas, .5f, 1);
            BoilerEnabled = saved.boiler;
        }

        /// <summary>
        /// Turns 2 charred wood into 1 charcoal and changes nothing if there is too little wood.
        /// </summary>
        public bool MakeCharcoal()
        {
            if (!stock.Spend(Resource.CharredWood, 2)) return false;
            stock.Refund(Resource.Charcoal, 1); return true;
        }

        /// <summary>
        /// Refills the gas to full for 1 metal and refuses when the fill is already at .999 or
        /// more.
        /// </summary>
        public bool ServiceBalloons()
        {
            if (LiftGasFill >= .999f || !stock.Spend(Resource.Metal, 1))
                return false;
            LiftGasFill = 1f;
            return true;
        }
    }
}
