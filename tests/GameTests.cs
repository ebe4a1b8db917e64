/*
 * Covers game-side features: removing the death pin once the grave no longer needs it, loading
 * translations from a .loc file in the mod's config folder, and registering a renamed, tinted copy
 * of an existing item prefab. Each test builds its own scene objects through the host and puts map
 * pins and the language back afterwards.
 */
using System.IO;
using BepInEx;
using HUDCompassExample;
using soldavex.ValheimMods;
using UnityEngine;
using Xunit;

namespace HUDCompassTests
{
    public class GameTests : HostTest
    {
        /// <summary>
        /// Creates a grave at the player's position, holding one item when asked, then adds a death
        /// pin there and returns it for checking.
        /// </summary>
        static Minimap.PinData Die(bool withItems, out TombStone tomb)
        {
            if (withItems) Host.Player.m_inventory.m_inventory.Add(new ItemDrop.ItemData());
            tomb = Host.Player.CreateTombStone();
            return Map.AddPin(Host.Player.transform.position, Minimap.PinType.Death, "", true, false);
        }

        [Fact]
        public void AutoRemoveDeathPinWithoutGraveOrOnceTheGraveIsEmptied()
        {
            using (Setting("L - Death Pin Management", "Auto Remove Death Pin", true))
            {
                // With auto removal on, a grave with no items leaves no death pin behind.
                Assert.DoesNotContain(Die(false, out _), Map.m_pins);
                Minimap.PinData pin = Die(true, out TombStone tomb);
                Assert.Contains(pin, Map.m_pins);
                // Taking all items from the grave removes its death pin.
                tomb.OnTakeAllSuccess();
                Assert.DoesNotContain(pin, Map.m_pins);

                // A grave set up before the mod was installed holds only the game's spawn point.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), "Player_tombstone".GetStableHashCode());
                zdo.Set(ZDOVars.s_spawnPoint, zdo.m_position);
                var grave = new GameObject("Player_tombstone");
                grave.AddComponent<ZNetView>().m_zdo = zdo;
                Minimap.PinData oldPin = Map.AddPin(zdo.m_position, Minimap.PinType.Death, "", true, false);
                grave.AddComponent<TombStone>().OnTakeAllSuccess();
                Assert.DoesNotContain(oldPin, Map.m_pins);
            }
            // With the setting back off, neither an empty grave nor an emptied one removes its
            // pin.
            Minimap.PinData kept = Die(false, out _);
            Minimap.PinData keptToo = Die(true, out TombStone other);
            other.OnTakeAllSuccess();
            Assert.Contains(kept, Map.m_pins);
            Assert.Contains(keptToo, Map.m_pins);
            Map.RemovePin(kept);
            Map.RemovePin(keptToo);
        }

        [Fact]
        public void LanguageFileLoadsWithEnglishFallback()
        {
            // Each .loc line is the key, without a leading $, then a comma and the translation.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "HUDCompass", "German.loc"), "hudcompass_prompt_name,Taufname\n");
            try
            {
                Localization.instance.SetupLanguage("German");
                Assert.Equal("Taufname", Localization.instance.Localize("$hudcompass_prompt_name"));
                Localization.instance.SetupLanguage("Swedish");
                // Swedish has no file, so the English text is used.
                Assert.Equal("Name", Localization.instance.Localize("$hudcompass_prompt_name"));
            }
            finally
            {
                // English is restored for later tests.
                Localization.instance.SetupLanguage("English");
            }
        }

        [Fact]
        public void PrefabricatorRegistersATintedRenamedCopy()
        {
            // An inactive sword prototype with a white texture and colour, inside its own
            // ObjectDB, is the source of the copy.
            GameObject prototype = new GameObject("SwordIron");
            prototype.SetActive(false);
            prototype.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_sword_iron";
            var texture = new Texture2D(2, 2);
            texture.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            var material = new Material(Shader.Find("Standard"));
            material.SetTexture("_MainTex", texture);
            material.SetColor("_Color", Color.white);
            prototype.AddComponent<Renderer>().sharedMaterials = new[] { material };
            var sourceObject = new GameObject("source");
            sourceObject.SetActive(false);
            var source = sourceObject.AddComponent<ObjectDB>();
            source.m_items.Add(prototype);

            // No further call is needed after construction: the copy appears once CopyOtherDB
            // merges the source database.
            new Prefabricator("SwordTinted", "SwordIron", "$item_sword_tinted", "A red sword") { TintColor = Color.red };
            ObjectDB.instance.CopyOtherDB(source);
            GameObject copy = ObjectDB.instance.GetItemPrefab("SwordTinted");
            ItemDrop.ItemData data = copy.GetComponent<ItemDrop>().m_itemData;
            Assert.Equal("$item_sword_tinted", data.m_shared.m_name);
            Assert.Equal("A red sword", data.m_shared.m_description);
            // The copy's drop prefab points at the copy itself, while the prototype keeps its own
            // name.
            Assert.Same(copy, data.m_dropPrefab);
            Assert.Equal("$item_sword_iron", prototype.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Shared item data is copied deeply enough that the attack object is a separate
            // instance, so edits to the copy cannot reach the prototype.
            Assert.NotSame(prototype.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack, data.m_shared.m_attack);

            // Tinting happens when the scene registers prefabs, not when the item database is
            // filled.
            ZNetScene.instance.Awake();
            Assert.Contains(copy, ZNetScene.instance.m_prefabs);
            Material tinted = copy.GetComponent<Renderer>().sharedMaterials[0];
            Assert.NotSame(material, tinted);
            Assert.Equal(Color.red, tinted.GetColor("_Color"));
            // The white texture pixel becomes exactly red and the colour is red on a new material,
            // while the prototype's material stays white.
            Assert.Equal(Color.red, ((Texture2D)tinted.GetTexture("_MainTex")).GetPixels()[0]);
            Assert.Equal(Color.white, material.GetColor("_Color"));

            // A second world load keeps the tinted materials.
            ZNetScene.instance.Awake();
            // The same tinted material instance after a second Awake shows the tint is not applied
            // again on top.
            Assert.Same(tinted, copy.GetComponent<Renderer>().sharedMaterials[0]);
        }
    }
}
