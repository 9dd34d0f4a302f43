using System;
using System.Linq;
using UnityEngine;

namespace TrekDrive
{
    /// <summary>
    /// A stock engine module reused as the drive. It moves the ship by shifting the floating
    /// origin, gated on enough charged coil parts and enough electric charge.
    /// </summary>
    public class SW_ModuleWarpGenerator : ModuleEngines
    {
        [KSPField]
        public float maxThrust = 0f; //gets overwritten by stock engine module, by design, so essentially useless
        [KSPField]
        public double maxWarp = 1.0; //max linear velocity in ly/s
        [KSPField]
        public int minNacelles = 1; //total warp coils required, needs to be int as it counts individual FTL module partmodules
        [KSPField]
        public double electricityReq = 50; //how much charge/second is required
        public int ecID = PartResourceLibrary.Instance.GetDefinition("ElectricCharge").id;

        //warp factor (no changing stock throttle/calcs) - ditch throttle stuff
        [KSPField(groupName = "GeneratorPAW", groupDisplayName = "Warp Field Generator Operation", guiName = "Ready Status", isPersistant = true, guiActiveEditor = false, guiActive = true)]
        public string driveStatus = "Not Ready";
        protected bool enoughWarpCoils = false;
        protected bool allCoilsCharged = false;
        private int numCoilsCharged = 0;
        private bool initializeDrive = true;
        public int numNacelles;

        [KSPField(groupName = "GeneratorPAW", guiName = "Engage Warp Drive", isPersistant = true, guiActive = true)]
        [UI_Toggle(disabledText = "Drive Inactive", enabledText = "Drive Engaged")]
        public bool driveActive = false;

        [KSPField(groupName = "GeneratorPAW", guiName = "Orbital Mode", isPersistant = true, guiActive = true)]
        [UI_Toggle(disabledText = "Realistic", enabledText = "Easy")]
        public bool orbitMode = true;

