/*
 * Runs a warp core that, while toggled on, burns antimatter and liquid deuterium to produce
 * WarpPlasma and electric charge for the vessel, and plays a looping hum. The coil module refuses
 * to charge unless a part with this module is on the vessel, and it draws the WarpPlasma made
 * here. OnStart creates the audio source in flight, and FixedUpdate then plays or stops it.
 */
using UnityEngine;

namespace TrekDrive
{
    public class SW_ModuleWarpCore : PartModule
    {
        /// <summary>
        /// Serves both as the minimum stock needed to run and as the per-second burn rate;
        /// minMatter plays the same two roles for deuterium.
        /// </summary>
        [KSPField]
        public float minAntiMatter = 0.05f; //for the truly efficient, or negative matter engines, do 0
        [KSPField]
        public float minMatter = 0.05f; //ibid
        [KSPField]
        public float warpPlasmaProdRate = 10f;
        [KSPField]
        public float ecProdRate = 100f;
        [KSPField]
        public string ambientSoundPath = "TrekDrive/Sounds/tng_engine_hum";

        /// <summary>
        /// Persisted, so a core left running resumes production and sound after loading.
        /// </summary>
        [KSPField(groupName = "CorePAW", groupDisplayName = "Warp Core Operation", guiName = "Warp Core Status", isPersistant =true, guiActive = true)]
        [UI_Toggle(disabledText = "Inactive", enabledText = "Active")]
        protected bool activateWarpCore = false;

        /// <summary>
        /// True while the hum is not playing, so FixedUpdate calls Play and Stop once per switch
        /// rather than on every tick.
        /// </summary>
        bool playSound = true;
        private AudioSource engineHum;
        public int antiMatID = PartResourceLibrary.Instance.GetDefinition("Antimatter").id;
        public int matterID = PartResourceLibrary.Instance.GetDefinition("LqdDeuterium").id;
        public int warpPlasID = PartResourceLibrary.Instance.GetDefinition("WarpPlasma").id;
        public int ecID = PartResourceLibrary.Instance.GetDefinition("ElectricCharge").id;

        private double antiMatAmnt;
        private double antiMatMaxAmnt;
        private double matterAmnt;
        private double matterMaxAmnt;
        private double warpPlasmaAmnt;
        private double warpPlasmaMaxAmnt;
        private double ecAmnt;
        private double ecMaxAmnt;

        /// <summary>
        /// Flips the same persisted field that the toggle in the part's menu drives.
        /// </summary>
        [KSPAction(guiName = "Toggle Warp Core", isPersistent = true)]
        public void ToggleWarpCore(KSPActionParam param)
        {
            if (!activateWarpCore)
            {
                activateWarpCore = true;
            } else
            {
                activateWarpCore = false;
            }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (HighLogic.LoadedSceneIsFlight)
            {
                // The source is created only in flight; spatialBlend 1 makes the hum fully 3D,
                // fading linearly with distance.
                engineHum = part.gameObject.AddComponent<AudioSource>();
                engineHum.clip = GameDatabase.Instance.GetAudioClip(ambientSoundPath);
                engineHum.volume = GameSettings.SHIP_VOLUME;
                engineHum.panStereo = 0;
                engineHum.rolloffMode = AudioRolloffMode.Linear;
                engineHum.loop = true;
                engineHum.spatialBlend = 1.0f;
            }
        }

        public void FixedUpdate()
        {
            if (activateWarpCore)
            {
                vessel.GetConnectedResourceTotals(antiMatID, out antiMatAmnt, out antiMatMaxAmnt);
                vessel.GetConnectedResourceTotals(matterID, out matterAmnt, out matterMaxAmnt);
                vessel.GetConnectedResourceTotals(warpPlasID, out warpPlasmaAmnt, out warpPlasmaMaxAmnt);
                vessel.GetConnectedResourceTotals(ecID, out ecAmnt, out ecMaxAmnt);
                
                //check states of tanks, if full then comsume otherwise don't
                if (antiMatAmnt > minAntiMatter && matterAmnt > minMatter && (warpPlasmaAmnt < warpPlasmaMaxAmnt || ecAmnt < ecMaxAmnt)) {

                    //consume resources if any are not full or we're using less of the biggest resource than we need to
                    part.RequestResource(antiMatID, minAntiMatter * 1d * TimeWarp.fixedDeltaTime);
                    part.RequestResource(matterID, minMatter * 1d * TimeWarp.fixedDeltaTime);

                    //produce warpPlasma
                    vessel.RequestResource(part, warpPlasID, -warpPlasmaProdRate * TimeWarp.fixedDeltaTime, false);

                    //produce EC
                    vessel.RequestResource(part, ecID, -ecProdRate * TimeWarp.fixedDeltaTime, true);

                }

                if (playSound)
                {
                    engineHum.Play();
                    playSound = false;
                }

            }
            else
            {
                if (!playSound)
                {
                    engineHum.Stop();
                    playSound = true;
                }
            }
        }
    }
}
