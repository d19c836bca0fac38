/*
 * Exercises the display-unit layer: UnitPreferences picks the unit for each quantity, and
 * DisplayUnits converts, formats, parses and steps values using that choice. Each test first sets
 * the units it needs, because the choice is shared state.
 */
using System;
using Xunit;

/// <summary>Display units: conversion, formatting, parsing and the click steps of the inputs.</summary>
public class UnitTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Game, and Dispose ends
    /// it.
    /// </summary>
    private readonly Game _game = new Game();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void OffsetUnitsRoundTripAndDeltasCarryNoOffset()
    {
        UnitPreferences.SetUnit(UnitQuantity.Temperature, "F");

        // Absolute temperature: 100 × 9/5 + 32 = 212. A delta of 10 takes only the 9/5 factor,
        // giving 18.
        Assert.Equal(212f, DisplayUnits.ToDisplay(UnitQuantity.Temperature, 100f), 3);
        Assert.Equal(100f, DisplayUnits.FromDisplay(UnitQuantity.Temperature, 212f), 3);
        Assert.Equal(18f, DisplayUnits.DeltaToDisplay(UnitQuantity.TemperatureDelta, 10f), 3);
        Assert.Equal("212°F", DisplayUnits.Format(UnitQuantity.Temperature, 100f));
    }

    [Fact]
    public void TypedTextIsReadInTheActiveUnit()
    {
        UnitPreferences.ApplyPreset(UnitCatalog.Imperial.id);

        Assert.True(DisplayUnits.TryParse(UnitQuantity.Temperature, "212 °F", out float celsius));
        Assert.Equal(100f, celsius, 3);
        // A comma works as the decimal mark: 32,0 °F reads as 0 °C. Text in a unit of another
        // quantity is refused.
        Assert.True(DisplayUnits.TryParse(UnitQuantity.Temperature, "32,0", out celsius));
        Assert.Equal(0f, celsius, 3);
        Assert.False(DisplayUnits.TryParse(UnitQuantity.Temperature, "12 kPa", out _));
    }

    [Fact]
    public void NudgeStepsOnTheShownGridAndSnapsOffGridValues()
    {
        UnitPreferences.SetUnit(UnitQuantity.Temperature, "C");
        Assert.Equal(91f, DisplayUnits.Nudge(UnitQuantity.Temperature, 90f, 1), 3);
        // 90.4 is off the 1-degree grid, so a step down snaps to 90 rather than moving to 89.4.
        Assert.Equal(90f, DisplayUnits.Nudge(UnitQuantity.Temperature, 90.4f, -1), 3);
        Assert.Equal(0.2f, DisplayUnits.DisplayStep(UnitQuantity.None, 0.29f), 4);
    }

    [Fact]
    public void AChoiceMatchingAPresetReportsThatPresetAndIsSaved()
    {
        UnitPreferences.ApplyPreset(UnitCatalog.Imperial.id);
        foreach (var pair in UnitCatalog.Metric.units) UnitPreferences.SetUnit(pair.Key, pair.Value);
        // Setting every metric unit one by one after the Imperial preset makes PresetId report
        // Metric.
        Assert.Equal(UnitCatalog.Metric.id, UnitPreferences.PresetId);

        UnitPreferences.SetUnit(UnitQuantity.Temperature, "F");
        UnitPreferences.Save();
        // The preference is stored under "opt_Unit_" followed by the quantity's name.
        Assert.Equal("F", UnityEngine.PlayerPrefs.GetString("opt_Unit_" + UnitQuantity.Temperature, ""));
    }
}
