// Stand-in for DawnLib's Dusk.AssetBundleLoader (DawnLib, TeamXiaolan): fills each [LoadFromBundle] property with the named asset of the bundle.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Dusk
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LoadFromBundleAttribute : Attribute
    {
        public LoadFromBundleAttribute(string assetName)
        {
            AssetName = assetName;
        }

        public string AssetName { get; }
    }

    public abstract class AssetBundleLoader<TLoader> where TLoader : AssetBundleLoader<TLoader>
    {
        private static readonly MethodInfo LoadAsset = typeof(AssetBundle).GetMethods()
            .First(m => m.Name == "LoadAsset" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

        protected AssetBundleLoader(AssetBundle bundle)
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var load = property.GetCustomAttribute<LoadFromBundleAttribute>();
                if (load != null)
                {
                    property.SetValue(this, LoadAsset.MakeGenericMethod(property.PropertyType).Invoke(bundle, new object[] { load.AssetName }));
                }
            }
        }
    }
}
