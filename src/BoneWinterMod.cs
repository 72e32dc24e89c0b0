using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(BoneWinter.BoneWinterMod), "BoneWinter", "1.0.0", "BoneWinter")]
[assembly: MelonGame]

namespace BoneWinter;

/// <summary>
/// The class MelonLoader creates: covers each initialized scene with snow, lets the player's rig
/// leave footprints, clears them on Backspace and removes the snow when the scene unloads.
/// </summary>
public sealed class BoneWinterMod : MelonMod
{
    private SnowCoverage snow; private CoverageOptions options; private Material material;

    public override void OnInitializeMelon()
    { snow = new(LoggerInstance); options = new();
        // A material without a colour is white, which serves as the plain snow placeholder.
        material = new(Shader.Find("Standard")); }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName) => snow.Generate(material, options);

    public override void OnUpdate()
    { snow.Update(); RigManager rig = Player.RigManager;
        // The rig stands at the player's feet; depth 1 presses a full snow thickness.
        if (rig) snow.Stamp(rig.transform.position, rig.transform.forward, 1);
        if (Input.GetKeyDown(KeyCode.Backspace)) snow.ClearImpressions(); }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName) => snow.Clear();
}
