/*
 * Builds and caches inventory icons for socket gems. Apply finds a gem definition from its prefab
 * id and forms a cache key from kind, attribute and visual family. On a miss it calls CreateIcons,
 * which uses ReadLayer to read embedded 192×192 base and symbol PNGs. CreateIcons then composites
 * the symbol over the base pixel by pixel and wraps the result in one sprite. Decoded layers and
 * finished sprite arrays stay in static dictionaries for the life of the process, null results
 * included, so no resource is read twice and no key is built twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimWeaponGems
{
    // Gem icons built from an embedded base layer per kind and colour,
    // optionally overlaid with an embedded symbol layer per visual family.
    internal static class GemIcons
    {
        /// <summary>
        /// Every layer must be exactly this many pixels square. ReadLayer rejects any other size,
        /// and that is what lets CreateIcons pair base and symbol pixels index by index.
        /// </summary>
        private const int Size = 192;
        private const string ResourcePrefix = "VWG.GemIcons.";
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VWG Gem Icons");
        /// <summary>
        /// Holds decoded pixels keyed by full resource name. A null value marks a resource that
        /// failed to load.
        /// </summary>
        private static readonly Dictionary<string, Color32[]> Layers = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds finished one-sprite arrays per kind, attribute and effective family. Null marks a
        /// combination with no icon, such as an attribute without a colour.
        /// </summary>
        private static readonly Dictionary<(SocketGemKind, WeaponAttributes, GemVisualFamily), Sprite[]> Icons = new();

        internal static void Apply(ItemDrop.ItemData item, string prefabId)
        {
            SocketGemKinds.Definition definition = SocketGemKinds.Find(prefabId);
            if (definition == null) return;

            // A family with no symbol name is folded into None, so every symbol-less family shares
            // one base-only cache entry.
            GemVisualFamily family = SymbolName(definition.VisualFamily) == null
                ? GemVisualFamily.None : definition.VisualFamily;
            (SocketGemKind, WeaponAttributes, GemVisualFamily) key =
                (definition.Kind, definition.Attribute, family);
            // CreateIcons already degrades a failed symbol to the cached base.
            // Caching a miss as well stops it from being retried.
            if (!Icons.TryGetValue(key, out Sprite[] icons))
            {
                icons = CreateIcons(definition.Kind, definition.Attribute, family);
                Icons.Add(key, icons);
            }
            // When no icon could be built, the item keeps whatever icons it already had.
            if (icons != null) item.m_shared.m_icons = icons;
        }

        private static Sprite[] CreateIcons(
            SocketGemKind kind, WeaponAttributes attribute, GemVisualFamily family)
        {
            // Every kind other than ActiveSkill uses the support base.
            string kindName = kind == SocketGemKind.ActiveSkill ? "active" : "support";
            string colorName = attribute switch
            {
                WeaponAttributes.Strength => "red",
                WeaponAttributes.Dexterity => "green",
                WeaponAttributes.Intelligence => "blue",
                _ => null
            };
            // Only Strength, Dexterity and Intelligence have a base colour; other attributes get
            // no icon.
            if (colorName == null) return null;

            // For example, an active Strength gem reads VWG.GemIcons.Bases.active_red.png.
            string baseName = kindName + "_" + colorName;
            Color32[] baseColors = ReadLayer("Bases", baseName);
            if (baseColors == null) return null;

            string symbolName = SymbolName(family);
            // A missing symbol must not destroy the Strength/Dexterity/
            // Intelligence base; the base-only icon is used instead.
            Color32[] symbolColors = symbolName == null ? null : ReadLayer("Symbols", symbolName);
            if (symbolName != null && symbolColors == null)
            {
                (SocketGemKind, WeaponAttributes, GemVisualFamily) fallback =
                    (kind, attribute, GemVisualFamily.None);
                // The base-only entry is reused or created under the None key, so it is shared
                // with gems that never had a symbol. The recursion stops there because None has no
                // symbol name.
                if (!Icons.TryGetValue(fallback, out Sprite[] baseOnly))
                {
                    baseOnly = CreateIcons(kind, attribute, GemVisualFamily.None);
                    Icons.Add(fallback, baseOnly);
                }
                return baseOnly;
            }

            Color32[] colors = baseColors;
            if (symbolColors != null)
            {
                // A fresh array is needed because baseColors is the cached layer shared with other
                // icons, and blending into it would change them. Both arrays hold Size × Size
                // pixels, so the indices line up.
                colors = new Color32[baseColors.Length];
                for (int i = 0; i < colors.Length; i++)
                    colors[i] = Over(baseColors[i], symbolColors[i]);
            }

            Texture2D texture = new(Size, Size, TextureFormat.RGBA32, mipChain: true)
            {
                name = "VWG " + baseName + (symbolName == null ? "" : " " + symbolName)
            };
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(colors);
            // Mipmaps are generated before the CPU copy is released. After this call the texture's
            // pixels can no longer be read back from script.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            // Uses a centre pivot and a full-rect mesh covering the whole 192×192 texture.
            Sprite icon = Sprite.Create(
                texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f),
                pixelsPerUnit: 100, extrude: 0u, SpriteMeshType.FullRect);
            icon.name = texture.name;
            return new[] { icon };
        }

        private static Color32[] ReadLayer(string folder, string name)
        {
            // For example, folder Symbols and name fire give VWG.GemIcons.Symbols.fire.png.
            string resource = ResourcePrefix + folder + "." + name + ".png";
            if (Layers.TryGetValue(resource, out Color32[] cached)) return cached;

            Texture2D decoded = null;
            try
            {
                using Stream png = typeof(GemIcons).Assembly.GetManifestResourceStream(resource);
                if (png == null) throw new InvalidDataException("Embedded PNG missing.");
                using MemoryStream bytes = new();
                png.CopyTo(bytes);
                // The 2×2 size is only a placeholder; LoadImage replaces it with the PNG's own
                // dimensions, which are then checked.
                decoded = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                if (!decoded.LoadImage(bytes.ToArray())
                    || decoded.width != Size || decoded.height != Size)
                    throw new InvalidDataException($"Expected a {Size}×{Size} PNG.");

                cached = decoded.GetPixels32();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not load {resource}. {ex.Message}");
            }
            finally
            {
                // The texture only serves to decode the PNG, and just its pixel array is kept, so
                // it is destroyed on success and on failure alike.
                if (decoded != null) UnityEngine.Object.Destroy(decoded);
            }

            // Null is cached too, so a damaged layer is never reparsed
            // for every item clone.
            Layers.Add(resource, cached);
            return cached;
        }

        /// <summary>
        /// Composites the foreground over the background with straight alpha and integer rounding.
        /// Example: white at alpha 128 over opaque black gives remaining 32385, overlay 32640 and
        /// weight 65025. The colour channel is then (0 + 255·32640 + 32512) / 65025 = 128, and the
        /// alpha is (65025 + 127) / 255 = 255.
        /// </summary>
        private static Color32 Over(Color32 background, Color32 foreground)
        {
            if (foreground.a == 0) return background;
            if (foreground.a == 255 || background.a == 0) return foreground;

            // weight is the result alpha scaled by 255. It cannot be zero here, because the early
            // returns leave foreground alpha in 1–254 and background alpha above 0.
            int remaining = background.a * (255 - foreground.a);
            int overlay = foreground.a * 255;
            int weight = remaining + overlay;
            byte Blend(byte below, byte above) =>
                (byte)((below * remaining + above * overlay + weight / 2) / weight);
            return new Color32(
                Blend(background.r, foreground.r), Blend(background.g, foreground.g),
                Blend(background.b, foreground.b), (byte)((weight + 127) / 255));
        }

        /// <summary>
        /// Maps each family to the file stem of its symbol layer. A null result means the family
        /// has no symbol and is drawn with the base alone.
        /// </summary>
        private static string SymbolName(GemVisualFamily family) => family switch
        {
            GemVisualFamily.Fire => "fire",
            GemVisualFamily.Cold => "cold",
            GemVisualFamily.Lightning => "lightning",
            GemVisualFamily.Projectile => "projectile",
            GemVisualFamily.CastSpeed => "cast_speed",
            GemVisualFamily.AttackSpeed => "attack_speed",
            GemVisualFamily.Conversion => "conversion",
            GemVisualFamily.Area => "area",
            GemVisualFamily.Critical => "critical",
            GemVisualFamily.Defense => "defense",
            GemVisualFamily.Duration => "duration",
            GemVisualFamily.Minion => "minion",
            GemVisualFamily.Chain => "chain",
            _ => null
        };
    }
}
