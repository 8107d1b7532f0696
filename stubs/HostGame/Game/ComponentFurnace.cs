// Stand-in for the host game's ComponentFurnace (members the mods call; private fields read and written by name): a furnace's slots (ingredient, fuel, result),
// heat and smelting progress. It burns a fuel item while something can be smelted and lights its block while it burns; plain stand-in fuels and recipes.
using TemplatesDatabase;

namespace Game;

public class ComponentFurnace : ComponentInventoryBase, IUpdateable
{
    public const int IngredientSlotIndex = 0;
    public const int FuelSlotIndex = 1;
    public const int ResultSlotIndex = 2;
    /// <summary>Seconds of burning that smelt one ingredient.</summary>
    public const float SmeltingTime = 5f;

    /// <summary>Fuel contents → (heat level, seconds it burns): coal 22, planks 21.</summary>
    private static readonly Dictionary<int, (float Heat, float Duration)> s_fuels = new() { { 22, (1000f, 30f) }, { 21, (500f, 10f) } };
    /// <summary>Ingredient contents → result value: iron ore 39 → iron ingot 40, sand 7 → glass 15.</summary>
    private static readonly Dictionary<int, int> s_results = new() { { 39, 40 }, { 7, 15 } };

    private float m_heatLevel;
    private float m_smeltingProgress;
    private float m_fireTimeRemaining;
    private float m_fuelHeatLevel;
    private ComponentBlockEntity? m_blockEntity;

    public float HeatLevel => m_heatLevel;
    public float SmeltingProgress => m_smeltingProgress;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public void Update(float dt)
    {
        int result = 0;
        bool smeltable = GetSlotCount(IngredientSlotIndex) > 0 && s_results.TryGetValue(Terrain.ExtractContents(GetSlotValue(IngredientSlotIndex)), out result)
            && (GetSlotCount(ResultSlotIndex) == 0 || (GetSlotValue(ResultSlotIndex) == result && GetSlotCount(ResultSlotIndex) < GetSlotCapacity(ResultSlotIndex, result)));
        m_fireTimeRemaining = MathF.Max(m_fireTimeRemaining - dt, 0f);
        if (m_fireTimeRemaining <= 0f && smeltable && GetSlotCount(FuelSlotIndex) > 0 && s_fuels.TryGetValue(Terrain.ExtractContents(GetSlotValue(FuelSlotIndex)), out var fuel))
        {
            RemoveSlotItems(FuelSlotIndex, 1);
            m_fireTimeRemaining = fuel.Duration;
            m_fuelHeatLevel = fuel.Heat;
        }
        m_heatLevel = m_fireTimeRemaining > 0f ? m_fuelHeatLevel : 0f;
        if (m_heatLevel > 0f && smeltable)
        {
            m_smeltingProgress = MathF.Min(m_smeltingProgress + dt / SmeltingTime, 1f);
            if (m_smeltingProgress >= 1f)
            {
                RemoveSlotItems(IngredientSlotIndex, 1);
                AddSlotItems(ResultSlotIndex, result, 1);
                m_smeltingProgress = 0f;
            }
        }
        else m_smeltingProgress = 0f;
        // The block is the lit furnace (65) while it burns, the furnace (64) otherwise.
        if (m_blockEntity == null) return;
        SubsystemTerrain terrain = Project.FindSubsystem<SubsystemTerrain>(true);
        Engine.Point3 p = m_blockEntity.Coordinates;
        int value = terrain.Terrain.GetCellValue(p.X, p.Y, p.Z);
        int contents = m_heatLevel > 0f ? 65 : 64;
        if ((Terrain.ExtractContents(value) == 64 || Terrain.ExtractContents(value) == 65) && Terrain.ExtractContents(value) != contents)
            terrain.ChangeCell(p.X, p.Y, p.Z, Terrain.ReplaceContents(value, contents));
    }

    /// <summary>Three slots unless the template's values say otherwise; a saved furnace's fire, heat and smelting progress.</summary>
    protected override void Load(ValuesDictionary valuesDictionary)
    {
        if (!valuesDictionary.ContainsKey("SlotsCount")) valuesDictionary.SetValue("SlotsCount", 3);
        base.Load(valuesDictionary);
        m_fireTimeRemaining = valuesDictionary.GetValue("FireTimeRemaining", 0f);
        m_heatLevel = m_fuelHeatLevel = valuesDictionary.GetValue("HeatLevel", 0f);
        m_smeltingProgress = valuesDictionary.GetValue("SmeltingProgress", 0f);
        m_blockEntity = Entity.FindComponent<ComponentBlockEntity>();
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        base.Save(valuesDictionary);
        valuesDictionary.SetValue("FireTimeRemaining", m_fireTimeRemaining);
        valuesDictionary.SetValue("HeatLevel", m_heatLevel);
        valuesDictionary.SetValue("SmeltingProgress", m_smeltingProgress);
    }
}
