using Game;
using LanriZo.Modules;

namespace LanriZo.Engine;

/// <summary>
/// Extends the vanilla furniture block so that multiplayer clients cannot build ad-hoc furniture recipes.
/// </summary>
public class SuFurnitureBlock : FurnitureBlock
{
	public IFurnitureEngineEvents Runtime { get; set; }

	public override CraftingRecipe GetAdHocCraftingRecipe(SubsystemTerrain terrain, string[] ingredients, float heatLevel, float playerLevel)
	{
		// A multiplayer client gets no ad-hoc furniture recipe and the blocked attempt is
		// reported. With no Runtime, stock crafting applies.
		if (Runtime is { IsMultiplayerClient: true })
		{
			Runtime.NoteClientCraftBlocked();
			return null;
		}

		return base.GetAdHocCraftingRecipe(terrain, ingredients, heatLevel, playerLevel);
	}
}
