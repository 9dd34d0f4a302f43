/*
 * Models a warp coil that stores charge drawn from the vessel's WarpPlasma, glows in proportion to
 * that charge, and heats up and drains while an engaged warp generator on the same vessel is
 * throttled up. The charge and discharge events only set flags, and FixedUpdate does the work on
 * each physics tick in a fixed order: check for a warp core, charge, discharge, look for an active
 * generator, then heat and drain. warpPlasma is the stored amount and percentCharged is its share
 * of warpPlasmaNeeded. coilCharged is the flag the generator module reads when it counts charged
 * coils.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TrekDrive
{
    public class SW_ModuleWarpCoil : PartModule
    {
        [KSPField]
        public float minWarpPlasma = 100f;
        /// <summary>
        /// Per-second rate used for charging and discharging, and, scaled by throttle, for the
        /// drain while at warp.
        /// </summary>
        [KSPField]
        public float warpPlasmaConsumed = 5f;
        /// <summary>
        /// Total WarpPlasma the coil must take in to count as fully charged; percentCharged is
        /// warpPlasma as a share of this.
        /// </summary>
        [KSPField]
        public float warpPlasmaNeeded = 250f;
        /// <summary>
        /// Level that an in-use coil must stay above to remain charged; it is compared against
        /// percentCharged, not against plasma units.
        /// </summary>
        [KSPField]
        public double cutoffThreshold = 2f;
        /// <summary>
        /// Fraction of warp heating kept off the part; when heat is applied it is forced to its
        /// absolute value, and any value over 1 is replaced by a random one between 0 and 1.
        /// </summary>
        [KSPField]
        public float coilEfficiency = 0.5f;
        /// <summary>
        /// Warp rating of this coil; an active generator's maxWarp divided by this gives the
        /// heating multiplier, so a generator rated above the coil heats it faster.
        /// </summary>
        [KSPField]
        public double maxWarp = 1f;

        [KSPField(isPersistant = true)]
        private double warpPlasma = 0f;
        private int warpPlasmaID = PartResourceLibrary.Instance.GetDefinition("WarpPlasma").id;
        private double warpPlasmaAmnt;
        private double warpPlasmaMaxAmnt;
        protected bool chargeWarpCoils = false;
        private int deutID = PartResourceLibrary.Instance.GetDefinition("LqdDeuterium").id;

        /// <summary>
        /// The warp generator reads this when it counts charged coils, so it decides whether the
        /// drive can report Ready.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool coilCharged = false;
        protected bool dischargeCoils = false;
        [KSPField(groupName = "CoilPAW", groupDisplayName = "Warp Coil Operation", guiName = "Charge Status", isPersistant = true, guiActiveEditor = false, guiActive = true)]
        public string chargeStatus = "Not Charging";
        [KSPField(groupName = "CoilPAW", guiName = "Charge Percentage", isPersistant = true, guiActiveEditor = false, guiActive = true)]
        public float percentCharged = 0f;
        private float glowLevel;
        private float throttle;
        private Vessel ship;

        /// <summary>
        /// Only raises the request flag; FixedUpdate checks for a warp core and does the charging
        /// over later ticks.
        /// </summary>
        [KSPEvent(groupName = "CoilPAW", guiActive = true, active = true, guiActiveEditor = false, guiName = "Charge Warp Coils", guiActiveUnfocused = false)]
        public void ChargeCoil()
        {
            chargeWarpCoils = true;
        }
        [KSPAction(guiName = "Charge Warp Coils", isPersistent = true)]
        public void ChargeCoilAction(KSPActionParam param)
        {
            ChargeCoil();
        }

        /// <summary>
        /// Only raises the flag; FixedUpdate lowers percentCharged step by step and clears the flag
        /// at zero.
        /// </summary>
        [KSPEvent(groupName = "CoilPAW", guiActive = true, active = true, guiActiveEditor = false, guiName = "Discharge Warp Coils", guiActiveUnfocused = false)]
        public void DischargeCoil()
        {
            dischargeCoils = true;
        }
        [KSPAction(guiName = "Discharge Warp Coils", isPersistent = true)]
        public void DischargeCoilAction(KSPActionParam param)
        {
            DischargeCoil();
        }

        /// <summary>
        /// Staging is enabled, and OnStart gives the part a liquid-engine icon grouped with others
        /// of the same module.
        /// </summary>
        public override bool IsStageable()
        {
            return true;
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            part.stagingIcon = "LIQUID_ENGINE";
            part.stackIconGrouping = StackIconGrouping.SAME_MODULE;
        }

        /// <summary>
        /// In flight, a coil saved as charged with a percentage above zero gets its glow set from
        /// percentCharged (100 percent gives full white) and coilCharged set again, so the
        /// generator counts it without a new charge.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            if (HighLogic.LoadedSceneIsFlight)
            {
                if (percentCharged > 0 && chargeStatus == "Charged")
                {
                    var savedGlowLevel = percentCharged / 100f;
                    Color tempColor = new Color(savedGlowLevel, savedGlowLevel, savedGlowLevel);
                    // Only the part's first renderer gets the emissive colour, here and in the
                    // charge and discharge steps.
                    part.GetPartRenderers().FirstOrDefault().material.SetColor("_EmissiveColor", tempColor);
                    coilCharged = true;
                }
            }
        }

        public void FixedUpdate()
        {
            if (HighLogic.LoadedSceneIsFlight)
            {
                // These follow this part's own vessel, so the part scans below run over its own
                // craft whether or not it has focus.
                throttle = vessel.ctrlState.mainThrottle;
                ship = vessel;
            }

            //charge warp coils
            if (chargeWarpCoils && HighLogic.LoadedSceneIsFlight)
            {
                //check if drive warp core installed - doesn't prevent switch to active WarpDrive, just prevents charging coils
                bool hasCore = false;
                // Any part on the vessel carrying a warp core module allows charging; without one,
                // the request is dropped with a screen message.
                for (int i = 0; i < ship.parts.Count; i++)
                {
                    var modules = ship.parts[i].Modules;
                    for (int j = 0; j < modules.Count; j++)
                    {
                        if (modules[j] is SW_ModuleWarpCore)
                        {
                            hasCore = true;
                        }
                    }
                }

                if (hasCore)
                {
                    chargeWarpCoils = true;
                }
                else
                {
                    chargeWarpCoils = false;
                    ScreenMessages.PostScreenMessage("NO WARP CORE INSTALLED - CANNOT CHARGE COILS!");
                }
            }

            // Both halves reduce to: charging requested, below 100 percent, and in flight.
            // Otherwise the else branch clears the request, so asking to charge a full coil has no
            // effect.
            if ((chargeWarpCoils && !coilCharged && percentCharged < 100f && HighLogic.LoadedSceneIsFlight) || (chargeWarpCoils && coilCharged && percentCharged < 100f && HighLogic.LoadedSceneIsFlight)) //prevent recharging full coils
            {
                if (chargeWarpCoils)
                {
                    chargeStatus = "Charging...";
                }

                vessel.GetConnectedResourceTotals(warpPlasmaID, out warpPlasmaAmnt, out warpPlasmaMaxAmnt);

                //charge coils with warp plasma
                if (warpPlasmaAmnt > 0)
                {
                    // One tick's worth: at 5 per second and a 0.02 s tick this is 0.1, so with
                    // warpPlasmaNeeded at 250 the percentage rises 0.04 per tick and a full charge
                    // takes 2500 ticks, about 50 seconds.
                    var reqPlasma = warpPlasmaConsumed * TimeWarp.fixedDeltaTime;
                    // The WarpPlasma drawn here goes into warpPlasma, and the same amount of
                    // LqdDeuterium is given back to the vessel below.
                    vessel.RequestResource(part, warpPlasmaID, reqPlasma, true);
                    //return the propellant used too
                    part.RequestResource(deutID, -reqPlasma, ResourceFlowMode.ALL_VESSEL, true);

                    warpPlasma += reqPlasma;
                    // percentCharged is recomputed from the stored amount each tick rather than
                    // accumulated on its own.
                    percentCharged = (float)warpPlasma / warpPlasmaNeeded * 100f;

                    //change texture glow as coil charges
                    glowLevel = percentCharged / 100f;
                    Color tempColor = new Color(glowLevel, glowLevel, glowLevel);
                    part.GetPartRenderers().FirstOrDefault().material.SetColor("_EmissiveColor", tempColor);
                }
                else
                {
                    // Charging halts only when the vessel's connected WarpPlasma is at zero, and
                    // the player has to request it again.
                    ScreenMessages.PostScreenMessage("NOT ENOUGH WARP PLASMA TO CHARGE COILS!");
                    chargeWarpCoils = false;
                }

                // Charging stops once the counter reaches warpPlasmaNeeded. The float steps add up
                // to a rounding error short of it, so half a step short counts as reached. Starting
                // a charge again is blocked while percentCharged is at 100 or more.
                if (warpPlasma >= warpPlasmaNeeded - warpPlasmaConsumed * TimeWarp.fixedDeltaTime / 2)
                {
                    coilCharged = true;
                    chargeWarpCoils = false;
                    chargeStatus = "Charged";
                    Debug.Log("[TrekDrive] Coil Charged.");
                }
            }
            else
            {
                // Also drops requests made outside flight.
                chargeWarpCoils = false;
            }

            //discharge warp coils to 0
            if (HighLogic.LoadedSceneIsFlight && percentCharged > 0 && dischargeCoils)
            {
                chargeStatus = "Discharging...";
                // Discharge runs at the charging rate in percentage terms: 100 × 5 × 0.02 / 250 =
                // 0.04 points per tick. warpPlasma is left as it is until the percentage reaches
                // zero.
                float dischargeVal = 100f * warpPlasmaConsumed * TimeWarp.fixedDeltaTime / warpPlasmaNeeded;
                percentCharged = Math.Max(percentCharged - dischargeVal, 0f);

                //change texture glow as coil charges
                glowLevel = percentCharged / 100f;
                Color tempColor = new Color(glowLevel, glowLevel, glowLevel);
                part.GetPartRenderers().FirstOrDefault().material.SetColor("_EmissiveColor", tempColor);

                // Only at zero is the stored plasma reset and the coil marked uncharged; a partial
                // discharge leaves coilCharged set.
                if (percentCharged <= 0)
                {
                    warpPlasma = 0f;
                    dischargeCoils = false;
                    coilCharged = false;
                    chargeStatus = "Not Charged";
                    Debug.Log("[TrekDrive] Coil Discharged.");
                }
            }
            
            //get max warp value for coil efficiency calcs - only check when it's actually being used!
            double shipWarp = 0;
		    double warpMult = 1;

            bool isDriveActive = false;
            if (HighLogic.LoadedSceneIsFlight && !isDriveActive)
            {
                // Scans for a warp generator with its drive engaged, and the first one found
                // supplies shipWarp and ends the search. If none is engaged, warpMult stays 1 and
                // the heating block below is skipped.
                for (int i = 0; i < ship.parts.Count; i++)
                {
                    var modules = ship.parts[i].Modules;
                    for (int j = 0; j < modules.Count; j++)
                    {
                        if (modules[j] is SW_ModuleWarpGenerator)
                        {
                            isDriveActive = ship.parts[i].FindModulesImplementing<SW_ModuleWarpGenerator>().First().driveActive;
                            shipWarp = ship.parts[i].FindModulesImplementing<SW_ModuleWarpGenerator>().First().maxWarp;
                        }
                        if (isDriveActive)
                        {
                            break;
                        }
                    }
                    if (isDriveActive)
                    {
                        // For example, a generator maxWarp of 8 with a coil maxWarp of 4 gives 2,
                        // which doubles the heat per tick.
                        warpMult = shipWarp/maxWarp;
                        break;
                    }
                }
            }
            double partPlasmaMaxAmnt, partPlasmaAmnt;

            //heat coil if drive is ACTIVATED
            if (HighLogic.LoadedSceneIsFlight && throttle > 0 && isDriveActive && coilCharged) { //added extra condition in case player charged coil but elects to never use
                vessel.GetConnectedResourceTotals(warpPlasmaID, out warpPlasmaAmnt, out warpPlasmaMaxAmnt);
                // Draws throttle-scaled plasma from the vessel, which is 0.1 per tick at full
                // throttle with the defaults.
                vessel.RequestResource(part, warpPlasmaID, warpPlasmaConsumed * throttle * TimeWarp.fixedDeltaTime, true);
                
                //heat coils as they're propelling the craft
                coilEfficiency = Math.Abs(coilEfficiency);
                if (coilEfficiency > 1) //prevent Math.Exp from exploding also
                {
                    coilEfficiency = UnityEngine.Random.Range(0f, 1f);
                }

                // The exponent equals 3 × shipWarp × (throttle − 1), which is zero at full
                // throttle and negative below it. At full throttle with warpMult 2 and efficiency
                // 0.5 the part gains 2 per tick; at half throttle with shipWarp 8 the factor is
                // e^−12, so heating is negligible.
                part.temperature += (warpMult * 2) * (Math.Exp(3 * ((shipWarp * throttle) - shipWarp))) * (1 - coilEfficiency);

                //discharge coils as they produce warp
                part.GetConnectedResourceTotals(warpPlasmaID, ResourceFlowMode.NO_FLOW, out partPlasmaAmnt, out partPlasmaMaxAmnt, false);
                if (partPlasmaAmnt < warpPlasmaConsumed * throttle * TimeWarp.fixedDeltaTime) {
                    // Subtracts plasma units straight from the percentage: 0.1 points per tick at
                    // full throttle, so starting from 100 it passes a cutoff of 2 after about 980
                    // ticks.
                    percentCharged -= (warpPlasmaConsumed * throttle * TimeWarp.fixedDeltaTime);
                }

                
                // percentCharged keeps what is left, but warpPlasma is zeroed and coilCharged
                // cleared, so the generator stops counting this coil.
                if (percentCharged < cutoffThreshold) {
                    ScreenMessages.PostScreenMessage("NOT ENOUGH WARP PLASMA!");
                    coilCharged = false;
                    chargeStatus = "Not Charged";
                    warpPlasma = 0f;
                }
            }

        }
    }
}
