// Stand-in for Il2CppInterop, the game's Il2CppSLZ.Marrow assemblies, BoneLib and MelonLoader, written only so the
// mod builds and its tests and example run; it is no part of the mod.
using System.Collections;
using System.Reflection;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase { public T TryCast<T>() where T : Il2CppObjectBase => this as T; }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T>(T[] items) : IEnumerable<T>
    {
        public int Length => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public sealed class Il2CppReferenceArray<T>(T[] items) : Il2CppArrayBase<T>(items)
    { public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items); }
}

namespace Il2CppSLZ.Marrow
{
    /// <summary>The player's rig; the host sets its hands.</summary>
    public sealed class RigManager : Component { public Hand leftHand, rightHand; }
    /// <summary>A hand and the object it holds, if any.</summary>
    public sealed class Hand : Component { public GameObject attachedObject; }
}
namespace Il2CppSLZ.Marrow.Interaction { public sealed class MarrowEntity : Component { } }
namespace Il2CppSLZ.Marrow.Pool { public sealed class Poolee : Component { } }

namespace BoneLib
{
    public static class Player
    {
        /// <summary>The rig of the loaded scenes, or null while none is loaded.</summary>
        public static RigManager RigManager => Object.FindObjectsOfType<RigManager>().FirstOrDefault();
        public static Hand LeftHand => RigManager ? RigManager.leftHand : null;
        public static Hand RightHand => RigManager ? RigManager.rightHand : null;
        public static GameObject GetObjectInHand(Hand hand) => hand ? hand.attachedObject : null;
    }
}

namespace MelonLoader
{
    public abstract class MelonMod
    {
        /// <summary>Named after the assembly's MelonInfo, as the loader does.</summary>
        public MelonLogger.Instance LoggerInstance { get; }
        protected MelonMod() => LoggerInstance = new(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }
    public static class MelonLogger
    {
        /// <summary>Prints each line to the console behind the mod's name.</summary>
        public sealed class Instance(string name)
        {
            public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{name}] [Error] {text}");
        }
    }
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    { public Type SystemType => type; public string Name => name; public string Version => version; public string Author => author; }
    /// <summary>Without a developer and name the mod loads into any game.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute(string developer = null, string name = null) : Attribute
    { public string Developer => developer; public string Name => name; }
}
