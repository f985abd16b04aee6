global using MelroliaItemCompositionModes = RalveDor.ItemCompositionMode;
