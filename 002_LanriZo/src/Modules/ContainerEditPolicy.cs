/*
 * Defines the data types for planning a container edit: recipe rules for a matched craft, a
 * snapshot of who requests the edit, and a mutable plan that records what the edit changed. Both
 * structs replace null arrays with empty ones, so callers can read lengths without null checks.
 * The plan class does no such defaulting.
 */
using System;

namespace LanriZo.Modules
{
	/// <summary>
	/// Immutable per-batch outcome of a matched recipe, together with the grid slots the match
	/// used.
	/// </summary>
	public readonly struct CraftingRecipeRules
	{
		public CraftingRecipeRules(
			int resultValue,
			int resultCountPerBatch,
			int remainsValue,
			int remainsCountPerBatch,
			int[] matchedSlots)
		{
			ResultValue = resultValue;
			ResultCountPerBatch = resultCountPerBatch;
			RemainsValue = remainsValue;
			RemainsCountPerBatch = remainsCountPerBatch;
			MatchedSlots = matchedSlots ?? Array.Empty<int>();
		}

		public int ResultValue { get; }
		public int ResultCountPerBatch { get; }
		public int RemainsValue { get; }
		public int RemainsCountPerBatch { get; }
		public int[] MatchedSlots { get; }
		/// <summary>
		/// Remains are produced only with both a non-zero value and a positive per-batch count;
		/// value 5 with count 0 gives false.
		/// </summary>
		public bool GeneratesRemains =>
			RemainsValue != 0 && RemainsCountPerBatch > 0;
	}

	/// <summary>
	/// Describes who requests a container edit: whether the creative inventory
	/// is used, which values it offers, and a snapshot of the player's
	/// inventory values and counts.
	/// </summary>
	public readonly struct ContainerEditRequester
	{
		public ContainerEditRequester(
			bool creativeInventory,
			int[] creativeOfferedValues,
			int[] playerInventoryValues,
			int[] playerInventoryCounts)
		{
			CreativeInventory = creativeInventory;
			CreativeOfferedValues = creativeOfferedValues ?? Array.Empty<int>();
			PlayerInventoryValues = playerInventoryValues ?? Array.Empty<int>();
			PlayerInventoryCounts = playerInventoryCounts ?? Array.Empty<int>();
		}

		public bool CreativeInventory { get; }
		public int[] CreativeOfferedValues { get; }
		public int[] PlayerInventoryValues { get; }
		public int[] PlayerInventoryCounts { get; }

		/// <summary>
		/// A survival requester uses no creative inventory and has empty arrays for all three
		/// lists.
		/// </summary>
		public static ContainerEditRequester Survival => new ContainerEditRequester(false, null, null, null);
	}

	public sealed class ContainerEditPlan
	{
		public bool GridChanged { get; set; }
		public int TakeBatches { get; set; }
		public int ResultTakeCount { get; set; }
		public int ResultValue { get; set; }
		public int BaseResultCount { get; set; }
		public int DesiredResultCount { get; set; }
		/// <summary>
		/// Any positive take count marks a take. A DesiredResultCount of 4 over a BaseResultCount
		/// of 2 marks a prediction, while equal counts do not.
		/// </summary>
		public bool ResultTake => ResultTakeCount > 0;
		public bool ResultPrediction => DesiredResultCount > BaseResultCount;
		public int[] LivePlayerValues { get; set; }
		public int[] LivePlayerCounts { get; set; }
		public bool LivePlayerChanged { get; set; }
		public bool SplitApplied { get; set; }
		public bool MoveApplied { get; set; }
		/// <summary>Combined take+place.</summary>
		public bool TakeAndPlaceApplied { get; set; }
		public bool CreativeInventory { get; set; }
		public int CreativeDataVariantAllowed { get; set; }
		public int CreativeInventoryMoveAllowed { get; set; }

		public string Describe()
		{
			// kind shows a single label with precedence take+place, then split, then move, so a
			// plan with both SplitApplied and MoveApplied prints split.
			return "grid=" + (GridChanged ? "changed" : "same")
				+ " take=" + ResultTakeCount
				+ " batches=" + TakeBatches
				+ " result=" + ResultValue + "x" + BaseResultCount + "→" + DesiredResultCount
				+ " playerMirror=" + (LivePlayerChanged ? "changed" : "same")
				+ " kind=" + (TakeAndPlaceApplied ? "take+place" : SplitApplied ? "split" : MoveApplied ? "move" : "none")
				+ " requester=" + (CreativeInventory ? "creative" : "survival");
		}
	}
}
