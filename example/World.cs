// The host's part, done as the game and its loader would: the game's singletons with their own
// music table, the local player, and BiomeMusicPlugin loaded on a GameObject of its own.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace BiomeMusic.Example
{
    /// <summary>
    /// Only one World is live at a time: the constructor resets the engine's static state, which
    /// every earlier World shared.
    /// </summary>
    public class World
    {
        public static readonly string[] Biomes = { "meadows", "blackforest", "swamp", "mountain", "plains",
                                                   "ocean", "mistlands", "ashlands", "deepnorth" };
        /// <summary>
        /// "boss=PREFAB" stands for "boss=" followed by any prefab name, as Knows accepts.
        /// </summary>
        public static readonly string[] Places = { "home", "base", "boss=PREFAB", "mine", "menu" };

        // The game's own music: each biome's day music, home, sailing, and each boss event's.
        static readonly (Heightmap.Biome biome, string cue)[] DayMusic =
        {
            (Heightmap.Biome.Meadows, "Meadows(day)"), (Heightmap.Biome.BlackForest, "Black Forest(day)"),
            (Heightmap.Biome.Swamp, "Swamps"), (Heightmap.Biome.Mountain, "Mountains"),
            (Heightmap.Biome.Plains, "Plains"), (Heightmap.Biome.Ocean, "sailing"),
            (Heightmap.Biome.Mistlands, "Mistlands"), (Heightmap.Biome.AshLands, "Ashlands"),
            (Heightmap.Biome.DeepNorth, "Deep North"),
        };
        /// <summary>
        /// Each prefab, lowercased, becomes the name of a random event that forces that cue. Boss
        /// sets the same lowercased name as a character's boss event, which links a boss to its
        /// music.
        /// </summary>
        static readonly (string prefab, string cue)[] BossMusic =
        {
            ("Eikthyr", "Battle 1 - Eikthyr"), ("gd_King", "Battle 2 - Elder"), ("Bonemass", "Boss 3 Bonemass"),
            ("Dragon", "Boss 4 Mother"), ("GoblinKing", "Boss 5 Yagluth"), ("SeekerQueen", "Boss 6 Queen"),
            ("Fader", "Boss 7 Fader"),
        };

        /// <summary>
        /// The plugin keeps its AudioSource in a private field; PluginSource reads it through this
        /// field for Status and the tests.
        /// </summary>
        static readonly FieldInfo PluginSourceField =
            typeof(BiomeMusicPlugin).GetField("source", BindingFlags.Instance | BindingFlags.NonPublic);

        public readonly Player player;
        public readonly AudioSource gameMusic;
        public readonly BiomeMusicPlugin plugin;
        readonly List<GameObject> scenery = new List<GameObject>();

        // A fresh engine and game for the game folder, then the plugin, whose Awake runs at once.
        public World(string gameDir)
        {
            // The loader's root must be set before the plugin is added, because the plugin base
            // constructor builds the config path from it. The master volume is set back because a
            // test changes it.
            Engine.Reset();
            Paths.GameRootPath = gameDir;
            MusicMan.m_masterMusicVolume = 1f;

            GameObject main = new GameObject("_GameMain");
            MusicMan music = main.AddComponent<MusicMan>();
            // MusicMan's Awake adds its AudioSource to this object, so the first one found is the
            // game's music source.
            gameMusic = music.GetComponentsInChildren<AudioSource>(true)[0];
            // The mixer has a single group, Music, which FindMatchingGroups returns first.
            main.AddComponent<AudioMan>().m_musicMixer = new AudioMixer("Music").FindMatchingGroups("Music")[0];
            EnvMan env = main.AddComponent<EnvMan>();
            RandEventSystem events = main.AddComponent<RandEventSystem>();

            foreach (var (biome, cue) in DayMusic)
            {
                env.m_biomes.Add(new BiomeEnvSetup { m_biome = biome, m_musicDay = cue });
                // Ocean's day cue is the name "sailing". That cue gets its one entry below with
                // its own clip, so the table holds no second sailing entry.
                if (cue != "sailing") music.m_music.Add(Cue(cue, cue));
            }
            music.m_music.Add(Cue("home", "HomeBase"));
            music.m_music.Add(Cue("sailing", "Sailing4"));
            foreach (var (prefab, cue) in BossMusic)
            {
                events.m_events.Add(new RandomEvent { m_name = prefab.ToLowerInvariant(), m_forceMusic = cue });
                music.m_music.Add(Cue(cue, cue));
            }

            // The plugin is added last because its Awake runs inside AddComponent. The singletons,
            // the cue table and the local player therefore already exist when it runs.
            player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            plugin = new GameObject("BepInEx_Manager").AddComponent<BiomeMusicPlugin>();
        }

        // A silent clip of three minutes.
        static MusicMan.NamedMusic Cue(string name, string clip) => new MusicMan.NamedMusic
        {
            m_name = name,
            m_clips = new[] { AudioClip.Create(clip, 180 * 44100, 2, 44100, false) },
        };

        public AudioSource PluginSource => PluginSourceField.GetValue(plugin) as AudioSource;

        /// <summary>
        /// &amp;&amp; binds before ||, so "boss=" needs a name after it: "boss=" alone is unknown
        /// and "boss=x" is known.
        /// </summary>
        public static bool Knows(string place) =>
            Array.IndexOf(Biomes, place) >= 0 || Array.IndexOf(Places, place) >= 0
            || place.StartsWith("boss=") && place.Length > 5;

        // Puts the player at a known place, clearing what stood around the last one.
        public void Go(string place)
        {
            // Destroy takes effect at once in this engine, so the old colliders no longer show up
            // in Physics.OverlapSphere.
            foreach (GameObject thing in scenery) Object.Destroy(thing);
            scenery.Clear();
            // The menu leaves no local player; the player object is kept and set back by the next
            // place.
            Player.m_localPlayer = place == "menu" ? null : player;
            // Shelter, attack and weapon are cleared for every place, but the biome is not, so
            // "home" after "swamp" is still in the swamp.
            player.m_inShelter = player.m_inAttack = false;
            player.m_weapon = null;

            if (Array.IndexOf(Biomes, place) >= 0)
                player.m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), place, true);
            else if (place == "home")
            {
                player.m_inShelter = true;
                // Puts a fire pit 3 units off with a Fireplace, which burns by default.
                Put("fire_pit", new Vector3(3f, 0f, 0f), new Vector3(1f, 1f, 1f)).AddComponent<Fireplace>();
            }
            else if (place == "base")
                for (int i = 0; i < 5; i++)
                    Put("wood_wall", new Vector3((i - 2) * 0.4f, 0f, 0.5f), new Vector3(0.4f, 2f, 0.2f)).AddComponent<WearNTear>();
            else if (place.StartsWith("boss="))
                Boss(place.Substring(5), 50f);
            else if (place == "mine")
            {
                player.m_weapon = new ItemDrop.ItemData();
                player.m_weapon.m_shared.m_skillType = Skills.SkillType.Pickaxes;
                player.m_inAttack = true;
            }
        }

        // A living boss of that prefab name, that far from the player.
        public Character Boss(string prefab, float distance)
        {
            // Builds a 2 by 3 by 2 box at that distance along x, named as a spawned copy. It
            // counts as scenery, so the next Go removes it, and it stays alive until m_dead is
            // set.
            Character boss = Put(prefab + "(Clone)", new Vector3(distance, 0f, 0f), new Vector3(2f, 3f, 2f)).AddComponent<Character>();
            boss.m_boss = true;
            boss.m_bossEvent = prefab.ToLowerInvariant();
            return boss;
        }

        public GameObject Put(string name, Vector3 position, Vector3 size)
        {
            GameObject thing = new GameObject(name);
            thing.transform.position = position;
            thing.AddComponent<Collider>().size = size;
            scenery.Add(thing);
            return thing;
        }

        // Steps frames of a tenth of a second for that much game time.
        public void Run(float seconds)
        {
            // Rounds to whole frames of 0.1 s: 30 s gives 300 frames, 1.5 s gives 15, and 0.04 s
            // gives none.
            for (int i = (int)Math.Round(seconds / Time.deltaTime); i > 0; i--) Engine.Step();
        }

        // As the game does on quitting.
        public void Quit() => Object.Destroy(plugin.gameObject);

        public string Status(string place)
        {
            AudioSource source = PluginSource;
            // A source that is null or not playing is reported without a clip name.
            string plays = source == null ? "no player source yet"
                : source.isPlaying ? $"plays {source.clip.name} at {source.time:F1}s, volume {source.volume:F2}"
                : $"silent, volume {source.volume:F2}";
            // Example: "[   30.0s] == meadows: plays a at 12.3s, volume 0.80; game music muted",
            // with the time padded to seven characters.
            return $"[{Time.time,7:F1}s] == {place}: {plays}; game music {(gameMusic.mute ? "muted" : "unmuted")}";
        }
    }
}
