using System;
using System.Reflection;

namespace InstallHPSA
{
    /// <summary>
    /// Calls a member of an assembly that is loaded by name at run time.
    /// </summary>
    public static class DynamicInvoke
    {
        public static object Invoke(string assemblyName, string typeName, string memberName, object[] constructorArgs, object[] args, bool isStatic, bool isProperty)
        {
            Type type = Assembly.Load(assemblyName).GetType(typeName, true);
            object instance = isStatic ? null : Activator.CreateInstance(type, constructorArgs);
            if (isProperty)
            {
                return type.GetProperty(memberName).GetValue(instance, args);
            }
            return type.GetMethod(memberName).Invoke(instance, args);
        }
    }
}
