/*
 * Removes death pins from the minimap when the auto-delete option is on. CreateTombStone sets
 * static flags in HUDCompass, which the next Death pin added reads; if the inventory was empty,
 * that pin is removed. Tombstone setup copies the spawn point into a mod-specific ZDO key. When
 * everything is taken from the tombstone, the prefix finds the Death pin at that position and the
 * postfix removes it after the game's own handling.
 */
using System;
using HarmonyLib;

using soldavex.ModSdk;

using UnityEngine;

namespace soldavex.ValheimMods;

internal class TombstonePinPatches
{
/// <summary>
/// ZDO key under which the tombstone's spawn point is copied.
/// </summary>
public const string c_HudKey = "HUDCompass_1847_Key"; // For finding the correct Death Point in the Minimap

internal static Logging Log = Logging.Instance;

[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
private static class Player_CreateTombstone_Patch
{
	[HarmonyPrefix]
	private static void Player_CreateTombStone_Prefix(Player __instance)
	{
	TombstonePinPatches.Log.Debug("Player_CreateTombStone_Patch_Prefix");
		// An empty inventory is recorded as no tombstone, so the following Death pin can be
		// dropped.
		HUDCompass.s_wasTombstoneCreated = __instance.m_inventory.NrOfItems() > 0;
		// Marks the next Death pin as this death's pin; AddPin consumes the flag once.
		HUDCompass.s_isNewDeathPin = true;
	}
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
private static class Minimap_AddPin_Patch
{
	[HarmonyPostfix]
	private static void Minimap_AddPin_Postfix(Minimap __instance, Minimap.PinType type, Minimap.PinData __result)
	{
	TombstonePinPatches.Log.Debug("Minimap_AddPin_Patch_Postfix");
		if (type == Minimap.PinType.Death && HUDCompass.s_isNewDeathPin)
		{
			// Cleared on the first Death pin, so later Death pins are left alone.
			HUDCompass.s_isNewDeathPin = false;

			if (Cfg.autoDeleteDeathPin.Value && !HUDCompass.s_wasTombstoneCreated && __result != null)
			{
				__instance.RemovePin(__result);
				TombstonePinPatches.Log.Debug(
					"No tombstone created. Removed empty inventory death pin.");
			}
		}
	}
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
private static class TombStone_Setup_Patch
{
	[HarmonyPostfix]
	private static void TombStone_Setup_Postfix(TombStone __instance)
	{
	TombstonePinPatches.Log.Debug("TombStone_Setup_Patch_Postfix");
		var zdo = __instance.m_nview.GetZDO();
		if (zdo != null)
		{
			// positiveInfinity acts as the "not set" default, since a real spawn point is finite.
			var spawnPt = zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.positiveInfinity);
			if (spawnPt.Equals(Vector3.positiveInfinity))
			{
				TombstonePinPatches.Log.Warning("Can't find Tombstone spawn point in Setup");
				return;
			}

			TombstonePinPatches.Log.Debug($"Setting Tombstone spawn point to {spawnPt}");
			// Copied under the mod's own key for the later take-all lookup.
			zdo.Set(TombstonePinPatches.c_HudKey, spawnPt);
		}
	}
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
private static class TombStone_OnTakeAllSuccess_Patch
{
	[HarmonyPrefix]
	private static void TombStone_OnTakeAllSuccess_Prefix(TombStone __instance, out Minimap.PinData __state)
	{
	TombstonePinPatches.Log.Debug("TombStone_OnTakeAllSuccess_Patch_Prefix");
		__state = null;

		if (!Cfg.autoDeleteDeathPin.Value) return;

		var zdo = __instance.m_nview?.GetZDO();
		if (zdo == null) return;

		// The mod key is tried first, and the game's spawn point is the fallback.
		var spawnPt = zdo.GetVec3(TombstonePinPatches.c_HudKey, Vector3.positiveInfinity);
		if (spawnPt.Equals(Vector3.positiveInfinity))
		{
			TombstonePinPatches.Log.Debug("Didn't find Tombstone custom key. Trying default spawn point.");
			spawnPt = zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.positiveInfinity);
		}
		if (spawnPt.Equals(Vector3.positiveInfinity))
		{
			TombstonePinPatches.Log.Warning("Couldn't find Tombstone spawn point");
			return;
		}

		var tombstoneOwner = zdo.GetLong(ZDOVars.s_owner, 0);

		if (Minimap.instance == null)
		{
			TombstonePinPatches.Log.Warning("Minimap is missing");
			return;
		}

		foreach (var pin in Minimap.instance.m_pins)
		{
			// Matches on a squared horizontal distance under 0.01, meaning within 0.1 units and
			// ignoring height; the first match wins.
			if (pin != null && pin.m_type == Minimap.PinType.Death &&
				pin.m_pos.DistanceSqrXZ(spawnPt) < 0.01f)
			{
				__state = pin;
				break;
			}
		}

		if (__state == null)
		{
			TombstonePinPatches.Log.Debug("Death Pin position lookup failed");
			return;
		}

		TombstonePinPatches.Log.Debug($"Found Death Pin at {__state.m_pos}");
	}

	[HarmonyPostfix]
	private static void TombStone_OnTakeAllSuccess_Postfix(TombStone __instance, Minimap.PinData __state)
	{
	TombstonePinPatches.Log.Debug("TombStone_OnTakeAllSuccess_Patch_Postfix");
		// The pin is re-checked in the list, since it may have been removed between prefix and
		// postfix.
		if (Cfg.autoDeleteDeathPin.Value && __state != null &&
			Minimap.instance != null && Minimap.instance.m_pins.Contains(__state))
		{
			Minimap.instance.RemovePin(__state);
			TombstonePinPatches.Log.Debug("Removed death pin.");
		}
	}
}
}
