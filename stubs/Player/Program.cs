// Stand-in for the built Unity player and its scene: runs the game's [RuntimeInitializeOnLoadMethod]
// methods, creates the scene's one GameObject holding SeltaVik.Game, and runs frames until Application.Quit.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        var game = typeof(SeltaVik.Game).Assembly;
        RunInitializers(game, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
        InputScript.Attach(args);
        new GameObject("Game", typeof(SeltaVik.Game));
        RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        while (!StandInPlayer.quitRequested) StandInPlayer.RunFrame();
        Console.Out.Flush();
        return StandInPlayer.exitCode;
    }

    // Static methods marked [RuntimeInitializeOnLoadMethod], in the order of the load types given.
    static void RunInitializers(Assembly assembly, params RuntimeInitializeLoadType[] order)
    {
        var methods = new List<(RuntimeInitializeLoadType, MethodInfo)>();
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
        foreach (var t in types)
            foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((a.loadType, m));
            }
        foreach (var type in order)
            foreach (var (loadType, m) in methods)
            {
                if (loadType != type) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
    }
}
