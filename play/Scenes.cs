using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds each scene in code as its scene file would hold it: objects are made inactive, their
/// serialized references wired as the inspector would, then activated in an order in which every
/// Awake and OnEnable finds what it needs.
/// </summary>
public static class Scenes
{
    public const string MainMenu = "MainMenu";
    public const string FreeTune = "FreeTune";

    public static void Register()
    {
        Player.RegisterScene(MainMenu, BuildMainMenu);
        Player.RegisterScene(FreeTune, BuildFreeTune);
    }

    /// <summary>Build index 0: the menu's document and controller, and the listener the volume drives.</summary>
    public static void BuildMainMenu()
    {
        var camera = Inactive("Main Camera");
        camera.AddComponent<AudioListener>();

        var menu = Inactive("MainMenu");
        var document = View(menu, "UI/MainMenu.uxml");
        Wire(menu.AddComponent<MainMenuController>(), "uiDocument", document);

        camera.SetActive(true);
        menu.SetActive(true);
    }

    /// <summary>
    /// The engine with its parts, its simulations, sound, the 3D rig, the screen's document with
    /// its five controllers, and the scenario runtime.
    /// </summary>
    public static void BuildFreeTune()
    {
        var scene = new FreeTuneScene();
        scene.BuildEngine();
        scene.BuildSound();
        scene.BuildScreen();
        scene.BuildRig();
        scene.BuildScenario();
        scene.Activate();
    }

    /// <summary>The FreeTune scene's objects, each area built inactive and wired, then activated.</summary>
    private sealed class FreeTuneScene
    {
        public GameObject EngineObject, EngineAudio, StarterAudio, DynoAudio, Ui, Camera, Rig, Scenario;
        public EngineController Controller;
        public EngineManager Manager;
        public ThermalManager Thermal;
        public TuneManager Tunes;
        public EngineSoundSynthV4 Synth;
        public StarterSoundSynth Starter;
        public DynoSoundSynth Dyno;
        public UIDocument Document;
        public EngineUIController Screen;
        public SetupPageController Setup;
        public OrbitCamera Orbit;
        public readonly Parts Parts = new Parts();

        public void BuildEngine()
        {
            EngineObject = Inactive("Engine");
            // The controller comes first, as in the scene file: the manager's first rebuild then
            // reaches its subscriber and builds the drivetrain, thermal model and damage too.
            Controller = EngineObject.AddComponent<EngineController>();
            Manager = EngineObject.AddComponent<EngineManager>();
            Thermal = EngineObject.AddComponent<ThermalManager>();
            EngineObject.AddComponent<DamageSimulation>();
            Tunes = EngineObject.AddComponent<TuneManager>();
            Controller.engineManager = Manager;
            Manager.runtimeConfig = ScriptableObject.CreateInstance<EngineConfig>();
            Thermal.thermalProfile = ScriptableObject.CreateInstance<EngineThermalProfile>();
            Parts.Fit(Manager);
            Wire(Tunes, "engineManager", Manager);
            Wire(Tunes, "engineController", Controller);
        }

        public void BuildSound()
        {
            EngineAudio = Inactive("EngineAudio");
            Synth = EngineAudio.AddComponent<EngineSoundSynthV4>();
            Synth.engine = Controller;
            Synth.engineManager = Manager;
            StarterAudio = Inactive("StarterAudio");
            Starter = StarterAudio.AddComponent<StarterSoundSynth>();
            DynoAudio = Inactive("DynoAudio");
            Dyno = DynoAudio.AddComponent<DynoSoundSynth>();
            Dyno.engine = Controller;
        }

        public void BuildScreen()
        {
            Camera = Inactive("Main Camera");
            Camera.AddComponent<Camera>();
            Camera.AddComponent<AudioListener>();
            Orbit = Camera.AddComponent<OrbitCamera>();
            Camera.transform.position = new Vector3(0f, 1f, -2.5f);

            Ui = Inactive("UI");
            Document = View(Ui, "UI/FreeTune.uxml");
            Screen = Ui.AddComponent<EngineUIController>();
            var options = Ui.AddComponent<OptionsPageController>();
            var saveLoad = Ui.AddComponent<SaveLoadPageController>();
            Setup = Ui.AddComponent<SetupPageController>();
            var devMode = Ui.AddComponent<DevModeController>();
            Ui.AddComponent<ComponentLoader>();
            Parts.Stock(Setup);

            Wire(Tunes, "setupPage", Setup);
            Wire(Screen, "engineController", Controller);
            Wire(Screen, "uiDocument", Document);
            Wire(Screen, "optionsPageController", options);
            Wire(Screen, "saveLoadPageController", saveLoad);
            Wire(Screen, "orbitCamera", Orbit);
            Wire(options, "uiDocument", Document);
            Wire(options, "engineSound", Synth);
            Wire(options, "dynoSound", Dyno);
            Wire(options, "starterSound", Starter);
            Wire(options, "thermalManager", Thermal);
            Wire(saveLoad, "uiDocument", Document);
            Wire(saveLoad, "tuneManager", Tunes);
            Wire(Setup, "engineManager", Manager);
            Wire(Setup, "uiDocument", Document);
            Wire(Setup, "tuneManager", Tunes);
            Wire(devMode, "engineController", Controller);
            Wire(devMode, "uiController", Screen);
            Wire(devMode, "uiDocument", Document);
        }

