/*
 * Builds new item prefabs by cloning a prototype item and registers them in the game's databases.
 * Each instance adds itself to the static Registry. The ObjectDB.CopyOtherDB postfix finds or
 * creates the clone, and later ObjectDB and ZNetScene Awake prefixes re-add it to their lists. The
 * ZNetScene postfix applies an optional tint once per prefab object, and the ItemDrop.OnCreateNew
 * prefix points spawned copies back at the registered prefab.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

using soldavex.ModSdk;

namespace soldavex.ValheimMods;

public class Prefabricator
{
	internal static GameObject GetAssetContainer()
	{
		// Created lazily. Because the container is inactive, cloned children are inactive in the
		// hierarchy; DontDestroyOnLoad keeps them across scene loads.
		if (s_assetContainer == null)
		{
			s_assetContainer = new GameObject("CustomAssets");
			s_assetContainer.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(s_assetContainer);
		}

		return s_assetContainer;
	}

	public GameObject Prefab { get; private set; }
	public string NewPrefabName { get; }
	public string PrototypeName { get; }
	public string NewItemName { get; }
	public string Description { get; }
	/// <summary>
	/// Optional callback, run on the clone's item data after its name and description are set.
	/// </summary>
	public System.Action<ItemDrop.ItemData> ConfigureItem { get; set; } = null;
	public Color? TintColor { get; set; } = null;
	/// <summary>
	/// The prefab object last tinted, compared by reference: a new clone gets tinted, while the
	/// same object is skipped.
	/// </summary>
	private GameObject m_tintedPrefab;

	public Prefabricator(string newPrefabName, string prototypeName, string newItemName, string description,
		System.Action<ItemDrop.ItemData> configureItem = null)
	{
		NewPrefabName = newPrefabName;
		PrototypeName = prototypeName;
		NewItemName = newItemName;
		Description = description;
		ConfigureItem = configureItem;
		// Registration happens in the constructor, so an instance only takes part if it is created
		// before the patched game methods run.
		Registry.Add(this);
	}


	internal static readonly List<Prefabricator> Registry = new List<Prefabricator>();
	private static GameObject s_assetContainer;

	private static Logging Log = Logging.Instance;

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
	public static class ZNetScene_Awake_Patch
	{
		[HarmonyPrefix]
		private static void Prefix(ZNetScene __instance)
		{
			foreach (Prefabricator p in Registry)
			{
				if (p.Prefab == null) continue;
				// The Contains check keeps repeated scene awakes from adding duplicate entries.
				if (__instance.m_prefabs.Contains(p.Prefab)) continue;

				__instance.m_prefabs.Add(p.Prefab);
			}
		}

		[HarmonyPostfix]
		private static void Postfix(ZNetScene __instance)
		{
			foreach (Prefabricator p in Registry)
			{
				if (p.Prefab != null)
				{
					if (p.TintColor.HasValue && p.m_tintedPrefab != p.Prefab)
					{
						// The tint is applied once to each copy, which outlives later scene loads.
						Prefabricator.ApplyTintToMaterial( p.Prefab, p.TintColor.Value);
						p.m_tintedPrefab = p.Prefab;
					}
				}
			}
		}
	}


	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
	public static class ObjectDB_CopyOtherDB_Patch
	{
		[HarmonyPostfix]
		public static void ObjectDB_CopyOtherDB_Postfix(ObjectDB __instance)
		{
			foreach (var prefabricator in Registry)
			{
				// If an item with the new name already exists, for example on a later CopyOtherDB
				// call, it is reused instead of cloned again.
				GameObject existingPrefab = __instance.GetItemPrefab(prefabricator.NewPrefabName);
				if (existingPrefab != null)
				{
					prefabricator.Prefab = existingPrefab;
					continue;
				}

				GameObject prototypePrefab = __instance.GetItemPrefab(prefabricator.PrototypeName);

				if (prototypePrefab == null)
				{
					Log.Debug($"Can't find prototype {prefabricator.PrototypeName}");
					continue;
				}

				// Parenting to the inactive container keeps the copy inactive, so it does not
				// appear in the world.
				GameObject newPrefab =
					UnityEngine.Object.Instantiate(prototypePrefab, GetAssetContainer().transform);

				newPrefab.name = prefabricator.NewPrefabName;

				ItemDrop itemDrop = newPrefab.GetComponent<ItemDrop>();
				if (itemDrop != null)
				{
					// The item data is cloned, and m_shared is then replaced with a separate copy.
					// Setting the name and description therefore does not write into the
					// prototype's shared data.
					itemDrop.m_itemData = itemDrop.m_itemData.Clone();

					ItemDrop.ItemData.SharedData sharedData =
						CopySharedData(itemDrop.m_itemData.m_shared);
					sharedData.m_name = prefabricator.NewItemName;
					sharedData.m_description = prefabricator.Description;
					itemDrop.m_itemData.m_shared = sharedData;
					itemDrop.m_itemData.m_dropPrefab = newPrefab; // must match this item, not cloned

					prefabricator.ConfigureItem?.Invoke(itemDrop.m_itemData);
				}

				if (!__instance.m_items.Contains(newPrefab))
				{
					__instance.m_items.Add(newPrefab);
				}

				// Indexed by the stable hash of the new name, so lookups by name or hash find the
				// clone.
				__instance.m_itemByHash[newPrefab.name.GetStableHashCode()] = newPrefab;

				if (itemDrop?.m_itemData?.m_shared != null)
				{
					// Keyed by the new shared-data object, which is distinct from the prototype's.
					__instance.m_itemByData[itemDrop.m_itemData.m_shared] = newPrefab;
				}

				prefabricator.Prefab = newPrefab;
			}
		}
	}

	public static ItemDrop.ItemData.SharedData CopySharedData(ItemDrop.ItemData.SharedData source)
	{
		// A null source gives a null result.
		if (source == null) return null;

		var clone = new ItemDrop.ItemData.SharedData();

		// Copies all public and private fields
		var fields = typeof(ItemDrop.ItemData.SharedData)
			.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

		foreach (var field in fields)
		{
			var originalValue = field.GetValue(source);

			// Null fields = just null
			if (originalValue == null)
			{
				field.SetValue(clone, null);
				continue;
			}

			// Arrays need cloning
			if (originalValue is System.Array arr)
			{
				// Array.Clone is shallow, so the new array holds the same element references.
				field.SetValue(clone, arr.Clone());
				continue;
			}

			// Lists get cloned copies
			if (field.FieldType.IsGenericType &&
			    field.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
			{
				// Passing the original list selects the List<T>(IEnumerable<T>) constructor, which
				// gives a new list with the same elements.
				var cloned = System.Activator.CreateInstance(field.FieldType, originalValue);
				field.SetValue(clone, cloned);
				continue;
			}

			// And finally the clonables
			if (originalValue is EffectList effectList)
			{
				// Only the wrapper and its array are new; the EffectData elements are shared with
				// the source.
				var cloned = new EffectList();
				if (effectList.m_effectPrefabs != null)
					cloned.m_effectPrefabs = (EffectList.EffectData[])effectList.m_effectPrefabs.Clone();

				field.SetValue(clone, cloned);
			}
			else if (originalValue is Attack attack)
			{
				// Other reference types fall through to the default copy below and stay shared
				// with the source.
				field.SetValue(clone, attack.Clone());
			}
			else
			{
				// default copy
				field.SetValue(clone, originalValue);
			}
		}

		return clone;
	}


	[HarmonyPatch(typeof(ItemDrop), "OnCreateNew", typeof(GameObject), typeof(bool))]
	private static class ItemDrop_OnCreateNew_Patch
	{
		[HarmonyPrefix]
		private static void Prefix(ItemDrop __instance, GameObject go)
		{
			foreach (var prefabricator in Registry)
			{
				if (prefabricator.Prefab == null) continue;

				// StartsWith also matches spawned instance names such as "NewName(Clone)". The new
				// name's hash must also be registered in ZNetScene.
				if (go.name.StartsWith(prefabricator.NewPrefabName) &&
				    ZNetScene.instance.m_namedPrefabs.ContainsKey(prefabricator.NewPrefabName.GetStableHashCode()) &&
				    go.TryGetComponent(out ItemDrop itemDrop))
				{
					// Points the spawned item's drop prefab at the registered clone rather than
					// whatever it was copied from.
					itemDrop.m_itemData.m_dropPrefab = prefabricator.Prefab;
				}
			}
		}
	}

	/// <summary>
	/// Blits into a temporary render texture so even a non-readable texture can be read back into a
	/// new RGBA32 copy. Each pixel's colour is then multiplied by the tint while its alpha is kept.
	/// For example, (0.8, 0.6, 0.4, 0.5) times tint (1, 0.5, 0.5, 1) gives (0.8, 0.3, 0.2, 0.5).
	/// </summary>
	private static Texture2D TintTexture(Texture2D origTex, Color tint)
	{
		if (origTex == null) return null;

		// Make readable temp copy
		RenderTexture temp = RenderTexture.GetTemporary(origTex.width, origTex.height, 0,
			RenderTextureFormat.Default, RenderTextureReadWrite.Linear);
		Graphics.Blit(origTex, temp);

		RenderTexture.active = temp;
		Texture2D readable = new Texture2D(origTex.width, origTex.height, TextureFormat.RGBA32, false);
		readable.ReadPixels(new Rect(0, 0, temp.width, temp.height), 0, 0);
		readable.Apply();

		// The active target is reset before the temporary texture is released.
		RenderTexture.active = null;
		RenderTexture.ReleaseTemporary(temp);

		// Tint pixels
		Color[] pixels = readable.GetPixels();
		for (int i = 0; i < pixels.Length; i++)
		{
			var a = pixels[i].a;
			pixels[i] = pixels[i] * tint;
			pixels[i].a = a;
		}

		readable.SetPixels(pixels);
		readable.Apply();

		return readable;
	}

	/// <summary>
	/// Replaces each renderer's shared materials with new Material copies, so the tint does not
	/// alter materials the prototype or other objects share. Null slots stay null. Each copy gets a
	/// tinted main texture, _Color set to the tint, and emission at half the tint.
	/// </summary>
	private static void ApplyTintToMaterial(GameObject prefab, Color tint)
	{
		if (prefab == null) return;

		foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
		{
			if (renderer == null || renderer.sharedMaterials == null) continue;

			// must clone all materials
			var mats = new Material[renderer.sharedMaterials.Length];
			for (int i = 0; i < renderer.sharedMaterials.Length; i++)
			{
				if (renderer.sharedMaterials[i] == null) continue;

				mats[i] = new Material(renderer.sharedMaterials[i]);
				if (mats[i].HasProperty("_MainTex"))
				{
					if (mats[i].GetTexture("_MainTex") is Texture2D current)
					{
						mats[i].SetTexture("_MainTex", TintTexture(current, tint));
					}
				}
				if (mats[i].HasProperty("_Color"))
					mats[i].SetColor("_Color", tint);

				if (mats[i].HasProperty("_EmissionColor"))
					mats[i].SetColor("_EmissionColor", tint * 0.5f);
			}

			// The array is assigned as a whole because the sharedMaterials getter returns a copy,
			// so editing its elements would not reach the renderer.
			renderer.sharedMaterials = mats;
		}
	}

	[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
	public static class ObjectDB_Awake_Patch
	{
		[HarmonyPrefix]
		public static void ObjectDB_Awake_Prefix(ObjectDB __instance)
		{
			// Re-adds already built clones to the item list before Awake runs, skipping any that
			// are already present.
			foreach (var p in Registry)
			{
				if (p.Prefab == null) continue;
				if (__instance.m_items.Contains(p.Prefab)) continue;

				__instance.m_items.Add(p.Prefab);
			}
		}
	}
}