        [KSPField(groupName = "GeneratorPAW", isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Warp Factor Selection")]
        [UI_FloatRange(minValue = 0.25f, maxValue = 10f, stepIncrement = 0.25f)]
        public float selectedWarp = 1f;
        [KSPField(groupName = "GeneratorPAW", guiName = "Current Warp Factor", isPersistant = true, guiActiveEditor = false, guiActive = true)]
        public float currentWF = 0f;

        [KSPEvent(groupName = "GeneratorPAW", guiActive = true, active = true, guiActiveEditor = false, guiName = "Check Ready Status", guiActiveUnfocused = false)]
        public void CheckStatus()
        {
            driveStatus = "Checking...";
            // CheckCharge only adds to the counter, so it has to be cleared before each count.
            numCoilsCharged = 0;
            CheckCharge();
            UnityEngine.Debug.Log("[TrekDrive] Check Status executed.");
        }

        [KSPAction(guiName = "Check Ready Status", isPersistent = true)]
        public void CheckStatusAction(KSPActionParam param)
        {
            CheckStatus();
        }


        [KSPAction(guiName = "Toggle Warp Drive", isPersistent = true)]
        public void DriveActiveToggle(KSPActionParam param)
        {
            if (!driveActive)
            {
                driveActive = true;
                Activate();
            } else
            {
                driveActive = false;
                Shutdown();
            }
        }

        [KSPAction(guiName = "Toggle Orbit Mode", isPersistent = true)]
        public void ToggleOrbitMode(KSPActionParam param)
        {
            if (!orbitMode)
            {
                orbitMode = true;
            } else
            {
                orbitMode = false;
            }
        }

        //Enforce coil count!
        public int EnforceNacelleReq()
        {
            // The requirement has a floor of 1, so a drive always needs at least one coil part.
            if (minNacelles < 1)
            {
                minNacelles = 1;
                UnityEngine.Debug.Log("[TrekDrive] Number of Nacelles required to operate: " + minNacelles.ToString());
                return minNacelles;
            }
            else
            {
                UnityEngine.Debug.Log("[TrekDrive] Number of Nacelles required to operate: " + minNacelles.ToString());
                return minNacelles;
            }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            //disable stock activation/deactivation
            Events["Activate"].guiActive = false;
            Events["Shutdown"].guiActive = false;

            //set max value of fine control, not sure how to get it done in PartInfo so it's here
            ((UI_FloatRange)Fields["selectedWarp"].uiControlFlight).maxValue = (float)maxWarp;
        }



        public override void OnActive() //calls everytime the game loads
        {
            //helps reduce bugs from quicksaving mid-flight
            if (HighLogic.LoadedSceneIsFlight)
            {
                EnforceNacelleReq();
                SetupDrive();
            }
        }

        public override void OnLoad(ConfigNode node) //only calls once each time a vehicle is spawned flight
        {
            base.OnLoad(node);
            if (HighLogic.LoadedSceneIsFlight)
            {
                EnforceNacelleReq();
                SetupDrive();
                
                if (driveStatus == "Ready")
                {
                    UnityEngine.Debug.Log("[TrekDrive] Onload variable setup.");
                    allCoilsCharged = true;
                    // A saved "Ready" status brings back allCoilsCharged, but the drive always
                    // loads switched off.
                    driveActive = false;
                }
            }
        }

        protected void OnUnpack()
        {
            if (HighLogic.LoadedSceneIsFlight)
            {
                EnforceNacelleReq();
                SetupDrive();
                if (driveStatus == "Ready")
                {
                    UnityEngine.Debug.Log("[TrekDrive] OnUnpack variable setup.");
                    allCoilsCharged = true;
                    driveActive = false;
                }
            }
        }

        private void SetupDrive()
        {
            // Counts parts that carry a coil module, once per part, and leaves out this part.
            numNacelles = 0; //reset so reloading/unpacking don't count the same nacelle
            UnityEngine.Debug.Log("[TrekDrive] Drive Setup Started.");
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                var modules = vessel.parts[i].Modules;
                for (int j = 0; j < modules.Count; j++)
                {
                    if (modules[j] is SW_ModuleWarpCoil)
                    {
                        if (vessel.parts[i] != part)
                        {
                            numNacelles++;
                            break;
                        }
                    }
                }
            }
            if (numNacelles >= minNacelles)
            {
                enoughWarpCoils = true;
                UnityEngine.Debug.Log("[TrekDrive] Enough warp coils have been detected");
            }
            lastSelectedWarp = selectedWarp;
        }

        private bool OtherActive() {
            if (HighLogic.LoadedSceneIsEditor) {
                return false;
            }

            bool isActive = false;
            for (int i = 0; i < FlightGlobals.ActiveVessel.parts.Count; i++)
            {
                var modules = FlightGlobals.ActiveVessel.parts[i].Modules;
                for (int j = 0; j < modules.Count; j++)
                {
                    if (modules[j] is SW_ModuleWarpGenerator) {
                        if (FlightGlobals.ActiveVessel.parts[i] != part)
                        {
                            isActive = FlightGlobals.ActiveVessel.parts[i].FindModulesImplementing<SW_ModuleWarpGenerator>().First().driveActive;
                        }
                    }
                    if (isActive) {
                        return true;
                    }
                }
            }
            return false;
        }

        //check if number of charged coils reaches minimum requirement
        private void CheckCharge()
        {
            for (int i =0; i < FlightGlobals.ActiveVessel.parts.Count; i++)
            {
                var modules = FlightGlobals.ActiveVessel.parts[i].Modules;
                for (int j = 0; j < modules.Count; j++)
                {
                    if (modules[j] is SW_ModuleWarpCoil)
                    {
                        // Each coil module is counted by its own charge.
                        if (((SW_ModuleWarpCoil)modules[j]).coilCharged) {
                            numCoilsCharged++;
                        }
                    }
                }
            }
            // Ready also requires that no other generator on the active vessel is engaged.
            if (numCoilsCharged >= minNacelles && !OtherActive())
            {
                allCoilsCharged = true;
                driveStatus = "Ready";
            } else
            {
                allCoilsCharged = false;
                driveStatus = "Not Ready";
            }
        }
        
        public double orbitalSpeed; //normal orbital speed at time of switchover, used in making all calculations and calls

        public double GravityBrakes;

        private float throttle;
        private Vessel ship;
        private double ecAmnt;
        private double ecMaxAmnt;
        public float previousThrotState = 0.0f; //used to prevent excess charge drain under warp and constant ticking of CheckTime
        private bool prevTimeWarpState = false;
        private bool timeWarpEnded = false;
        private float lastSelectedWarp;

        public void FixedUpdate()
        {
            if (HighLogic.LoadedSceneIsFlight && initializeDrive)
            {
                EnforceNacelleReq();
                SetupDrive();
                initializeDrive = false;
            }

            if (HighLogic.LoadedSceneIsFlight)
            {
                throttle = FlightGlobals.ActiveVessel.ctrlState.mainThrottle;
                ship = FlightGlobals.ActiveVessel;
                vessel.GetConnectedResourceTotals(ecID, out ecAmnt, out ecMaxAmnt);

                // The stock engine state is forced to match driveActive on every tick.
                if (driveActive)
                {
                    Activate();
                }
                else
                {
                    Shutdown();
                }
                
                UpdateThrottle();
            }

            //deactivate if switching to another drive during flight
            if (HighLogic.LoadedSceneIsFlight && driveActive && !allCoilsCharged || OtherActive())
            {
                driveActive = false;
                Shutdown();
            }

            if (HighLogic.LoadedSceneIsFlight && driveActive) {
                currentWF = selectedWarp * throttle; //update warpfactor to throttle
            }

            // A zero previous throttle marks the first tick of a burn. orbitalSpeed is captured
            // once here and then reused as the base speed by Engage.
            if (HighLogic.LoadedSceneIsFlight && driveActive && previousThrotState == 0.0f)
            {
                orbitalSpeed = Vector3d.Magnitude(ship.orbit.GetRelativeVel()); //only get orbital speed at the switchover

                //drain a tiny bit to avoid breaking the game with a drive without ec but just what's needed - done for burn duration
                part.RequestResource(ecID, electricityReq * TimeWarp.fixedDeltaTime);
            }

            //shutdown drive if not enough EC
            if (HighLogic.LoadedSceneIsFlight && driveActive && ecAmnt < electricityReq)
            {
                // Orbit placement runs only if the ship was under thrust when charge ran out.
                if (throttle > 0f) {
                    Disengage();
                    previousThrotState = 0.0f;
                }
                driveActive = false;
                Shutdown();
                currentWF = 0;
                ScreenMessages.PostScreenMessage("WARP DRIVE DEACTIVATED - NOT ENOUGH ELECTRIC CHARGE!");
            }

            //make a note/block if switching timewarp modes during warp
            if (HighLogic.LoadedSceneIsFlight && driveActive && TimeWarp.CurrentRate > 1 && TimeWarp.WarpMode == TimeWarp.Modes.HIGH && previousThrotState > 0)
            {
                ScreenMessages.PostScreenMessage("WARP DRIVE DISENGAGED UNDER NON-PHYSICAL TIME WARP");
                ScreenMessages.PostScreenMessage("PLEASE USE PHYSICAL TIME WARP INSTEAD.");
            }


            if (HighLogic.LoadedSceneIsFlight && driveActive && throttle > 0f)
            {
                //prevent powerup jumpscare
                if (selectedWarp > lastSelectedWarp)
                {
                    // Raising the warp factor scales the throttle down so their product stays put.
                    // For example, going from 2 to 4 at throttle 1 sets the throttle to 0.5,
                    // keeping the product at 2.
                    // The scaled throttle is used from this tick on.
                    FlightInputHandler.state.mainThrottle = throttle = (lastSelectedWarp / selectedWarp) * throttle;
                }

                //launch ship, handled by throttle param
                Engage(throttle);

                //consume electricity at requested rate
                vessel.RequestResource(part, ecID, electricityReq * (1f + throttle) * TimeWarp.fixedDeltaTime, true);

                if (allCoilsCharged)
                {
                    // Charge is checked again on every thrusting tick, so discharged coils stop
                    // the drive below.
                    numCoilsCharged = 0;
                    CheckCharge();
                }

                //auto-shutdown as coils discharge
                if (!allCoilsCharged && throttle > 0f)
                {
                    Disengage();
                    driveActive = false;
                    Shutdown();
                    currentWF = 0;
                    ScreenMessages.PostScreenMessage("WARP COILS DISCHARGED - CANNOT GO TO WARP!");
                }

                // Keeping the last non-zero throttle is what lets the block below detect the
                // throttle returning to zero; a drive that shut itself down above keeps 0, as it
                // has already dropped out.
                previousThrotState = driveActive ? throttle : 0.0f; //used to drain the coil
            }


            //Disengage
            if (throttle == 0f && previousThrotState > 0f && !prevTimeWarpState)
            {
                Disengage();
                previousThrotState = 0.0f;
                Debug.Log("[TrekDrive] Drive Disengaged.");
            }
            
            lastSelectedWarp = selectedWarp;
        }

        public void Engage(float throttleSetting)
        {
            // 299792458 is below int.MaxValue, so c fits in an int.
            int c = 299792458; //c in m/s
            double vfwd = orbitalSpeed; //orbitalwarp must be set to main velocity as it was passed in and used here
		    double vinc = 0.0;
            int index = TimeWarp.CurrentRateIndex;
            double physRate = 1.0;

            //physical timewarp factor check
            if (TimeWarp.WarpMode == TimeWarp.Modes.LOW) { //check for low timewarp mode
                switch(index) { //could isolate the warpspeedgain and factor that in here instead
                    case 3:
                        physRate = 10000;
                        break;
                    case 2:
                        physRate = 1000;
                        break;
                    case 1:
                        physRate = 100;
                        break;
                    case 0:
                        physRate = 1;
                        break;
                    default:
                        physRate = 1;
                        break;
                }
            }

            GravityBrake();
		
            // With warp 1, throttle 1 and GravityBrakes 0.5, the exponent is 2.75, so 0.5^2.75 ≈
            // 0.149, and about 4.46e7 m/s is added to orbitalSpeed.
            vfwd += Math.Pow((selectedWarp * throttleSetting * GravityBrakes), ((0.25*selectedWarp*throttleSetting) + 2.5))*c; //bring in the warp constant as a floating number
            
            // Physical time warp indices 1 to 3 multiply the distance per tick by 100, 1000 or
            // 10000. All other indices use 1.
            vinc = physRate * vfwd * TimeWarp.fixedDeltaTime;

            Vector3d translatespeed = ship.transform.position + transform.up * (float)vinc;

            FloatingOrigin.SetOutOfFrameOffset(translatespeed);

            if (TimeWarp.WarpMode == TimeWarp.Modes.LOW) {
                Debug.Log("[TrekDrive]: Current Physical Time Warp Rate is " + TimeWarp.CurrentRateIndex.ToString());
		    }
        }

        public void Disengage()
        {
            if (orbitMode){
                var orbitBody = ship.orbit.referenceBody;

                // The ship goes on rails before its orbit is rewritten from state vectors, and
                // comes off rails afterwards.
                ship.GoOnRails();

                Vector3d position = ship.orbit.pos.xzy;
                // The speed is sqrt(mu / r), the circular-orbit speed at the current radius,
                // directed opposite the ship's forward vector.
                Vector3d velocity = Vector3d.Normalize(-1 * ship.GetFwdVector()) * Math.Sqrt(ship.orbit.referenceBody.gravParameter / Vector3d.Magnitude(position));

                ship.orbit.UpdateFromStateVectors(position, velocity, orbitBody, HighLogic.CurrentGame.UniversalTime);
                ship.GoOffRails();
            }
        }

        public void GravityBrake() //used to reduce the warp factor occurring inside the gravity well
        {
            double schwradSurf = 0.95 * ship.mainBody.Radius;
            CelestialBody rootBody = ship.mainBody; //most gravitationally tolerable planet
            // At twice the body's radius this gives 0.95^0.9 / 2^0.9 ≈ 0.955 / 1.866 ≈ 0.51, so
            // the final brake is about 0.49. Moving farther out raises the brake factor toward 1.
            GravityBrakes = Math.Pow(schwradSurf,0.9)/Math.Pow(ship.orbit.radius, 0.9); //0.9 is a makeshift brake constant, taken arbitrarily
            // The lambda is true for every body, so this compares with the first entry of
            // FlightGlobals.Bodies.
            if (rootBody != FlightGlobals.Bodies.FirstOrDefault(x => x.referenceBody == x.referenceBody)) { //prevents excessive checks for Sun and starts arithmetic at Sun's children
               for(CelestialBody p = ship.mainBody.orbit.referenceBody; p != FlightGlobals.Bodies.FirstOrDefault(x => x.referenceBody == x.referenceBody); p = p.orbit.referenceBody) {
                    schwradSurf = 0.95 * p.Radius;
                    // Each parent body up to that first entry adds a term, using the radius of the
                    // current body's orbit around it.
                    GravityBrakes += Math.Pow(schwradSurf,0.9)/Math.Pow(rootBody.orbit.radius, 0.9); //get values for moons
                    rootBody = p;
               }
            }
            GravityBrakes = 1 - GravityBrakes; //return brake value as percentage to factor into warp calcs (lower is better)
        }

    }
}
