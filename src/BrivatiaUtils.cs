/*
 * Builds string property paths: one prefixes a name with "m_Data.", the other keys a property by
 * transform instance ID, component type and name.
 */
using UnityEngine;

public static class BrivatiaUtils
{
    public static string ConstructConstraintDataPropertyName(string property)
    {
        return "m_Data." + property;
    }

    public static string ConstructCustomPropertyName(Component component, string property)
    {
        return component.transform.GetInstanceID().ToString() + "/" + component.GetType() + "/" + property;
    }

}
