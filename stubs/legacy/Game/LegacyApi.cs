// Stand-in for the older game API (not the real game): the signatures that mods built for an earlier game version
// still call, beside the current ones (C# binds those calls to these shorter overloads). Compile-only, for the mod
// stand-ins; where a member kept its name but changed its type, stubs/Game/PreloaderApi.cs leaves the current one out
// under LEGACY_API.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public partial class InputManager
{
    public bool KeyDown(InputKey key) => false;
    public bool KeyUp(InputKey key) => false;
    public bool KeyHold(InputKey key) => false;
    public string InputDisplayReplaceTags(string text, string tagPrefix, string tagSuffix) => text;
}

public partial class ChatManager
{
    public void PossessChat(PossessChatID id, string message, float typingSpeed, Color color, float delay, bool sendInTaxmanChat, int messagePrio, UnityEvent eventAfterMessage) { }
}

public partial class PlayerHealth
{
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex) { }
    public void Hurt(int damage, bool savingGrace, int enemyIndex) { }
}

public partial class PlayerController
{
    public void OverrideSpeed(float speed, float time) { }
}

public partial class PostProcessing
{
    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject owner) { }
}

public partial class PlayerVoiceChat
{
    public void OverridePitch(float multiplier, float timeIn, float timeOut, float time, bool oscillate) { }
}

public partial class ParticleScriptExplosion
{
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMultiplier, bool onlyParticleEffect, bool disableSound, float shakeMultiplier) => null;
}

public partial class PhysGrabObjectImpactDetector
{
    public void DestroyObject(bool effects) { }
}

public partial class Sound
{
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier) { }
}

public partial class PlayerAvatar
{
    public Transform localCameraTransform;
}

public partial class PhysGrabber
{
    public void ReleaseObjectRPC(bool physGrabEnded, float disableTimer) { }
}

public partial class LevelValuables
{
    public List<GameObject> tiny, small, medium, big, wide, tall, veryTall;
}
