/*
 * Reflection helpers that read fields and call methods by name through Harmony's AccessTools. A
 * null instance, a missing field or a missing method yields null or a no-op instead of an
 * exception.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace SonicChestFilters
{
  internal static class GameAccess
  {
    internal static T Get<T>(object instance, string fieldName) where T : class
    {
      if (instance == null) return null;
      // The as T cast gives null when the field holds a value of another type.
      return AccessTools.Field(instance.GetType(), fieldName)?.GetValue(instance) as T;
    }

    internal static object Get(object instance, string fieldName)
    {
      if (instance == null) return null;
      return AccessTools.Field(instance.GetType(), fieldName)?.GetValue(instance);
    }

    internal static void Call(object instance, string methodName, params object[] args)
    {
      if (instance == null) return;
      MethodInfo method = AccessTools.Method(instance.GetType(), methodName);
      if (method == null) return;
      method.Invoke(instance, BindArguments(method, args));
    }

    /// <summary>
    /// Fills Invoke arguments by position, then from parameter defaults, then with zero or null:
    /// two arguments for a three-parameter method with no default get a zero or null third.
    /// </summary>
    private static object[] BindArguments(MethodInfo method, object[] args)
    {
      ParameterInfo[] parameters = method.GetParameters();
      // Invoke accepts null as the argument array for a parameterless method.
      if (parameters.Length == 0) return null;
      object[] complete = new object[parameters.Length];
      for (int i = 0; i < parameters.Length; i++)
      {
        if (args != null && i < args.Length)
        {
          complete[i] = args[i];
        }
        else if (parameters[i].HasDefaultValue)
        {
          complete[i] = parameters[i].DefaultValue;
        }
        else
        {
          Type type = parameters[i].ParameterType;
          complete[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
        }
      }
      return complete;
    }
  }
}
