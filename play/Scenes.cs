/*
 * Registers two scene builders with Player and, when one runs, builds that scene in code. Each
 * object is created inactive by Inactive and gets its components. References are then set either
 * directly on public fields or by name through Wire, which finds the field with reflection. The
 * FreeTune scene is put together by a FreeTuneScene instance whose Build steps keep what they make
 * in its fields for the later steps. A single Parts instance creates the part assets, fits them to
 * the engine manager and fills the setup page's lists with those same instances. Activate then
 * enables the objects in a fixed order.
 */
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
    /// <summary>
    /// The keys under which Register files each builder with Player.
    /// </summary>
    public const string MainMenu = "MainMenu";
    public const string FreeTune = "FreeTune";

    /// <summary>
    /// Start.Main calls this before Player.Run. It only files the builders, so no object exists
    /// until a scene is built.
    /// </summary>
    public static void Register()
    {
        Player.RegisterScene(MainMenu, BuildMainMenu);
        Player.RegisterScene(FreeTune, BuildFreeTune);
    }

    /// <summary>Build index 0: the menu's document and controller, and the listener the volume drives.</summary>
    public static void BuildMainMenu()
    {
        // Both objects stay inactive until the end, so the controller wakes with uiDocument
        // already set.
        var camera = Inactive("Main Camera");
        camera.AddComponent<AudioListener>();

        var menu = Inactive("MainMenu");
        var document = View(menu, "UI/MainMenu.uxml");
        // Wire sets the field by name, whether it is public or private.
        Wire(menu.AddComponent<MainMenuController>(), "uiDocument", document);

        // Activation comes after all wiring, with the camera and its listener before the menu.
        camera.SetActive(true);
        menu.SetActive(true);
    }

    /// <summary>
    /// The engine with its parts, its simulations, sound, the 3D rig, the screen's document with
    /// its five controllers, and the scenario runtime.
    /// </summary>
    public static void BuildFreeTune()
    {
        // The order of these calls matters because later steps read fields that earlier ones fill.
        // BuildSound and BuildScreen read Controller, Manager, Thermal and Tunes from BuildEngine.
        // BuildRig reads Orbit from BuildScreen and EngineObject from BuildEngine. BuildScenario
        // reads Screen and Setup. Reordering the calls leaves those fields null.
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
        /// <summary>
        /// Filled by the Build steps. Activate enables every object here, and only Rig and Scenario
        /// are allowed to be null.
        /// </summary>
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
        /// <summary>
        /// Created with the scene, so the part assets already exist when BuildEngine fits them and
        /// BuildScreen lists them. Both steps get the same instances.
        /// </summary>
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
            // TuneManager gets its manager and controller here, and its setup page later in
            // BuildScreen, where the page is created.
            Tunes = EngineObject.AddComponent<TuneManager>();
            Controller.engineManager = Manager;
            // Each build creates fresh, default-valued config and thermal profile assets, so
            // nothing carries over from an earlier run of this scene.
            Manager.runtimeConfig = ScriptableObject.CreateInstance<EngineConfig>();
            Thermal.thermalProfile = ScriptableObject.CreateInstance<EngineThermalProfile>();
            // Public fields are assigned directly. TuneManager's fields are set by name through
            // Wire.
            Parts.Fit(Manager);
            Wire(Tunes, "engineManager", Manager);
            Wire(Tunes, "engineController", Controller);
        }

        public void BuildSound()
        {
            // Each synth sits on its own inactive object. The starter synth gets no references
            // here, while the engine and dyno synths read the controller from BuildEngine.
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
            // Placed 2.5 m behind and 1 m above the origin, which is where BuildRig creates the
            // rig's root.
            Camera = Inactive("Main Camera");
            Camera.AddComponent<Camera>();
            Camera.AddComponent<AudioListener>();
            Orbit = Camera.AddComponent<OrbitCamera>();
            Camera.transform.position = new Vector3(0f, 1f, -2.5f);

            Ui = Inactive("UI");
            Document = View(Ui, "UI/FreeTune.uxml");
            // The document's panel asset, which the UI-scale option scales.
            Document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            // The panel is laid out for 1920×1080 and scaled to the actual screen size.
            Document.panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            Document.panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            // All five controllers and the component loader share the UI object and one document.
            // Screen and Setup are kept in fields because BuildScenario wires them, while the
            // others stay local.
            Screen = Ui.AddComponent<EngineUIController>();
            var options = Ui.AddComponent<OptionsPageController>();
            var saveLoad = Ui.AddComponent<SaveLoadPageController>();
            Setup = Ui.AddComponent<SetupPageController>();
            var devMode = Ui.AddComponent<DevModeController>();
            Ui.AddComponent<ComponentLoader>();
            // Fills the setup page's part lists before any wiring or activation, using the same
            // assets Fit put on the manager.
            Parts.Stock(Setup);

            Wire(Tunes, "setupPage", Setup);
            // Field names are plain strings, so a misspelt name shows up only when Wire throws
            // MissingFieldException during the build.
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
            // All five rig components are added before any reference is set, because they point at
            // one another, for example mounts to visuals and smoke to damage.
            Rig = Inactive("EngineParent");
            var visuals = Rig.AddComponent<EngineVisualManager>();
            var damage = Rig.AddComponent<DamageVisualManager>();
            var mounts = Rig.AddComponent<EngineMountDriver>();
            var spinners = Rig.AddComponent<SpinningPartDriver>();
            var smoke = Rig.AddComponent<ExhaustSmokeController>();
            visuals.engineManager = Manager;
            visuals.thermalManager = Thermal;
            visuals.spinningPartDriver = spinners;
            visuals.exhaustSmokeController = smoke;
            visuals.damageVisualManager = damage;
            damage.engineManager = Manager;
            mounts.engineController = Controller;
            mounts.engineManager = Manager;
            mounts.visualManager = visuals;
            spinners.engineController = Controller;
            smoke.engineController = Controller;
            smoke.engineManager = Manager;
            smoke.damageVisualManager = damage;
            // Reaches back to the engine object from BuildEngine to give the damage simulation its
            // visual side.
            EngineObject.GetComponent<DamageSimulation>().damageVisualManager = damage;
            Orbit.orbitTarget = Rig.transform;

            // The art is missing: blank placeholders stand in for the part models, each with the
            // child names and components the code looks for and a plain lit box as its mesh. They
            // sit under an inactive root, as prefab assets sit outside the scene.
            var lit = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Placeholder" };
            var library = Inactive("Placeholder Prefabs");
            // The one flex profile that every pipe made by Pipe shares, just as every box shares
            // the lit material.
            var flex = ScriptableObject.CreateInstance<PipeFlexProfile>();

            // These local helpers capture library, lit and flex. Passing false to SetParent keeps
            // the given local position relative to the parent.
            GameObject Node(GameObject parent, string name, Vector3 position)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent.transform, false);
                go.transform.localPosition = position;
                return go;
            }
            MeshRenderer Box(GameObject go, Vector3 size)
            {
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = lit;
                // Bounds are centred on the object's own origin. No mesh filter is added, so the
                // size lives only in the renderer's local bounds.
                renderer.localBounds = new Bounds(Vector3.zero, size);
                return renderer;
            }
            // A part root at the library's origin with one "Body" child offset by centre, so every
            // part made this way has its pivot at zero.
            GameObject Part(string name, Vector3 centre, Vector3 size)
            {
                var root = Node(library, name, Vector3.zero);
                Box(Node(root, "Body", centre), size);
                return root;
            }
            // A spinning part: its mesh, and the blur disc it crossfades to at speed.
            SpinningPart Spin(GameObject hub, string mesh, Vector3 size)
            {
                // The real mesh root takes the given name and the blur root takes the hub's name
                // plus "Blur", both with the same box. For example, the crank pulley hub gets
                // "CrankPulleyMesh" and "CrankPulleyBlur".
                var spin = hub.AddComponent<SpinningPart>();
                spin.realMeshRoot = Node(hub, mesh, Vector3.zero);
                Box(spin.realMeshRoot, size);
                spin.blurMeshRoot = Node(hub, hub.name + "Blur", Vector3.zero);
                Box(spin.blurMeshRoot, size);
                return spin;
            }
            // spinRatio is set on the result: 1 for the crank pulley and 0.5 for the cam pulley,
            // half the crank's ratio.
            void Spinner(GameObject part, string name, Vector3 position, float ratio) =>
                Spin(Node(part, name, position), name + "Mesh", new Vector3(0.03f, 0.14f, 0.14f)).spinRatio = ratio;
            // The socket's id is also its object's name, and the same strings must reappear as the
            // pipe ends given to Pipe.
            void Socket(GameObject part, string id, Vector3 position, bool engineSide)
            {
                var socket = Node(part, id, position).AddComponent<PipeSocket>();
                socket.socketId = id;
                socket.isEngineSide = engineSide;
            }
            // Makes four bones spaced evenly from a to b. i / 3 gives 0, 1/3, 2/3 and 1, so the
            // first and last bones sit exactly on the two end points.
            GameObject Pipe(string name, string socketA, Vector3 a, string socketB, Vector3 b)
            {
                var root = Node(library, name, Vector3.zero);
                var pipe = root.AddComponent<FlexiblePipe>();
                pipe.profile = flex;
                pipe.socketA_Id = socketA;
                pipe.socketB_Id = socketB;
                pipe.bones = new Transform[4];
                for (int i = 0; i < 4; i++)
                    pipe.bones[i] = Node(root, "Bone" + i, Vector3.Lerp(a, b, i / 3f)).transform;
                return root;
            }

            // The socket positions here are repeated exactly as pipe end points further down, so
            // moving a socket means moving its pipe end too.
            var block = Part("Placeholder Block", Vector3.zero, new Vector3(0.5f, 0.4f, 0.3f));
            Spinner(block, "CrankPulley", new Vector3(-0.28f, -0.1f, 0f), 1f);
            Socket(block, "Coolant_Upper_Engine", new Vector3(0.2f, 0.15f, 0.18f), true);
            var head = Part("Placeholder Head", new Vector3(0f, 0.28f, 0f), new Vector3(0.5f, 0.16f, 0.3f));
            Spinner(head, "CamPulley", new Vector3(-0.28f, 0.28f, 0f), 0.5f);
            var intake = Part("Placeholder Intake", new Vector3(0f, 0.3f, -0.22f), new Vector3(0.45f, 0.15f, 0.12f));
            Socket(intake, "Boost_Intake_Engine", new Vector3(0.25f, 0.3f, -0.25f), true);
            // The header has no "Body" child. Its box sits on HeaderPipes, which also carries the
            // glow surface, and ExhaustSmoke is an empty node turned 90 degrees about Y.
            var exhaust = Node(library, "Placeholder Header", Vector3.zero);
            var pipes = Node(exhaust, "HeaderPipes", new Vector3(0f, 0.2f, 0.22f));
            Box(pipes, new Vector3(0.45f, 0.12f, 0.1f));
            pipes.AddComponent<ExhaustGlowSurface>();
            Node(exhaust, "ExhaustSmoke", new Vector3(0.3f, 0.05f, 0.3f)).transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var gearbox = Part("Placeholder Gearbox", new Vector3(0.4f, -0.05f, 0f), new Vector3(0.3f, 0.3f, 0.25f));
            var stand = Part("Placeholder Stand", new Vector3(0f, -0.45f, 0f), new Vector3(0.8f, 0.1f, 0.5f));
            Socket(stand, "Coolant_Upper_Radiator", new Vector3(0.4f, 0.2f, 0.5f), false);
            Socket(stand, "Boost_Intercooler", new Vector3(0.5f, 0.1f, -0.5f), false);
            var mount = Node(library, "Placeholder Mount", Vector3.zero);
            var stretch = mount.AddComponent<EngineMountStretchVisual>();
            stretch.blockAnchor = Node(mount, "BlockAnchor", new Vector3(0f, -0.2f, 0.12f)).transform;
            stretch.standAnchor = Node(mount, "StandAnchor", new Vector3(0f, -0.4f, 0.12f)).transform;
            // The rubber sits halfway between the two anchors (-0.2 and -0.4 give -0.3), and its
            // box is 0.2 tall, spanning the gap.
            stretch.rubberMesh = Node(mount, "Rubber", new Vector3(0f, -0.3f, 0.12f)).transform;
            Box(stretch.rubberMesh.gameObject, new Vector3(0.06f, 0.2f, 0.06f));

            // The coolant hose hangs on the block and the boost pipe on the turbo. Each joins an
            // engine-side socket on a part to a socket on the stand.
            Parts.Block.visualPrefab = block;
            Parts.Block.engineStandPrefab = stand;
            Parts.Block.coolantPipePrefabs.Add(Pipe("Placeholder Coolant Hose",
                "Coolant_Upper_Engine", new Vector3(0.2f, 0.15f, 0.18f), "Coolant_Upper_Radiator", new Vector3(0.4f, 0.2f, 0.5f)));
            Parts.Head.visualPrefab = head;
            Parts.Intake.visualPrefab = intake;
            Parts.Exhaust.visualPrefab = exhaust;
            // Both exhaust header parts share one prefab object.
            Parts.TurboHeader.visualPrefab = exhaust;
            Parts.Gearbox.visualPrefab = gearbox;
            Parts.Mounts.visualPrefab = mount;
            Parts.Turbo.boostPipePrefabs.Add(Pipe("Placeholder Boost Pipe",
                "Boost_Intake_Engine", new Vector3(0.25f, 0.3f, -0.25f), "Boost_Intercooler", new Vector3(0.5f, 0.1f, -0.5f)));

            // The radiator fan, spun by the thermal manager's fan switch, and the dyno's drum.
            var fan = Node(Rig, "RadiatorFan", new Vector3(0f, 0.1f, 0.7f));
            var fanSpin = Spin(fan, "FanBlades", new Vector3(0.3f, 0.3f, 0.02f));
            // Unlike the pulleys, whose spinAxis is not set here, the fan turns about its forward
            // axis.
            fanSpin.spinAxis = Vector3.forward;
            var fanController = fan.AddComponent<FanController>();
            fanController.engineController = Controller;
            fanController.spinningPart = fanSpin;
            // Its sound, which the controller loops; the clip asset is missing, so a blank clip stands in.
            fanController.audioSource = fan.AddComponent<AudioSource>();
            // One second of audio: 48000 samples at 48000 Hz on one channel, not streamed, with no
            // sample data set.
            fanController.audioSource.clip = AudioClip.Create("FanLoop", 48000, 1, 48000, false);
            var drum = Node(Rig, "DynoDrum", new Vector3(0.9f, -0.2f, 0f));
            // The drum's spinner goes straight into the driver's dynoSpinners list, while the
            // fan's spinner goes to its FanController.
            spinners.dynoSpinners.Add(Spin(drum, "DrumMesh", new Vector3(0.2f, 0.3f, 0.3f)));
        }

        /// <summary>The scenario runtime, added after the objects it looks up.</summary>
        public void BuildScenario()
        {
            // Built last, so Screen and Setup from BuildScreen already exist when it is wired.
            Scenario = Inactive("Scenario");
            var runtime = Scenario.AddComponent<ScenarioRuntime>();
            Wire(runtime, "engineController", Controller);
            Wire(runtime, "engineManager", Manager);
            Wire(runtime, "tuneManager", Tunes);
            Wire(runtime, "uiController", Screen);
            Wire(runtime, "setupPage", Setup);
        }

        /// <summary>Activation in an order in which every Awake and OnEnable finds what it needs.</summary>
        public void Activate()
        {
            // The engine comes first, then the audio, the camera, the rig and the UI, with the
            // scenario last. Each object is enabled after every object it was wired to, for
            // example the UI after the camera that holds Orbit and the scenario after the UI.
            EngineObject.SetActive(true);
            EngineAudio.SetActive(true);
            StarterAudio.SetActive(true);
            DynoAudio.SetActive(true);
            Camera.SetActive(true);
            // The null checks let Activate run when BuildRig or BuildScenario was skipped. The
            // other objects have no such guard.
            Rig?.SetActive(true);
            Ui.SetActive(true);
            Scenario?.SetActive(true);
        }
    }

    /// <summary>
    /// The parts the scene holds: the engine's own default parts (code defaults but the clutch's
    /// clamp force), and a turbo as the one forced-induction choice beside "None", fitted on the
    /// turbo header.
    /// </summary>
    private sealed class Parts
    {
        /// <summary>
        /// Each initializer creates a new asset with componentName and object name set. The
        /// constructor then changes only the values that differ from the code defaults.
        /// </summary>
        public readonly EngineBase Block = Part<EngineBase>("Stock I4 Block");
        public readonly Crankshaft Crankshaft = Part<Crankshaft>("Stock Crankshaft");
        public readonly Pistons Pistons = Part<Pistons>("Stock Pistons");
        public readonly ConnectingRods Rods = Part<ConnectingRods>("Stock Rods");
        public readonly CylinderHead Head = Part<CylinderHead>("Stock Head");
        public readonly Camshaft Camshaft = Part<Camshaft>("Stock Camshaft");
        public readonly IntakeManifold Intake = Part<IntakeManifold>("Stock Intake");
        public readonly ExhaustHeader Exhaust = Part<ExhaustHeader>("Stock Header");
        /// <summary>
        /// A second header flagged as the turbo header. Stock offers it beside the stock header,
        /// and BuildRig gives it the stock header's prefab.
        /// </summary>
        public readonly ExhaustHeader TurboHeader = Part<ExhaustHeader>("Turbo Header");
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
            // A ceiling above the spring, so the boost table has a range to work in.
            Turbo.maxBoost_bar = 2.0f;
            Turbo.wastegateSpring_bar = 1.3f;
            // Clamp force to hold the stock engine's full torque: 0.35 x 6000 N x 0.08 m = 168 Nm.
            Clutch.clampForce_N = 6000f;
            TurboHeader.isTurboHeader = true;
            // The stock block's default tune: code-default curves and scalars, factory tables
            // filled from the physics at start (TuneManager.ApplyDefaultTuneForCurrentBase).
            Block.defaultTune = ScriptableObject.CreateInstance<TuneData>();
        }

        /// <summary>
        /// The turbo and turbo header are not assigned here, so the manager starts on the stock
        /// header with no forced-induction part from this method.
        /// </summary>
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
            setup.availableExhaustHeaders.Add(TurboHeader);
            setup.availableFuelInjectors.Add(Injector);
            setup.availableForcedInduction.Add(Turbo);
            setup.availableEngineMounts.Add(Mounts);
            setup.availableFlywheels.Add(Flywheel);
            setup.availableClutches.Add(Clutch);
            setup.availableGearboxes.Add(Gearbox);
        }

        /// <summary>
        /// The EngineComponent constraint gives access to componentName, and the Unity object name
        /// is set to the same string.
        /// </summary>
        private static T Part<T>(string name) where T : EngineComponent
        {
            var part = ScriptableObject.CreateInstance<T>();
            part.componentName = name;
            part.name = name;
            return part;
        }
    }

    /// <summary>
    /// The object is deactivated straight after creation, so components added later do not run
    /// Awake or OnEnable until SetActive(true).
    /// </summary>
    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static UIDocument View(GameObject host, string uxml)
    {
        var document = host.AddComponent<UIDocument>();
        // The tree is loaded from the given relative path when the view is built.
        document.visualTreeAsset = VisualTreeAsset.FromFile(uxml);
        return document;
    }

    /// <summary>Sets a serialized field (public or private), as the inspector would.</summary>
    public static void Wire(object target, string field, object value)
    {
        // Walks from the runtime type up through its base types, because GetField with NonPublic
        // does not return private fields declared on a base class. The first type in the chain
        // that declares the name wins.
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null) continue;
            // SetValue throws if the value cannot be assigned to the field's type. A null target
            // already throws at GetType, before the loop.
            info.SetValue(target, value);
            return;
        }
        // Reached only when no type in the chain declares the field, so a misspelt name fails at
        // build time.
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
