using System;
using System.IO;
using System.Reflection;
using NexusRename;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts MainForm as Program does, with settings kept in a temporary folder, and reaches its private members.</summary>
static class App
{
    public static readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexus-data-" + Guid.NewGuid().ToString("N"))).FullName;
    public static string Settings { get { return Path.Combine(Data, "NexusRename", "settings.json"); } }
    public static MainForm Form()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        return new MainForm();
    }
    public static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }
    public static object Call(object target, string name, params object[] args)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (method == null) continue;
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
        throw new MissingMethodException(name);
    }
}
