// The game's part of the start, shared by the host and the tests: the four stand-in mods, then GapCloser, through
// the stand-in chainloader; then a world opened as the game does when a character enters it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GapCloser.Host
{
    public static class World
    {
        public static void LoadPlugins(string bepInExRoot)
        {
            Paths.SetRoot(bepInExRoot);
            Chainloader.Load(typeof(AzuCraftyBoxes.AzuCraftyBoxesPlugin), typeof(ValheimPlus.ValheimPlusPlugin),
                typeof(ExtraSlots.ExtraSlots), typeof(ValheimCommunityPatch.ValheimCommunityPatchPlugin), typeof(Plugin));
        }

        // ZNetScene, ObjectDB, Game, the HUD and console, the local player and the main camera, with no content of its own.
        public static Player Open()
        {
            var scene = new GameObject("_NetScene");
            scene.AddComponent<ZNetScene>();
            scene.AddComponent<ObjectDB>();
            scene.AddComponent<Game>();
            scene.AddComponent<EnvMan>();
            var gui = new GameObject("_GameMain");
            gui.AddComponent<Hud>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<InventoryGui>();
            gui.AddComponent<Chat>();
            gui.AddComponent<Console>();
            Terminal.InitTerminal();
            var player = Game.instance.SpawnPlayer(Vector3.zero);
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.transform.position = new Vector3(0, 2, -4);
            var camera = eye.AddComponent<Camera>();
            camera.depthTextureMode = DepthTextureMode.Depth;
            return player;
        }
    }
}
