/*
 * Maps component ID strings to WASupportedComponent values and back, using each enum member's
 * Description attribute as its ID. The static constructor fills one dictionary by reflection
 * before either extension method first runs, and both directions read that same dictionary.
 */
using System.ComponentModel;
using System.Reflection;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data
{
    public static class WASupportedComponentExtension
    {
        private static readonly Dictionary<string, WASupportedComponent> lookup = new Dictionary<string, WASupportedComponent>();
        static WASupportedComponentExtension()
        {
            FieldInfo[] components = typeof(WASupportedComponent).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach(var component in components)
            {
                WASupportedComponent enumValue = (WASupportedComponent)component.GetValue(null);
                // None is left out, so no string maps to it, and it maps back to an empty string
                // instead.
                if (enumValue == WASupportedComponent.None)
                {
                    continue;
                }
                // Every other enum member needs a Description attribute, or this throws a null
                // reference. Two members with the same description make Add throw. Either failure
                // aborts the type initializer, so every later use of this class fails.
                string description = component.GetCustomAttribute<DescriptionAttribute>().Description;
                lookup.Add(description, enumValue);
            }
        }

        internal static WASupportedComponent ToWASupportedComponent(this string componentID)
        {
            if (componentID == null)
            {
                return WASupportedComponent.None;
            }

            // The lookup is case-sensitive, and an unknown string yields None rather than
            // throwing.
            return !lookup.TryGetValue(componentID, out WASupportedComponent supportedComponentID) ? WASupportedComponent.None : supportedComponentID;
        }

        internal static string ToComponentID(this WASupportedComponent component)
        {
            if (component == WASupportedComponent.None)
            {
                return string.Empty;
            }
            // The reverse lookup is a linear scan over the dictionary. A value with no entry gives
            // null here, not an empty string.
            return lookup.FirstOrDefault(item => item.Value == component).Key;
        }
      
    }
}
