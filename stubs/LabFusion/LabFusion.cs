// Stand-in for the LabFusion multiplayer mod (assembly LabFusion), which these machines lack:
// players, their ids and metadata, voice sources and the local voice state, as plain fields that
// the example host sets. Only the members Hl2Hud and the host call.
using System.Collections.Generic;
using LabFusion.Player;
using LabFusion.Voice;
using UnityEngine;

namespace LabFusion.Player
{
    public class PlayerID
    {
        public byte SmallID;
        public bool IsValid = true, IsMe;
        public PlayerMetadata Metadata = new();
    }

    public class PlayerMetadata { public MetadataVariable Nickname = new(); }

    public class MetadataVariable
    {
        private string _value;
        public string GetValue() => _value;
        public void SetValue(string value) => _value = value;
    }
}

namespace LabFusion.Voice
{
    public class VoiceSource
    {
        public bool ReceivingInput, Muted;
        public float Amplitude;
        public AudioSource AudioSource;
    }

    public class RigVoiceSource
    {
        public VoiceSource VoiceSource;
        public Transform Mouth;
    }

    /// <summary>The local player's own voice.</summary>
    public static class VoiceInfo
    {
        public static bool HasVoiceActivity, IsMuted;
        public static float VoiceAmplitude;
    }
}

namespace LabFusion.Entities
{
    public class RigRefs { public Transform Head, Mouth, Headset; }

    public class AvatarIcon { public Texture Texture; }

    public class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new();
        public PlayerID PlayerID;
        public RigVoiceSource VoiceSource;
        public RigRefs RigRefs;
        public AvatarIcon Icon;
        public string Username;
    }
}
