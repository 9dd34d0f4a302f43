// The start: plays the host game's part for one ship and reads the player's commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TrekDrive.Example
{
    /// <summary>
    /// Builds a sun, a planet and a moon and puts one ship in orbit round the planet, sets the
    /// flight scene's static globals for it, and moves its modules with text commands. Each new
    /// Flight overwrites those statics, so they describe only the latest one.
    /// </summary>
    public class Flight
    {
        public Vessel ship;
        public CelestialBody moon;
        /// <summary>
        /// When false, Build leaves out the warp core part, so the ship has only the two coils and
        /// the generator.
        /// </summary>
        private readonly bool withCore;

        public Flight(bool withCore = true)
        {
            this.withCore = withCore;
            HighLogic.LoadedSceneIsFlight = true;
            HighLogic.CurrentGame = new Game();
            TimeWarp.WarpMode = TimeWarp.Modes.HIGH;
            TimeWarp.CurrentRateIndex = 0;
            // Build gives this same object to the ship as its ctrlState, so it has to be set
            // before Build. The throttle command writes here and so reaches the ship.
            FlightInputHandler.state = new FlightCtrlState();
            FloatingOrigin.distanceShifted = 0;
            var sun = new CelestialBody { Radius = 3e8, gravParameter = 1e18 };
            // Body puts each child on a circular orbit, speed sqrt(mu/d): the planet at 1.5e10 m
            // from the sun moves at sqrt(1e18/1.5e10) ≈ 8165 m/s, and the moon at 1.2e7 m from the
            // planet at sqrt(3.5316e12/1.2e7) ≈ 542.5 m/s.
            var planet = Body(600000, 3.5316e12, sun, 1.5e10);
            moon = Body(200000, 6e10, planet, 1.2e7);
            FlightGlobals.Bodies = new List<CelestialBody> { sun, planet, moon };
            // The ship is 700000 m from the planet's centre, 100 km above its 600000 m radius,
            // moving at 2500 m/s.
            Build(Orbit(planet, 700000, 2500));
            Start();
        }

        /// <summary>
        /// Flattens in part order, then in module order within each part, and is evaluated afresh
        /// on each use, so parts added later appear in it.
        /// </summary>
        public IEnumerable<PartModule> Modules => ship.parts.SelectMany(p => p.Modules);

        public List<T> ModulesOf<T>() where T : class
        {
            return ship.parts.SelectMany(p => p.FindModulesImplementing<T>()).ToList();
        }

        /// <summary>
        /// The index counts across all parts in part order, so Module&lt;SW_ModuleWarpCoil&gt;(1)
        /// is the second coil part; an index past the end throws ArgumentOutOfRangeException.
        /// </summary>
        public T Module<T>(int index = 0) where T : class
        {
            return ModulesOf<T>()[index];
        }

        public static Orbit Orbit(CelestialBody body, double radius, double speed)
        {
            var orbit = new Orbit();
            // The position lies on +x and the velocity on +y, so the velocity is at right angles
            // to the radius.
            orbit.UpdateFromStateVectors(new Vector3d(radius, 0, 0), new Vector3d(0, speed, 0), body, 0);
            return orbit;
        }

        private static CelestialBody Body(double radius, double gravParameter, CelestialBody parent, double distance)
        {
            var orbit = Orbit(parent, distance, Math.Sqrt(parent.gravParameter / distance));
            return new CelestialBody { Radius = radius, gravParameter = gravParameter, orbit = orbit };
        }

        private void Build(Orbit orbit)
        {
            // Parts go in this order: core if any, two coils, generator. That order fixes Tick's
            // FixedUpdate order, Module indices and the part numbers that Status prints.
            ship = new Vessel { orbit = orbit, ctrlState = FlightInputHandler.state };
            if (withCore)
            {
                var core = AddPart(new SW_ModuleWarpCore());
                // Each resource name needs a RESOURCE_DEFINITION under GameData, since the
                // PartResource constructor reads the id of the definition it finds.
                core.Resources.Add(new PartResource("Antimatter", 10, 10));
                core.Resources.Add(new PartResource("LqdDeuterium", 10, 10));
                core.Resources.Add(new PartResource("WarpPlasma", 0, 500));
                core.Resources.Add(new PartResource("ElectricCharge", 100, 1000));
            }
            AddPart(new SW_ModuleWarpCoil());
            AddPart(new SW_ModuleWarpCoil());
            AddPart(new SW_ModuleWarpGenerator());
            // The parts are all added before the ship becomes the active vessel, and Start runs
            // only after that.
            FlightGlobals.ActiveVessel = ship;
        }

        /// <summary>
        /// A part added after construction is not started: OnStart and OnActive run only from the
        /// constructor and from Reload.
        /// </summary>
        public Part AddPart(PartModule module)
        {
            var part = new Part { vessel = ship };
            part.AddModule(module);
            ship.parts.Add(part);
            return part;
        }

        private void Start()
        {
            // Every module's OnStart runs before any module's OnActive, so OnActive finds all the
            // other modules already started.
            foreach (var module in Modules)
            {
                module.OnStart(PartModule.StartState.Orbital);
            }
            foreach (var module in Modules)
            {
                module.OnActive();
            }
        }

        private void Reload()
        {
            // As on a quickload: save the modules and the resources, build the ship afresh on the
            // same orbit, load the saved values into it and start it again.
            var nodes = Modules.Select(module =>
            {
                // Save writes only the isPersistant fields, so any other field comes back at its
                // default after the reload.
                var node = new ConfigNode();
                module.Save(node);
                return node;
            }).ToList();
            // The amounts are in part-then-resource order, and the Zip below pairs them by
            // position. This holds because Build makes the same parts and resources in the same
            // order with the same withCore.
            var amounts = ship.parts.SelectMany(p => p.Resources).Select(r => r.amount).ToList();
            // Build replaces ship but keeps the old orbit object. UniversalTime and the other
            // statics are not reset.
            Build(ship.orbit);
            foreach (var (resource, amount) in ship.parts.SelectMany(p => p.Resources).Zip(amounts))
            {
                resource.amount = amount;
            }
            foreach (var (module, node) in Modules.Zip(nodes))
            {
                // Load sets the persistent fields and then calls OnLoad, so both run before
                // Start's OnStart.
                module.Load(node);
            }
            Start();
        }

        public void Run(string line)
        {
            // Words are split on spaces only. An empty or blank line gives null and does nothing.
            // A command that needs a number and lacks one throws IndexOutOfRangeException, and a
            // word that is not a number throws FormatException.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "run":
                    // Each tick advances UniversalTime by fixedDeltaTime, 0.02 s, so "run 1250" is
                    // 25 s of game time. A count of 0 or less runs nothing.
                    for (int i = int.Parse(words[1]); i > 0; i--)
                    {
                        Tick();
                    }
                    break;
                case "core":
                    // Act calls methods marked KSPAction, as an action group would, while charge
                    // and discharge click KSPEvent buttons.
                    Act(Module<SW_ModuleWarpCore>(), "Toggle Warp Core");
                    break;
                case "charge":
                    // With no number every coil is clicked; "charge 2" clicks only the second
                    // coil.
                    Coils(words).ForEach(coil => Click(coil, "Charge Warp Coils"));
                    break;
                case "discharge":
                    Coils(words).ForEach(coil => Click(coil, "Discharge Warp Coils"));
                    break;
                case "check":
                    Act(Module<SW_ModuleWarpGenerator>(), "Check Ready Status");
                    break;
                case "drive":
                    Act(Module<SW_ModuleWarpGenerator>(), "Toggle Warp Drive");
                    break;
                case "orbitmode":
                    Act(Module<SW_ModuleWarpGenerator>(), "Toggle Orbit Mode");
                    break;
                case "warp":
                    // Like the game's slider, it keeps the value between its minValue and maxValue.
                    var slider = Module<SW_ModuleWarpGenerator>().Fields.Find(f => f.guiName == "Warp Factor Selection");
                    var range = (UI_FloatRange)slider.uiControlFlight;
                    slider.value = Math.Min(Math.Max(Number(words[1]), range.minValue), range.maxValue);
                    break;
                case "throttle":
                    FlightInputHandler.state.mainThrottle = Number(words[1]);
                    break;
                case "timewarp":
                    // This command itself changes only WarpMode and CurrentRateIndex; Tick still
                    // steps by fixedDeltaTime.
                    TimeWarp.WarpMode = TimeWarp.Modes.LOW;
                    TimeWarp.CurrentRateIndex = int.Parse(words[1]);
                    break;
                case "reload":
                    Reload();
                    break;
                case "status":
                    Status();
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }
        }

        private void Tick()
        {
            // Unity calls FixedUpdate by name on every module that has one, in part order.
            foreach (var module in Modules.ToList())
            {
                // A module that has no FixedUpdate gives null here and is skipped.
                module.GetType().GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(module, null);
            }
            // Time advances only after every module has run, so all modules in one tick see the
            // same UniversalTime.
            HighLogic.CurrentGame.UniversalTime += TimeWarp.fixedDeltaTime;
        }

        private List<SW_ModuleWarpCoil> Coils(string[] words)
        {
            // Coil K is the K-th coil part, counted from 1.
            var coils = ModulesOf<SW_ModuleWarpCoil>();
            // "charge 0" or a number past the coil count throws ArgumentOutOfRangeException.
            return words.Length > 1 ? new List<SW_ModuleWarpCoil> { coils[int.Parse(words[1]) - 1] } : coils;
        }

        private static void Click(PartModule module, string guiName)
        {
            // guiActive is not checked, so this clicks a button even while the right-click window
            // would hide it. If no event has that guiName, Find gives null and Invoke throws
            // NullReferenceException.
            module.Events.Find(e => e.guiName == guiName).Invoke();
        }

        private static void Act(PartModule module, string guiName)
        {
            // Takes the first public method whose KSPAction has this guiName and passes it a new
            // KSPActionParam. First throws InvalidOperationException if there is none.
            var action = module.GetType().GetMethods().First(m => m.GetCustomAttribute<KSPAction>()?.guiName == guiName);
            action.Invoke(module, new object[] { new KSPActionParam() });
        }

        private void Status()
        {
            // Part numbers count every part from 1, core included, so with a core, part 2 is coil
            // 1.
            for (int i = 0; i < ship.parts.Count; i++)
            {
                var part = ship.parts[i];
                var resources = part.Resources.Select(r => r.resourceName + " " + Show(r.amount) + "/" + Show(r.maxAmount));
                Console.WriteLine("part " + (i + 1) + ": " + string.Join(", ", resources.Append("temperature " + Show(part.temperature) + " K")));
                foreach (var module in part.Modules)
                {
                    // Lists what the game's right-click window shows: the guiActive fields as name
                    // = value and the guiActive events as [button].
                    var window = module.Fields.Where(f => f.guiActive).Select(f => f.guiName + " = " + Show(f.value))
                        .Concat(module.Events.Where(e => e.guiActive).Select(e => "[" + e.guiName + "]")).ToList();
                    if (module.IsStageable())
                    {
                        window.Add("staging icon " + part.stagingIcon);
                    }
                    if (module is SW_ModuleWarpCoil)
                    {
                        // The glow is the red channel of the emissive colour on the part's one
                        // renderer. It reads 0 until something sets that colour.
                        window.Add("glow " + Show(part.GetPartRenderers().First().material.GetColor("_EmissiveColor").r));
                    }
                    if (module is SW_ModuleWarpCore)
                    {
                        window.Add("hum playing " + part.gameObject.GetComponent<AudioSource>().isPlaying);
                    }
                    Console.WriteLine("  " + module.GetType().Name + ": " + string.Join("; ", window));
                }
            }
            // distanceShifted is the sum of every floating-origin offset so far, so it measures
            // how far the ship has been moved outside its orbit.
            Console.WriteLine("ship: orbital speed " + Show(ship.orbit.vel.magnitude) + " m/s, radius " + Show(ship.orbit.radius) + " m, floating origin shifted " + Show(FloatingOrigin.distanceShifted) + " m");
        }

        private static float Number(string word)
        {
            // Invariant culture makes "0.5" parse the same way whatever the machine's locale.
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        private static string Show(object value)
        {
            // Numbers keep up to three decimals with trailing zeros dropped: 8.6499 prints as
            // "8.65" and 100 as "100". Other values print through ToString.
            return value is IFormattable number ? number.ToString("0.###", CultureInfo.InvariantCulture) : value.ToString();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var flight = new Flight();
            string line;
            // Reads until the input ends or a line that trims to "quit", echoing each line after
            // "> " before running it.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                flight.Run(line);
            }
        }
    }
}
