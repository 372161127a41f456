/*
 * Static helpers over component collections and TypeDescriptor: they test membership by reference,
 * pick out the components of a given type, list those components' site names, and read or write a
 * property by name. The private constructor leaves only static members.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Elrevia.Data.Web
{
    public class DU
    {
        private DU()
        {

        }

        public static bool CollectionContains(System.Collections.IEnumerable collection, Object value)
        {
            foreach (Object o in collection)
            {
                // Reference equality: two separately boxed copies of the same number do not match.
                if (o == value)
                {
                    return true;
                }
            }
            return false;
        }

        public static IComponent[] GetComponents(System.Collections.IEnumerable collection, Type componentType)
        {
            ArrayList temparray = new ArrayList();

            // foreach casts every element to IComponent, so a collection holding anything else
            // throws InvalidCastException.
            foreach (IComponent component in collection)
            {
                if (componentType.IsInstanceOfType(component))
                {
                    temparray.Add(component);
                }
            }
            
            return (IComponent[])temparray.ToArray(typeof(IComponent));
        }

        public static object[] GetComponentNames(System.Collections.IEnumerable collection, Type componentType, bool sorted)
        {
            ArrayList temparray = new ArrayList();

            foreach (IComponent component in collection)
            {
                if (componentType.IsInstanceOfType(component))
                {
                    // Reads Site.Name, so every component of the wanted type must be sited.
                    temparray.Add(component.Site.Name);
                }
            }

            if (sorted) 
            {
                temparray.Sort();
            }

            return temparray.ToArray();
        }

        /// <summary>
        /// Returns null for a null instance or a missing property, so a null result can also be a
        /// property whose value is null.
        /// </summary>
        public static object GetPropertyValue(object instance, string propertyName)
        {
            if (instance == null) 
            {
                return null;
            }
            else if (TypeDescriptor.GetProperties(instance) == null) 
            {
                return null;
            }
            else if (TypeDescriptor.GetProperties(instance)[propertyName] == null)
            {
                return null;
            }
            else 
            {
                return TypeDescriptor.GetProperties(instance)[propertyName].GetValue(instance);
            }
        }

        public static void SetPropertyValue(object instance, string propertyName, object value) 
        {
            // Unchecked: an unknown property name leaves a null descriptor and the call throws
            // NullReferenceException.
            TypeDescriptor.GetProperties(instance)[propertyName].SetValue(instance, value);
        }

        public static PropertyDescriptorCollection GetProperties(object instance) { 
            return TypeDescriptor.GetProperties(instance);
        }

        public static string GetComponentName(object o) 
        {
            return TypeDescriptor.GetComponentName(o);
        }

    }
}
