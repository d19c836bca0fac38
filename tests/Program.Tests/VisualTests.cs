/*
 * Opens the free-tune scene with typed commands through Game, then checks the engine's visuals two
 * ways. One is objects found with FindFirstObjectByType and read or driven directly. The other is
 * the text the inspect command returns, parsed by the regex helpers at the end. A test opens the
 * scene, may start the engine, pushes a simulation object (a thermal node, a damage state, the
 * particle bus, a part in the manager) and waits frames or seconds for the visuals to follow.
 * Number, Vec, Glow, Header and Headers each pull one value out of an inspect dump, and Number
 * gives NaN when its key is missing.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The engine on screen (FreeTune's "EngineParent" rig with its placeholder parts): part swaps,
/// the block rocking on its mounts, spinning parts, header glow, exhaust smoke, damage effects
/// and the fan; then the rules they rest on.
/// </summary>
public class VisualTests
{
    // ---- jobs ---------------------------------------------------------------------------------

    [Fact]
    public void PartSwapRespawnsOnlyThePartThatChanged()
    {
        using var game = new Game();
        Open(game);
        var visuals = Object.FindFirstObjectByType<EngineVisualManager>();
        // The slots run block, head, intake, exhaust, gearbox, so index 3 is the only one a header
        // swap may change.
        GameObject[] before = Instances(visuals);

        game.Do("click setup-button", "set exhaust-dropdown Turbo Header");
        GameObject[] after = Instances(visuals);
        for (int i = 0; i < before.Length; i++)
            if (i != 3) Assert.Same(before[i], after[i]);
        // Unity's == reads a destroyed object as null, so this checks that the old header was
        // destroyed and a new one spawned.
        Assert.True(before[3] == null && after[3] != null);
        Assert.Contains("ExhaustGlowController", game.Do("inspect Placeholder Header(Clone)"));

        // The turbo brings its boost pipe, bound between the intake and the static rig.
        Assert.StartsWith("Placeholder Boost Pipe(Clone) active=True", game.Do("set forcedinduction-dropdown Turbo Kit", "inspect Placeholder Boost Pipe(Clone)"));
        Assert.Equal(2, visuals.Pipes.Count(p => p.IsBound));

        // With the Default mounts no mount object exists, and inspect answers "no object".
        Assert.StartsWith("no object", game.Do("set enginemounts-dropdown Default", "inspect Placeholder Mount(Clone)"));
        Assert.StartsWith("Placeholder Mount(Clone) active=True", game.Do("set enginemounts-dropdown Stock Mounts", "inspect Placeholder Mount(Clone)"));
        // The block has to survive the header, turbo and mount swaps.
        Assert.Same(before[0], visuals.GetBlockInstance());
    }

    [Fact]
    public void BlockSwapRespawnsEveryPart()
    {
        using var game = new Game();
        Open(game);
        var visuals = Object.FindFirstObjectByType<EngineVisualManager>();
        var manager = Object.FindFirstObjectByType<EngineManager>();
        GameObject[] before = Instances(visuals);
        var mount = Object.FindFirstObjectByType<EngineMountStretchVisual>();
        bool reset = false;
        // The handler is attached before the swap so that the flag can catch the reset.
        visuals.OnEngineReset += () => reset = true;

        // The scene's parts library holds one block: a second one is fitted as the setup page would.
        var spare = Object.Instantiate(manager.engineBase, null, false);
        spare.componentName = "Spare Block";
        manager.SetComponent(spare);
        // One frame lets the visual manager respawn the parts.
        game.Do("frames 1");

        GameObject[] after = Instances(visuals);
        for (int i = 0; i < before.Length; i++)
        {
            Assert.True(before[i] == null, "old part " + i + " destroyed");
            Assert.True(after[i] != null, "new part " + i + " spawned");
        }
        // The old mount stretch visual is destroyed along with the parts, and a new one takes its
        // place.
        Assert.True(mount == null);
        Assert.NotNull(Object.FindFirstObjectByType<EngineMountStretchVisual>());
        Assert.True(reset);
    }

    [Fact]
    public void RunningEngineRocksOnItsMountsAndTurnsItsSpinners()
    {
        using var game = new Game();
        Open(game);
        var pivot = Object.FindFirstObjectByType<EngineVisualManager>().EngineBlockRoot;
        Transform crank = pivot.Find("CrankPulley/CrankPulleyMesh"), cam = pivot.Find("CamPulley/CamPulleyMesh");
        // Cranking, below the blur's fade-in: the pulleys' meshes turn.
        game.Do("click ignition-button", "pointer crank-button down 5 5", "wait 0.3");
        Quaternion crank0 = crank.localRotation, cam0 = cam.localRotation;
        game.Do("frames 1");
        float rpm = Object.FindFirstObjectByType<EngineController>().physics.rpm;

        // One frame at rpm turns the crank rpm / 60 * 360 / 60 degrees; the cam turns half as far.
        float crankStep = Turned(crank0, crank.localRotation);
        // At 60 frames a second, rpm / 60 × 360 / 60 = rpm × 0.1 degrees per frame. The range
        // 15..40 means 150..400 rpm, a cranking speed.
        Assert.InRange(rpm * 0.1f, 15f, 40f);
        Assert.InRange(crankStep, rpm * 0.1f * 0.95f, rpm * 0.1f * 1.05f);
        Assert.InRange(Turned(cam0, cam.localRotation), crankStep * 0.45f, crankStep * 0.55f);

        // Running past the fade range: the block rocks, and the blur discs stand in for the pulleys.
        game.Do("wait 0.7", "pointer crank-button up 5 5", "wait 0.5");
        // Header keeps the first line of the inspect dump, so two frames are compared by that line
        // alone.
        string rock0 = Header(game.Do("inspect BlockPivot"));
        string rock1 = Header(game.Do("frames 1", "inspect BlockPivot"));
        Assert.NotEqual(rock0, rock1);
        Assert.DoesNotContain("rotation=(0, 0, 0)", rock1);
        // Past the fade range the pulley mesh is hidden and its blur disc is shown.
        Assert.False(crank.gameObject.activeSelf);
        Assert.True(pivot.Find("CrankPulley/CrankPulleyBlur").gameObject.activeSelf);
    }

    [Fact]
    public void HeadersGlowAsTheExhaustHeats()
    {
        using var game = new Game();
        Open(game);
        // A cold header starts with a black emission color.
        Assert.Contains("propertyBlock[0] = _EmissionColor=RGBA(0.000, 0.000, 0.000", game.Do("inspect HeaderPipes"));

        Object.FindFirstObjectByType<ThermalManager>().ExhaustNode.SetTemperature(800f);
        Color glow = Glow(game.Do("wait 1", "inspect HeaderPipes"));

        // At 800 °C, red leads green and green leads blue, and red is above 0.3.
        Assert.True(glow.r > 0.3f && glow.r > glow.g && glow.g > glow.b, glow.ToString());
    }

    [Fact]
    public void ExhaustSmokesWithFlowAndDamage()
    {
        using var game = new Game();
        Open(game);
        // Warm, so neither cold-start soot nor condensing water adds to what the flow makes.
        game.Do("click options-button", "click opt-set-operating-temp", "click close-options-button");
        StartEngine(game);
        game.Do("wait 1.5");
        // Smoke and Steam are counted together over one second, first at idle and then at full
        // throttle.
        int idle = Emitted(game, 1f, "Smoke", "Steam");
        game.Do("set throttle-slider 100", "wait 1");
        int open = Emitted(game, 1f, "Smoke", "Steam");
        game.Do("set throttle-slider 0", "wait 1.5");

        // Worn rings burn oil, a worn head gasket lets coolant through: blow-by smoke on the
        // block, steam at the head seam, and oil vapour and steam at the tailpipe.
        Assert.Equal(0f, Number(game.Do("inspect SmokeDamage"), "emittedTotal"));
        var damage = Object.FindFirstObjectByType<DamageSimulation>();
        damage.SetComponentHealth("pistons", 0.1f);
        damage.SetComponentHealth("head", 0.1f);
        game.Do("wait 0.5");
        int surface = Emitted(game, 1f, "SmokeDamage");
        int worn = Emitted(game, 1f, "Smoke", "Steam");

        Assert.True(open > idle * 3, $"open {open} vs idle {idle}");
        Assert.True(surface > 0);
        Assert.True(worn > idle * 3, $"worn {worn} vs healthy {idle}");
    }

    [Fact]
    public void FailureFlashesJoltsShakesSoundsAndResetClearsIt()
    {
        using var game = new Game();
        Open(game);
        StartEngine(game);
        game.Do("set throttle-slider 100", "wait 1.5");
        // The camera's position before the failure is the baseline for the shake check.
        Vector3 camera0 = Vec(game.Do("inspect Main Camera"), "position");

        // A shock past the exhaust's limit at full revs: the damage simulation resolves it as an
        // explosion on its next tick.
        Object.FindFirstObjectByType<DamageSimulation>().states["exhaust"].AddStressPeak(1f);
        string flash = "";
        // Polls one frame at a time, for up to 20 frames, until inspect names DamageFlash. The
        // test then requires it to be active.
        for (int i = 0; i < 20 && !flash.StartsWith("DamageFlash"); i++) flash = game.Do("frames 1", "inspect DamageFlash");

        Assert.StartsWith("DamageFlash active=True", flash);
        Assert.True(Number(flash, "intensity") > 1f);
        Assert.Contains("oneShot = DamageBang", game.Do("inspect EngineParent"));
        // The jolt moves BlockPivot more than 0.004 from the origin.
        Assert.True(Vec(game.Do("inspect BlockPivot"), "position").magnitude > 0.004f);
        Assert.True((Vec(game.Do("inspect Main Camera"), "position") - camera0).magnitude > 0.001f);
        Assert.True(Number(game.Do("inspect Spark"), "emittedTotal") > 0);
        Assert.True(Number(game.Do("inspect Chip"), "emittedTotal") > 0);
        game.Do("wait 0.5");
        // The scorch value needs half a second to build up after the failure.
        Assert.True(Number(game.Do("inspect HeaderPipes"), "_DmgScorch") > 0f);

        // The damage reset goes through the utility menu's reset page.
        game.Do("click utility-button-reset", "click reset-damage-button");

        foreach (string bus in new[] { "SmokeDamage", "Spark", "Chip" })
            Assert.Equal(0f, Number(game.Do("inspect " + bus), "particleCount"));
        Assert.Equal(0f, Number(game.Do("inspect HeaderPipes"), "_DmgScorch"));
    }

    [Fact]
    public void FanSpinsWhileTheThermalManagerHasItOn()
    {
        using var game = new Game();
        Open(game);
        // Spinning up, below the blur's fade-in, so its blades are seen to turn.
        string on = game.Do("click fan-manual-btn", "click fan-manual-btn", "frames 10", "inspect FanBlades", "frames 1", "inspect FanBlades");
        string off = game.Do("click fan-manual-btn", "wait 3.5", "inspect FanBlades", "frames 1", "inspect FanBlades");

        // Headers keeps each unindented line, one per inspect, so two consecutive frames are
        // compared.
        Assert.NotEqual(Headers(on)[0], Headers(on)[1]);
        Assert.Equal(Headers(off)[0], Headers(off)[1]);
    }

    [Fact]
    public void HosesTrailTheirSocketsAsTheBlockRocks()
    {
        using var game = new Game();
        Open(game);
        StartEngine(game);
        // The hose end is bone 0 of the first pipe. The trail is the largest angle, over 30
        // full-throttle frames, between the socket's up axis and the bone's.
        PipeSocketRegistry.TryGet("Coolant_Upper_Engine", out PipeSocket socket);
        Transform end = Object.FindFirstObjectByType<EngineVisualManager>().Pipes[0].bones[0];
        float trail = 0f;
        game.Do("set throttle-slider 100");
        for (int i = 0; i < 30; i++)
        {
            game.Do("frames 1");
            trail = Mathf.Max(trail, Vector3.Angle(socket.transform.rotation * Vector3.up, end.rotation * Vector3.up));
        }
        Assert.True(trail > 0.1f, $"trail {trail}");
    }

    // ---- rules --------------------------------------------------------------------------------

    [Fact]
    public void BusStreamsStopAtTheFrameBudgetWhileBurstsGoOut()
    {
        using var game = new Game();
        Open(game);
        var bus = Object.FindFirstObjectByType<DamageVisualManager>().Bus;
        float smoke0 = Number(game.Do("inspect Smoke"), "emittedTotal");
        float spark0 = Number(game.Do("inspect Spark"), "emittedTotal");

        // The budget is read before any emission this frame, so it is the full allowance.
        int budget = bus.FrameBudgetRemaining;
        for (int i = 0; i < budget + 60; i++) bus.EmitSmoke(Vector3.zero, Vector3.up, Color.white, 0.1f, 0.5f);
        bus.EmitBurst(DamageParticleBus.Bus.Spark, 50, Vector3.zero, Vector3.up, 1f, 2f, Color.white, 0.01f, 0.02f, 0.3f, 0.6f, 0.5f);

        // Only as many smoke particles as the budget allowed went out. The 50-spark burst went out
        // in full even with the budget at 0.
        Assert.Equal(0, bus.FrameBudgetRemaining);
        Assert.Equal(budget, Number(game.Do("inspect Smoke"), "emittedTotal") - smoke0);
        Assert.Equal(50f, Number(game.Do("inspect Spark"), "emittedTotal") - spark0);
        game.Do("frames 1");
        // The next frame refills the budget to the same value.
        Assert.Equal(budget, bus.FrameBudgetRemaining);
        // The last argument of a stream particle is its life: half a second here.
        Assert.Equal(0f, Number(game.Do("wait 0.6", "inspect Smoke"), "particleCount"));
    }

    [Fact]
    public void AnInconelHeaderStaysDarkWhereSteelGlows()
    {
        using var game = new Game();
        Open(game);
        var manager = Object.FindFirstObjectByType<EngineManager>();
        // The clone of the fitted header differs only in its Inconel material.
        var header = Object.Instantiate(manager.exhaustHeader, null, false);
        header.material = ExhaustHeader.HeaderMaterial.Inconel;
        manager.SetComponent(header);
        game.Do("frames 1");

        // Past the stock stainless header's onset (450 °C), short of Inconel's (520 °C).
        Object.FindFirstObjectByType<ThermalManager>().ExhaustNode.SetTemperature(490f);
        Color glow = Glow(game.Do("wait 0.5", "inspect HeaderPipes"));

        // Red is exactly 0, so the header shows no glow at all.
        Assert.Equal(0f, glow.r);
    }

    // ---- helpers ------------------------------------------------------------------------------

    static void Open(Game game) => game.Do("click MAIN MENU", "click btn-0", "frames 2");

    /// <summary>
    /// Cranks for a second with the ignition on, releases, then gives it half a second to settle.
    /// </summary>
    static void StartEngine(Game game)
        => game.Do("click ignition-button", "pointer crank-button down 5 5", "wait 1", "pointer crank-button up 5 5", "wait 0.5");

    /// <summary>
    /// Same slot order as the exhaust check: block, head, intake, exhaust, gearbox.
    /// </summary>
    static GameObject[] Instances(EngineVisualManager v)
        => new[] { v.GetBlockInstance(), v.GetHeadInstance(), v.GetIntakeInstance(), v.GetExhaustInstance(), v.GetGearboxInstance() };

    /// <summary>Particles the named buses started over the given seconds of play.</summary>
    static int Emitted(Game game, float seconds, params string[] buses)
    {
        float total = 0f;
        // The totals before the wait are subtracted and the totals after are added, so the result
        // is the particles started during the wait across all named buses.
        foreach (string bus in buses) total -= Number(game.Do("inspect " + bus), "emittedTotal");
        // Invariant formatting keeps the decimal point a dot in the typed command.
        game.Do("wait " + seconds.ToString(CultureInfo.InvariantCulture));
        foreach (string bus in buses) total += Number(game.Do("inspect " + bus), "emittedTotal");
        return (int)total;
    }

    static string Header(string inspect) => inspect.Split('\n')[0];

    /// <summary>Degrees a part spinning about its local x axis turned between two rotations.</summary>
    static float Turned(Quaternion from, Quaternion to)
        => Mathf.Abs(Vector3.SignedAngle(from * Vector3.up, to * Vector3.up, from * Vector3.right));

    /// <summary>
    /// Multiline ^\S keeps only the lines that start with a non-space character, taken as the
    /// header of each inspect output.
    /// </summary>
    static string[] Headers(string inspects)
        => Regex.Matches(inspects, @"^\S.*$", RegexOptions.Multiline).Select(m => m.Value).ToArray();

    static float Number(string text, string key)
    {
        // The key, optional spaces around '=', then a signed number that may carry an exponent.
        // For example, "emittedTotal = 120" gives 120.
        Match m = Regex.Match(text, Regex.Escape(key) + @"\s*=\s*(-?[0-9.E+-]+)");
        return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : float.NaN;
    }

    static Vector3 Vec(string text, string key)
    {
        // Expects key=(x, y, z) with no spaces around '=' and ", " between the components.
        Match m = Regex.Match(text, Regex.Escape(key) + @"=\(([^,]+), ([^,]+), ([^)]+)\)");
        return new Vector3(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value));
    }

    static Color Glow(string inspect)
    {
        // Reads the four components of the _EmissionColor in the first property block.
        Match m = Regex.Match(inspect, @"propertyBlock\[0\] = _EmissionColor=RGBA\(([^,]+), ([^,]+), ([^,]+), ([^)]+)\)");
        return new Color(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value));
    }

    /// <summary>
    /// Parses with the invariant culture, so "0.500" reads the same under any locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
