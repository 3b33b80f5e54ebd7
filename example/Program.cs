// The host's part, and no more: BepInEx loads the plug-in, then the (stand-in) game starts its
// world and runs one second of frames. What it prints is the mod's own log.
using BrareZa;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<BrareZaPlugin>();

ValheimWorld.Start();
for (int frame = 0; frame < 60; frame++)
{
    EngineLoop.RunFrame(1f / 60f);
}
