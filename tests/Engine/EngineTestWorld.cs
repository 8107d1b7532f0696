using System.Reflection;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using TemplatesDatabase;

namespace Tests.Engine;

/// <summary>A bare project of the given subsystems made the current one (GameManager.Project), for the engine bridges that read the open world.</summary>
internal static class EngineTestWorld
{
    public static Project Open(params Subsystem[] subsystems)
    {
        var project = new Project();
        project.LoadSubsystems(subsystems.Select(s => (s, new ValuesDictionary())));
        typeof(GameManager).GetProperty(nameof(GameManager.Project))!.SetValue(null, project);
        return project;
    }

    public static void Close() => typeof(GameManager).GetProperty(nameof(GameManager.Project))!.SetValue(null, null);

    public sealed class Diagnostics : IModuleDiagnostics
    {
        public readonly List<string> Lines = new();
        public void Info(string moduleId, string message) => Lines.Add(message);
        public void Warn(string moduleId, string message) => Lines.Add(message);
        public void Error(string moduleId, string message, Exception exception) => Lines.Add(message);
    }
}