        /// <summary>The engine's 3D rig: visuals, damage effects, exhaust, mounts and spinning parts.</summary>
        public void BuildRig()
        {
        }

        /// <summary>The scenario runtime, added after the objects it looks up.</summary>
        public void BuildScenario()
        {
        }

        /// <summary>Activation in an order in which every Awake and OnEnable finds what it needs.</summary>
        public void Activate()
        {
            EngineObject.SetActive(true);
            EngineAudio.SetActive(true);
            StarterAudio.SetActive(true);
            DynoAudio.SetActive(true);
            Camera.SetActive(true);
            Rig?.SetActive(true);
            Ui.SetActive(true);
            Scenario?.SetActive(true);
        }
    }

    /// <summary>
    /// The parts the scene holds: the engine's own default parts (code defaults), and a turbo as
    /// the one forced-induction choice beside "None".
    /// </summary>
    private sealed class Parts
    {
        public readonly EngineBase Block = Part<EngineBase>("Stock I4 Block");
        public readonly Crankshaft Crankshaft = Part<Crankshaft>("Stock Crankshaft");
        public readonly Pistons Pistons = Part<Pistons>("Stock Pistons");
        public readonly ConnectingRods Rods = Part<ConnectingRods>("Stock Rods");
        public readonly CylinderHead Head = Part<CylinderHead>("Stock Head");
        public readonly Camshaft Camshaft = Part<Camshaft>("Stock Camshaft");
        public readonly IntakeManifold Intake = Part<IntakeManifold>("Stock Intake");
        public readonly ExhaustHeader Exhaust = Part<ExhaustHeader>("Stock Header");
        public readonly FuelInjector Injector = Part<FuelInjector>("Stock Injectors");
        public readonly ForcedInduction Turbo = Part<ForcedInduction>("Turbo Kit");
        public readonly Flywheel Flywheel = Part<Flywheel>("Stock Flywheel");
        public readonly Clutch Clutch = Part<Clutch>("Stock Clutch");
        public readonly Gearbox Gearbox = Part<Gearbox>("Stock Gearbox");
        public readonly EngineMounts Mounts = Part<EngineMounts>("Stock Mounts");
        public readonly Battery Battery = Part<Battery>("Stock Battery");

        public Parts()
        {
            Turbo.forcedInductionType = ForcedInduction.ForcedInductionType.Turbocharger;
        }

        public void Fit(EngineManager manager)
        {
            manager.engineBase = Block;
            manager.crankshaft = Crankshaft;
            manager.pistons = Pistons;
            manager.connectingRods = Rods;
            manager.cylinderHead = Head;
            manager.camshaft = Camshaft;
            manager.intakeManifold = Intake;
            manager.exhaustHeader = Exhaust;
            manager.fuelInjector = Injector;
            manager.flywheel = Flywheel;
            manager.clutch = Clutch;
            manager.gearbox = Gearbox;
            manager.engineMounts = Mounts;
            manager.battery = Battery;
        }

        /// <summary>The setup page's parts library, as its lists are filled in the inspector.</summary>
        public void Stock(SetupPageController setup)
        {
            setup.availableEngineBases.Add(Block);
            setup.availableCrankshafts.Add(Crankshaft);
            setup.availablePistons.Add(Pistons);
            setup.availableConnectingRods.Add(Rods);
            setup.availableCylinderHeads.Add(Head);
            setup.availableCamshafts.Add(Camshaft);
            setup.availableIntakeManifolds.Add(Intake);
            setup.availableExhaustHeaders.Add(Exhaust);
            setup.availableFuelInjectors.Add(Injector);
            setup.availableForcedInduction.Add(Turbo);
            setup.availableEngineMounts.Add(Mounts);
            setup.availableFlywheels.Add(Flywheel);
            setup.availableClutches.Add(Clutch);
            setup.availableGearboxes.Add(Gearbox);
        }

        private static T Part<T>(string name) where T : EngineComponent
        {
            var part = ScriptableObject.CreateInstance<T>();
            part.componentName = name;
            part.name = name;
            return part;
        }
    }

    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static UIDocument View(GameObject host, string uxml)
    {
        var document = host.AddComponent<UIDocument>();
        document.visualTreeAsset = VisualTreeAsset.FromFile(uxml);
        return document;
    }

    /// <summary>Sets a serialized field (public or private), as the inspector would.</summary>
    public static void Wire(object target, string field, object value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null) continue;
            info.SetValue(target, value);
            return;
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
