// Stand-in for the game the plugin plays music in: only the classes and members BiomeMusicPlugin
// uses. What the game would work out (the player's biome, shelter, attack and weapon; a fire
// burning; a character being a living boss) is plain state that the host sets.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public bool m_enabled = true;
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
    }

    public static MusicMan instance;
    // The game's music volume setting.
    public static float m_masterMusicVolume = 1f;

    public List<NamedMusic> m_music = new List<NamedMusic>();
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    public string GetSailingMusic() => "sailing";
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_musicMixer;

    private void Awake() => instance = this;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public string m_ambientMusic;

    private void Awake() => instance = this;

    public string GetAmbientMusic() => m_ambientMusic;
}

[Serializable]
public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public string m_musicDay = "";
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    private void Awake() => instance = this;
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public string m_forceMusic = "";
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Ocean = 32,
        Mistlands = 64,
        AshLands = 128,
        DeepNorth = 256,
    }
}

public class Skills
{
    public enum SkillType { None, Pickaxes }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public Skills.SkillType m_skillType;
        }

        public SharedData m_shared = new SharedData();
    }
}

public class Character : MonoBehaviour
{
    public string m_bossEvent = "";
    public bool m_boss;
    public bool m_dead;

    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
}

public class Player : Character
{
    public static Player m_localPlayer;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_inShelter;
    public bool m_inAttack;
    public ItemDrop.ItemData m_weapon;

    public Heightmap.Biome GetCurrentBiome() => m_biome;
    public bool InShelter() => m_inShelter;
    public bool InAttack() => m_inAttack;
    public ItemDrop.ItemData GetCurrentWeapon() => m_weapon;
}

public class Fireplace : MonoBehaviour
{
    public bool m_burning = true;

    public bool IsBurning() => m_burning;
}

public class WearNTear : MonoBehaviour { }
