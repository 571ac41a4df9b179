/*
 * Supplies recipes, window texts and start checks to a crafting window, and receives callbacks
 * when a craft starts and when the window closes.
 */
using System.Collections.Generic;

public interface ICraftUIClient
{
	IReadOnlyList<CraftRecipe> Recipes { get; }
	string WindowTitle { get; }
	string WindowSubtitle { get; }
	string ReadyStatusText { get; }
	string StartButtonText { get; }
	bool CanStart(CraftRecipe recipe);
	bool TryStart(CraftRecipe recipe);
	void OnCraftStarted(CraftRecipe recipe);
	void OnCraftUIClosed();
}
