// Stand-in for DawnLib's Dawn API (DawnLib, TeamXiaolan): NamespacedKey, providers, the item, enemy and moon registries, tags and the plug-in.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Dawn
{
    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        protected NamespacedKey(string ns, string key)
        {
            Namespace = ns;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey From(string ns, string key) => new NamespacedKey(ns, key);

        public static NamespacedKey Parse(string text)
        {
            int colon = text.IndexOf(':');
            return colon < 0 ? From(string.Empty, text) : From(text.Substring(0, colon), text.Substring(colon + 1));
        }

        public bool Equals(NamespacedKey other) => other is not null && other.Namespace == Namespace && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as NamespacedKey);
        public override int GetHashCode() => HashCode.Combine(Namespace, Key);
        public override string ToString() => Namespace + ":" + Key;
    }

    public sealed class NamespacedKey<T> : NamespacedKey
    {
        private NamespacedKey(string ns, string key) : base(ns, key)
        {
        }

        public static new NamespacedKey<T> From(string ns, string key) => new NamespacedKey<T>(ns, key);
    }

    public interface IProvider<T>
    {
        T Provide();
    }

    public sealed class FuncProvider<T> : IProvider<T>
    {
        private readonly Func<T> _func;

        public FuncProvider(Func<T> func)
        {
            _func = func;
        }

        public T Provide() => _func();
    }

    public static class Tags
    {
        public static readonly NamespacedKey Company = NamespacedKey.From("dawn_lib", "company");
    }

    // What every registered thing has: its key and its tags.
    public abstract class DawnBaseInfo
    {
        private readonly HashSet<NamespacedKey> _tags;

        protected DawnBaseInfo(NamespacedKey key, NamespacedKey[] tags)
        {
            Key = key;
            _tags = new HashSet<NamespacedKey>(tags ?? Array.Empty<NamespacedKey>());
        }

        public NamespacedKey Key { get; }
        public bool HasTag(NamespacedKey tag) => _tags.Contains(tag);
    }

    public sealed class DawnItemInfo : DawnBaseInfo
    {
        public DawnItemInfo(NamespacedKey<DawnItemInfo> key, Item item, DawnShopItemInfo shopInfo, params NamespacedKey[] tags) : base(key, tags)
        {
            Item = item;
            ShopInfo = shopInfo;
        }

        public Item Item { get; }
        public DawnShopItemInfo ShopInfo { get; }
    }

    // The store entry of an item; Cost asks the price provider each time.
    public sealed class DawnShopItemInfo
    {
        public DawnShopItemInfo(IProvider<int> costProvider)
        {
            CostProvider = costProvider;
        }

        public IProvider<int> CostProvider { get; }
        public int Cost => CostProvider?.Provide() ?? 0;
    }

    public sealed class DawnEnemyInfo : DawnBaseInfo
    {
        public DawnEnemyInfo(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType, params NamespacedKey[] tags) : base(key, tags)
        {
            EnemyType = enemyType;
        }

        public EnemyType EnemyType { get; }
    }

    public sealed class DawnMoonInfo : DawnBaseInfo
    {
        public DawnMoonInfo(NamespacedKey<DawnMoonInfo> key, SelectableLevel level, params NamespacedKey[] tags) : base(key, tags)
        {
            Level = level;
        }

        public SelectableLevel Level { get; }
    }

    public sealed class ItemInfoBuilder
    {
        internal DawnShopItemInfo Shop;

        public ItemInfoBuilder DefineShop(Action<ShopBuilder> build)
        {
            var shop = new ShopBuilder();
            build(shop);
            Shop = new DawnShopItemInfo(shop.Cost);
            return this;
        }
    }

    public sealed class ShopBuilder
    {
        internal IProvider<int> Cost;

        public ShopBuilder OverrideCost(IProvider<int> cost)
        {
            Cost = cost;
            return this;
        }
    }

    // A registry fills until it is frozen; OnFreeze tells that the list is final.
    public sealed class Registry<T> where T : DawnBaseInfo
    {
        private readonly Dictionary<NamespacedKey, T> _entries = new Dictionary<NamespacedKey, T>();

        public bool IsFrozen { get; private set; }
        public event Action OnFreeze;
        public IEnumerable<T> Values => _entries.Values;
        public IEnumerable<NamespacedKey> Keys => _entries.Keys;
        public int Count => _entries.Count;

        public bool TryGetValue(NamespacedKey key, out T value) => _entries.TryGetValue(key, out value);

        public void Register(T info)
        {
            if (IsFrozen)
            {
                throw new InvalidOperationException($"The registry of {typeof(T).Name} is frozen; {info.Key} came too late.");
            }
            _entries[info.Key] = info;
        }

        public void Freeze()
        {
            if (IsFrozen)
            {
                return;
            }
            IsFrozen = true;
            OnFreeze?.Invoke();
        }
    }

    public static class LethalContent
    {
        public static readonly Registry<DawnItemInfo> Items = new Registry<DawnItemInfo>();
        public static readonly Registry<DawnEnemyInfo> Enemies = new Registry<DawnEnemyInfo>();
        public static readonly Registry<DawnMoonInfo> Moons = new Registry<DawnMoonInfo>();
    }

    public static class SelectableLevelExtensions
    {
        public static DawnMoonInfo GetDawnInfo(this SelectableLevel level)
        {
            foreach (DawnMoonInfo info in LethalContent.Moons.Values)
            {
                if (info.Level == level)
                {
                    return info;
                }
            }
            return null;
        }
    }

    public static partial class DawnLib
    {
        // Prefabs that the network manager has to know; the host adds them to its NetworkManager.
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();

        public static DawnItemInfo DefineItem(NamespacedKey<DawnItemInfo> key, Item item, Action<ItemInfoBuilder> build)
        {
            var builder = new ItemInfoBuilder();
            build?.Invoke(builder);
            var info = new DawnItemInfo(key, item, builder.Shop);
            LethalContent.Items.Register(info);
            return info;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!NetworkPrefabs.Contains(prefab))
            {
                NetworkPrefabs.Add(prefab);
            }
        }
    }

    /// <summary>
    /// The class body is empty, so loading this plug-in sets nothing up and freezes no registry,
    /// unlike the real DawnLib plug-in, which does its own setup when BepInEx loads it.
    /// </summary>
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.9.0")]
    public sealed class DawnLibPlugin : BaseUnityPlugin
    {
    }
}
