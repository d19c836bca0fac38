/*
 * Calls the engine's static calculators with fixed inputs and checks the direction and size of
 * their answers, not their formulas. Each CylinderHead comes from ScriptableObject.CreateInstance
 * with default fields.
 */
using EngineSimulation.Physics.Calculators;
using UnityEngine;
using Xunit;

/// <summary>The engine's calculators on known inputs.</summary>
public class CalculatorTests
{
    [Fact]
    public void LambdaTargetIsRicherColdAndStaysInItsBand()
    {
        var head = ScriptableObject.CreateInstance<CylinderHead>();
        float warm = LambdaCalculator.Calculate(head, 2000f, 0.2f, 90f, 50f, 101.3f);
        float cold = LambdaCalculator.Calculate(head, 2000f, 0.2f, -20f, 50f, 101.3f);

        Assert.True(cold < warm);
        Assert.InRange(LambdaCalculator.Calculate(head, 7000f, 1f, -40f, 300f, 101.3f), 0.75f, 1.10f);
    }

    [Fact]
    public void CrankingTimingAddsColdAdvanceAndRetardsForCompression()
    {
        // Going from 90 to -20 degrees adds 5 degrees of advance at compression 9. Going from
        // compression 9 to 14 takes 3 away at 90 degrees.
        Assert.Equal(10f, SparkCalculator.CalculateCrankingTiming(9f, 90f), 3);
        Assert.Equal(15f, SparkCalculator.CalculateCrankingTiming(9f, -20f), 3);
        Assert.Equal(7f, SparkCalculator.CalculateCrankingTiming(14f, 90f), 3);
    }

    [Fact]
    public void IdleTimingRisesWhenRpmSagsBelowTarget()
    {
        var head = ScriptableObject.CreateInstance<CylinderHead>();
        float onTarget = SparkCalculator.CalculateIdleTiming(9f, head, 800f, 800f, 90f);
        float sagging = SparkCalculator.CalculateIdleTiming(9f, head, 800f, 600f, 90f);
        Assert.Equal(onTarget + 4f, sagging, 3);
    }

    [Fact]
    public void KnockAppearsOnlyPastTheLimitAndNotWhenTooLeanToBurn()
    {
        float limit = KnockCalculator.CalculateLimit(10f, 95f, 100f, 101.3f, 1f, 90f, 30f, 3000f);
        // The same advance past the limit gives 1 at lambda 1 but 0 at lambda 1.8, so leanness
        // alone can suppress knock.
        Assert.Equal(0f, KnockCalculator.Calculate(limit - 1f, 10f, 95f, 100f, 101.3f, 1f, 90f, 30f, 3000f));
        Assert.Equal(1f, KnockCalculator.Calculate(limit + 5f, 10f, 95f, 100f, 101.3f, 1f, 90f, 30f, 3000f), 3);
        Assert.Equal(0f, KnockCalculator.Calculate(limit + 5f, 10f, 95f, 100f, 101.3f, 1.8f, 90f, 30f, 3000f));
    }

    [Fact]
    public void GenericVeBaselinePeaksAtItsTuneSpeed()
    {
        float peak = VECalculator.CalculateGenericBaseline(4200f, 101.3f, 101.3f);
        // The peak is reached with manifold pressure equal to the 101.3 kPa baro. Lower speed or
        // lower manifold pressure both fall short of it.
        Assert.Equal(82f, peak, 3);
        Assert.True(VECalculator.CalculateGenericBaseline(1000f, 101.3f, 101.3f) < peak);
        Assert.True(VECalculator.CalculateGenericBaseline(4200f, 30f, 101.3f) < peak);
    }
}
