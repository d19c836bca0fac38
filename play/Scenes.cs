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
        var engineObject = Inactive("Engine");
        // The controller comes first, as in the scene file: the manager's first rebuild then
        // reaches its subscriber and builds the drivetrain, thermal model and damage too.
        var controller = engineObject.AddComponent<EngineController>();
        var manager = engineObject.AddComponent<EngineManager>();
        var thermal = engineObject.AddComponent<ThermalManager>();
        engineObject.AddComponent<DamageSimulation>();
        var tunes = engineObject.AddComponent<TuneManager>();
        controller.engineManager = manager;
        manager.runtimeConfig = ScriptableObject.CreateInstance<EngineConfig>();
        thermal.thermalProfile = ScriptableObject.CreateInstance<EngineThermalProfile>();
        var parts = new Parts();
        parts.Fit(manager);

        var engineAudio = Inactive("EngineAudio");
        var synth = engineAudio.AddComponent<EngineSoundSynthV4>();
        synth.engine = controller;
        synth.engineManager = manager;
        var starterAudio = Inactive("StarterAudio");
        var starter = starterAudio.AddComponent<StarterSoundSynth>();
        var dynoAudio = Inactive("DynoAudio");
        var dyno = dynoAudio.AddComponent<DynoSoundSynth>();
        dyno.engine = controller;

        var ui = Inactive("UI");
        var document = View(ui, "UI/FreeTune.uxml");
        var screen = ui.AddComponent<EngineUIController>();
        var options = ui.AddComponent<OptionsPageController>();
        var saveLoad = ui.AddComponent<SaveLoadPageController>();
        var setup = ui.AddComponent<SetupPageController>();
        var devMode = ui.AddComponent<DevModeController>();
        ui.AddComponent<ComponentLoader>();
        parts.Stock(setup);

        var camera = Inactive("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        var orbit = camera.AddComponent<OrbitCamera>();
        camera.transform.position = new Vector3(0f, 1f, -2.5f);

        Wire(tunes, "engineManager", manager);
        Wire(tunes, "engineController", controller);
        Wire(tunes, "setupPage", setup);
        Wire(screen, "engineController", controller);
        Wire(screen, "uiDocument", document);
        Wire(screen, "optionsPageController", options);
        Wire(screen, "saveLoadPageController", saveLoad);
        Wire(screen, "orbitCamera", orbit);
        Wire(options, "uiDocument", document);
        Wire(options, "engineSound", synth);
        Wire(options, "dynoSound", dyno);
        Wire(options, "starterSound", starter);
        Wire(options, "thermalManager", thermal);
        Wire(saveLoad, "uiDocument", document);
        Wire(saveLoad, "tuneManager", tunes);
        Wire(setup, "engineManager", manager);
        Wire(setup, "uiDocument", document);
        Wire(setup, "tuneManager", tunes);
        Wire(devMode, "engineController", controller);
        Wire(devMode, "uiController", screen);
        Wire(devMode, "uiDocument", document);

        engineObject.SetActive(true);
        engineAudio.SetActive(true);
        starterAudio.SetActive(true);
        dynoAudio.SetActive(true);
        camera.SetActive(true);
        ui.SetActive(true);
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
