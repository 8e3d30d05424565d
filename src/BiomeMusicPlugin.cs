/*
 * Replaces the game's music with locally loaded tracks chosen by where the local player is and
 * what they are doing. Awake binds the settings and starts LoadAllClips, which fills per-zone clip
 * lists from folders, creates a persistent AudioSource and, if any track loaded, starts MusicLoop.
 * Each turn, MusicLoop works out a (zone, cue) playlist through GetPlaylist and GetBiomeKey. On a
 * change it saves the playing position and fades out; it then resumes a saved track or draws the
 * next shuffled one, mutes the game's own music source through TakeMusicChannel, and fades in.
 * Every frame, Update re-derives the volume from the shared _fade and gain fields, resets state
 * when no player exists, and records pickaxe swings for mining detection.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using System.IO;

namespace BiomeMusic
{
    [BepInPlugin("mivitec.biomemusic", "BiomeMusic", "1.15.2")]
    public class BiomeMusicPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set from the plugin's Logger in Awake, which runs before any of the code that writes to
        /// it.
        /// </summary>
        private static ManualLogSource Log;

        private ConfigEntry<bool> cfgIncludeVanilla;
        private ConfigEntry<float> cfgVolume;
        private ConfigEntry<float> cfgMinGap;
        private ConfigEntry<float> cfgMaxGap;
        private ConfigEntry<float> cfgFadeTime;
        private ConfigEntry<float> cfgBossRadius;
        private ConfigEntry<float> cfgBuildingRadius;
        private ConfigEntry<float> cfgHomeGrace;
        private ConfigEntry<float> cfgFireplaceRadius;
        private ConfigEntry<bool> cfgMiningMusic;
        private ConfigEntry<float> cfgMiningLinger;

        // Boss folder name → lowercased boss object name
        private static readonly Dictionary<string, string> BossFolders =
            new Dictionary<string, string>
            {
                { "eikthyr",  "eikthyr"    },
                { "elder",    "gd_king"    },
                { "bonemass", "bonemass"   },
                { "moder",    "dragon"     },
                { "yagluth",  "goblinking" },
                { "queen",    "seekerqueen"},
                { "fader",    "fader"      },
            };

        /// <summary>
        /// Null if MusicMan has no such instance field. In that case TakeMusicChannel returns false
        /// and MusicLoop keeps waiting instead of playing over the game's music.
        /// </summary>
        private static readonly FieldInfo NativeSourceField =
            typeof(MusicMan).GetField("m_musicSource", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Keyed by zone names such as "meadows" or "boss_dragon". A list can be empty when its
        /// folder exists but no file in it loaded, which is why HasClips also checks Count.
        /// </summary>
        private readonly Dictionary<string, List<AudioClip>> clips
            = new Dictionary<string, List<AudioClip>>();
        /// <summary>
        /// Tracks from global/ folders, appended once to every zone except the boss and mining
        /// zones after loading ends.
        /// </summary>
        private readonly List<AudioClip> globalClips = new List<AudioClip>();

        /// <summary>
        /// A resume point for each full (zone, cue) pair, so the same zone under another cue is a
        /// separate entry. It is written when a zone change interrupts playback and is used or
        /// dropped the next time that playlist starts.
        /// </summary>
        private readonly Dictionary<(string zone, string vanilla),
                (AudioClip clip, float time)> _saved
            = new Dictionary<(string, string), (AudioClip, float)>();

        /// <summary>
        /// Starting far in the past makes Time.time minus these exceed any normal grace or linger
        /// setting, so neither home nor mining is active until a real shelter visit or swing sets
        /// them.
        /// </summary>
        private float _lastShelterTime = -999f;
        private float _lastMineTime = -999f;

        /// <summary>
        /// One shuffled queue per playlist pair. NextClip refills a queue when it runs empty, so
        /// each track plays once per cycle.
        /// </summary>
        private readonly Dictionary<(string zone, string vanilla), Queue<AudioClip>> _queues
            = new Dictionary<(string, string), Queue<AudioClip>>();

        // Measured loudness (LUFS) of custom tracks recognised by their file hash.
        private readonly Dictionary<AudioClip, float> customLoudness
            = new Dictionary<AudioClip, float>();
        /// <summary>
        /// Set by GetPlaybackGain at each track start: the current clip's loudness-matched gain and
        /// the largest gain any custom track in the zone could need. Update uses both.
        /// </summary>
        private float playbackGain = 1f;
        private float maximumPlaylistGain = 1f;

        /// <summary>
        /// Created only at the end of LoadAllClips, so it stays null while loading; Update,
        /// OnDestroy and AttachToMusicMixer all check for that.
        /// </summary>
        private AudioSource source;
        /// <summary>
        /// A 0–1 fade factor driven by FadeIn and FadeOutAndStop. Update multiplies it into the
        /// volume each frame, so the fades never write source.volume themselves.
        /// </summary>
        private float _fade = 1f;
        /// <summary>
        /// Starts as (null, null). The first comparison in MusicLoop happens while nothing plays,
        /// so no bogus resume point is saved for it.
        /// </summary>
        private (string zone, string vanilla) _currentZone;
        /// <summary>
        /// While true, MusicLoop only polls and makes no zone decisions, so a second fade-out can't
        /// start during the first.
        /// </summary>
        private bool _isFading;
        /// <summary>
        /// Set on a zone change so the next track starts right after the fade-out instead of after
        /// the random gap used for natural endings.
        /// </summary>
        private bool _skipNextGap;
        /// <summary>
        /// The game source this plugin muted, and its mute state beforehand. ReleaseNativeSource
        /// restores that state.
        /// </summary>
        private AudioSource mutedSource;
        private bool originalMute;

        private void Awake()
        {
            Log = Logger;

            // Values are read through .Value where they are used rather than copied here, so each
            // use sees the current setting.
            cfgIncludeVanilla = Config.Bind("Audio", "IncludeVanilla", true, "Shuffle Valheim music with custom tracks in each zone.");
            cfgVolume = Config.Bind("Audio", "Volume", 0.8f, "Overall playlist volume relative to the game music level (0.0-1.0)");
            cfgMinGap = Config.Bind("Audio", "MinGap", 1f, "Min seconds gap between tracks (natural endings)");
            cfgMaxGap = Config.Bind("Audio", "MaxGap", 3f, "Max seconds gap between tracks (natural endings)");
            cfgFadeTime = Config.Bind("Audio", "FadeTime", 2f, "Seconds to fade in/out on zone change");
            cfgBossRadius = Config.Bind("Detection", "BossRadius", 150f, "Meters to detect a nearby boss");
            cfgBuildingRadius = Config.Bind("Detection", "BuildingRadius", 1f, "Meters to detect nearby structural pieces");
            cfgHomeGrace = Config.Bind("Detection", "HomeGrace", 3f, "Seconds home music lingers after leaving shelter");
            cfgFireplaceRadius = Config.Bind("Detection", "FireplaceRadius", 12f, "Meters to detect a burning fireplace outdoors");
            cfgMiningMusic = Config.Bind("Mining", "Enabled", true, "EXPERIMENTAL: play mining/ tracks while swinging a pickaxe");
            cfgMiningLinger = Config.Bind("Mining", "Linger", 20f, "Seconds mining music keeps playing after the last pickaxe swing");

            // Prefer the music/ folder next to this DLL; fall back to the
            // BepInEx/plugins/BiomeMusic/ convention.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string musicDir = Path.Combine(pluginDir, "music");
            if (!Directory.Exists(musicDir))
                musicDir = Path.Combine(Paths.PluginPath, "BiomeMusic", "music");
            Log.LogInfo("[BiomeMusic] Music folder: " + musicDir);

            // Personal tracks: BepInEx/config/BiomeMusic/music-personal/ survives updates that
            // replace the plugin folder; a music-personal/ beside the music folder is read too.
            string personalCfg = Path.Combine(Paths.ConfigPath, "BiomeMusic", "music-personal");
            string personalLegacy = Path.Combine(Path.GetDirectoryName(musicDir), "music-personal");
            Log.LogInfo("[BiomeMusic] Personal folder: " + personalCfg);

            // Loading runs as a coroutine so each file is awaited in turn, and MusicLoop is
            // started only from its end. The roots are searched in this order and their tracks add
            // up in the same zone lists.
            StartCoroutine(LoadAllClips(musicDir, personalCfg, personalLegacy));
        }

        // Release the game's channel.
        void ReleaseNativeSource()
        {
            // Restores the earlier mute state rather than forcing it off. Clearing the reference
            // makes the next TakeMusicChannel capture the state afresh.
            if (mutedSource != null) mutedSource.mute = originalMute;
            mutedSource = null;
        }

        bool TakeMusicChannel()
        {
            MusicMan mm = MusicMan.instance;
            // Null when MusicMan does not exist yet or the reflected field was not found.
            AudioSource native = mm == null ? null
                : NativeSourceField?.GetValue(mm) as AudioSource;
            // If the game has swapped its source, the old one is unmuted before the new one is
            // muted below.
            if (native != mutedSource) ReleaseNativeSource();
            if (native == null) return false;

            // Checked on every use, not once per game instance: if MusicMan's AudioSource
            // changes, the new one is muted as well. A plain mute is used because reading and
            // rewriting the volume would clobber a concurrent fade.
            if (mutedSource == null) {
                mutedSource = native;
                originalMute = native.mute;
                native.mute = true;
            }
            // Called on every take because AudioMan may not exist on the first attempts;
            // AttachToMusicMixer returns at once after it has succeeded.
            AttachToMusicMixer();
            return true;
        }

        void OnDestroy()
        {
            ReleaseNativeSource();
            // The player object survives scene loads through DontDestroyOnLoad, so it has to be
            // destroyed explicitly.
            if (source != null) Destroy(source.gameObject);
        }

        void AttachToMusicMixer()
        {
            // Once a group is assigned, no further search is made.
            if (source == null || source.outputAudioMixerGroup != null) return;
            AudioMan am = AudioMan.instance;
            if (am == null) return;

            // AudioMan exposes its channel groups privately; the field name is the one part of
            // this that would have to change if upstream renames a channel. Everything after it
            // degrades by failing, never by routing into the wrong channel.
            AudioMixerGroup musicGroup = null;
            // Any reflection error is swallowed, leaving musicGroup null so the search below runs.
            try {
                musicGroup = typeof(AudioMan)
                    .GetField("m_musicMixer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(am) as AudioMixerGroup;
            } catch {}

            if (musicGroup == null) {
                // The fallback looks through the mixers the game's own sources already output to,
                // including sources on inactive objects.
                List<AudioSource> sources = new List<AudioSource>(am.GetComponentsInChildren<AudioSource>(true));
                if (MusicMan.instance != null)
                    sources.AddRange(MusicMan.instance.GetComponentsInChildren<AudioSource>(true));
                foreach (AudioSource gameSource in sources) {
                    AudioMixer mixer = gameSource != null && gameSource.outputAudioMixerGroup != null
                        ? gameSource.outputAudioMixerGroup.audioMixer : null;
                    if (mixer == null) continue;
                    // Match the exact name; FindMatchingGroups is substring/path based.
                    foreach (AudioMixerGroup g in mixer.FindMatchingGroups("Music"))
                        if (g.name == "Music") { musicGroup = g; break; }
                    if (musicGroup != null) break;
                }
            }
            // If nothing matched, the source keeps Unity's default output and this is retried on
            // the next take.
            if (musicGroup == null) return;
            source.outputAudioMixerGroup = musicGroup;
            Log.LogInfo("[BiomeMusic] Using the game's music channel (" + musicGroup.name + ") (same as vanilla music)");
        }

        private void Update()
        {
            // No player means the menu or a loading screen. Playback stops, the game's source is
            // restored, and saved positions, queues and timers are cleared so the next session
            // starts fresh.
            if (Player.m_localPlayer == null && source != null)
            {
                if (source.isPlaying) source.Stop();
                ReleaseNativeSource();
                _saved.Clear();
                _queues.Clear();
                _lastMineTime = _lastShelterTime = -999f;
            }

            // Re-applied every frame because the volume slider writes m_masterMusicVolume
            // directly, which would otherwise clobber anything set once at load. The fade is
            // directional and must survive the re-application, hence the separate factor.
            if (source != null)
            {
                // Example: Volume 0.8 with master 1.0 gives 0.8. With playbackGain 2 and
                // maximumPlaylistGain 2 the divisor is max(1, 1.6) = 1.6, so volume = fade × 1.6 /
                // 1.6 = 1.0. With master 0.5 the divisor is 1, giving fade × 0.8. So tracks are
                // scaled down together only when the loudest boost would pass 1.
                float effectiveVolume = Mathf.Clamp01(cfgVolume.Value)
                    * MusicMan.m_masterMusicVolume;
                source.volume = _fade * playbackGain * effectiveVolume
                    / Mathf.Max(1f, maximumPlaylistGain * effectiveVolume);
            }

            if (cfgMiningMusic == null || !cfgMiningMusic.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Exceptions from the game calls are swallowed; that frame's swing is simply not
            // recorded.
            try
            {
                var weapon = player.GetCurrentWeapon();
                if (weapon != null &&
                    weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes &&
                    player.InAttack())
                {
                    // Only the time of the latest swing is kept; IsMining measures the linger from
                    // it.
                    _lastMineTime = Time.time;
                }
            }
            catch {}
        }

        bool IsMining()
        {
            // Example: with Linger 20 and a swing at t = 100, this is true until t reaches 120.
            return cfgMiningMusic.Value &&
                   Time.time - _lastMineTime < cfgMiningLinger.Value;
        }

        bool HasClips(string zone)
        {
            List<AudioClip> zoneClips;
            // A zone whose folder existed but loaded no clips counts as having none.
            return clips.TryGetValue(zone, out zoneClips) && zoneClips.Count > 0;
        }

        static MusicMan.NamedMusic FindCue(string cue)
        {
            MusicMan mm = MusicMan.instance;
            // Matches only enabled cues with the exact name, and gives null when MusicMan is
            // absent or the name is empty.
            return mm == null || string.IsNullOrEmpty(cue) ? null
                : mm.m_music.Find(track => track.m_enabled && track.m_name == cue);
        }

        private float GetPlaybackGain(AudioClip clip, string zone, string cue)
        {
            // Example: reference −12.9 LUFS and a clip at −15.9 give cue gain × 10^(3/20) ≈ 1.41 ×
            // cue gain. The call also sets maximumPlaylistGain as a side effect, which Update
            // reads from then on.
            MusicMan.NamedMusic originalCue = FindCue(cue);
            float originalCueGain = originalCue?.m_volume ?? 1f;

            // Use the cue's measured clips when any are known. Otherwise use a fixed baseline,
            // not some track currently playing, which would make that one (and possibly loud)
            // vanilla track the reference.
            float reference = 0f;
            int measured = 0;
            if (originalCue?.m_clips != null)
                foreach (AudioClip item in originalCue.m_clips)
                    if (item != null && TrackLevels.Vanilla.TryGetValue(item.name, out float level)) {
                        reference += level; measured++;
                    }
            // The average is taken directly over the LUFS values. With no measured cue clip, the
            // TrackLevels.BiomeMedian constant is the reference.
            float originalLoudness = measured > 0 ? reference / measured
                : TrackLevels.BiomeMedian;

            // The quietest custom track in the zone sets how far the playlist may be raised.
            float quietest = originalLoudness;
            // Only clips loaded for the zone are checked, and those with no measured level are
            // skipped; vanilla clips from the cue never appear in this list.
            if (clips.TryGetValue(zone, out var zoneClips))
                foreach (AudioClip a in zoneClips)
                    if (customLoudness.TryGetValue(a, out float l)) quietest = Mathf.Min(quietest, l);
            // quietest starts at the reference and only goes down, so this is never below the cue
            // gain. With a reference of -12.9 LUFS and a quietest track of -18.9, it is cue gain ×
            // 10^(6/20) ≈ 2.0.
            maximumPlaylistGain = originalCueGain * Mathf.Pow(10f, (originalLoudness - quietest) / 20f);

            // Unmeasured clips, including the cue's own clips drawn into the pool, play at the
            // cue's gain alone.
            if (!customLoudness.TryGetValue(clip, out float clipLoudness)) return originalCueGain;
            float loudnessGain = Mathf.Pow(10f, (originalLoudness - clipLoudness) / 20f);
            Log.LogInfo($"[BiomeMusic] {clip.name}: {clipLoudness:F1} → {originalLoudness:F1} LUFS, cue gain {originalCueGain:F2}");
            return originalCueGain * loudnessGain;
        }

        // Shuffle-without-repeat playlist. Deliberately local rather than
        // MusicMan.GetRandomClip, which makes no such guarantee, and local rather than stored
        // on the clips, which are shared assets.
        AudioClip NextClip((string zone, string vanilla) playlist)
        {
            // Rebuilt when no queue exists or it is used up. Example: 3 custom tracks and 2 cue
            // clips give a 5-track queue that plays each one once before reshuffling.
            if (!_queues.TryGetValue(playlist, out var queue) || queue.Count == 0)
            {
                List<AudioClip> pool = clips.TryGetValue(playlist.zone, out var local)
                    ? new List<AudioClip>(local) : new List<AudioClip>();
                MusicMan.NamedMusic vanilla = FindCue(playlist.vanilla);
                if (vanilla?.m_clips != null)
                    foreach (AudioClip a in vanilla.m_clips)
                        if (a != null && !pool.Contains(a)) pool.Add(a);
                // No queue is stored for an empty pool, so the next call tries again. MusicLoop
                // treats null as nothing to play.
                if (pool.Count == 0) return null;

                // Fisher-Yates
                for (int i = pool.Count - 1; i > 0; i--)
                {
                    // The integer overload excludes its maximum, so j falls in 0..i, as the
                    // shuffle needs.
                    int j = Random.Range(0, i + 1);
                    AudioClip t = pool[i]; pool[i] = pool[j]; pool[j] = t;
                }
                _queues[playlist] = new Queue<AudioClip>(pool);
                Log.LogInfo($"[BiomeMusic] [{playlist}] reshuffled ({pool.Count} tracks)");
            }
            // The queue is non-empty here, because it is either refilled from a non-empty pool or
            // was non-empty already.
            return _queues[playlist].Dequeue();
        }

        IEnumerator FadeOutAndStop()
        {
            _isFading = true;
            // Starting from the current factor means a fade-out that interrupts a fade-in
            // continues down without a jump in level.
            float startVol = _fade;
            float elapsed = 0f;
            float duration = cfgFadeTime.Value;

            // Also ends early if the clip finishes by itself. With a FadeTime of 0 the loop is
            // skipped and the stop is immediate.
            while (elapsed < duration && source.isPlaying)
            {
                _fade = Mathf.Lerp(startVol, 0f, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // _isFading is cleared only after the stop, so MusicLoop next sees a silent source and
            // takes the no-gap path.
            source.Stop();
            _fade = 1f;  // reset for next track, already silent
            _isFading = false;
        }

        IEnumerator FadeIn()
        {
            float elapsed = 0f;
            float duration = cfgFadeTime.Value;

            // With a FadeTime of 0 the loop is skipped and the factor jumps straight to 1.
            // MusicLoop waits for this coroutine, so zone changes are only noticed once it ends.
            while (elapsed < duration)
            {
                _fade = Mathf.Lerp(0f, 1f, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            _fade = 1f;
        }

        Character GetNearbyBoss(Player player)
        {
            try
            {
                // Hits are taken in the order returned, with no sorting, so with two bosses in
                // range either may be chosen. Exceptions give null.
                Collider[] cols = Physics.OverlapSphere(player.transform.position, cfgBossRadius.Value);
                foreach (Collider c in cols)
                {
                    Character ch = c.GetComponentInParent<Character>();
                    if (ch != null && ch != player && ch.IsBoss() && !ch.IsDead())
                        return ch;
                }
            }
            catch {}
            return null;
        }

        static string BossZone(string prefabOrFolder)
        {
            // Example: the folder "moder" maps to "dragon" and the spawned object "Dragon"
            // lowercases to "dragon", so both give "boss_dragon". Names not in the table pass
            // through, so "troll" gives "boss_troll".
            string folder = prefabOrFolder.ToLowerInvariant();
            if (BossFolders.TryGetValue(folder, out string mapped)) folder = mapped;
            return "boss_" + folder;
        }

        (string zone, string vanilla) GetPlaylist(Player player, bool mix)
        {
            Character boss = GetNearbyBoss(player);
            if (boss != null)
            {
                // Strips the "(Clone)" suffix Unity adds to instantiated objects, so the name
                // matches the table.
                string prefab = boss.gameObject.name.Replace("(Clone)", "").Trim();
                string bossZone = BossZone(prefab);
                // Falls back to the shared boss/ folder when this boss has no folder of its own.
                string zone = HasClips(bossZone) ? bossZone : "boss";
                // Only in the mix: the cue is the forced music of the random event named by the
                // boss's m_bossEvent, or null if no event matches.
                var eventMusic = mix && RandEventSystem.instance != null
                    ? RandEventSystem.instance.m_events.Find(
                        (RandomEvent e) => e.m_name == boss.m_bossEvent)?.m_forceMusic
                    : null;
                // With neither custom boss tracks nor an event cue, the biome path below is used.
                // With only an event cue, the "boss" playlist plays that cue's clips.
                if (HasClips(zone) || !string.IsNullOrEmpty(eventMusic)) return (zone, eventMusic);
            }
            string biome = GetBiomeKey(player);
            // Outside the mix the cue is null, so NextClip's pool holds custom tracks only.
            if (!mix) return (biome, null);
            if (biome == "home") return (biome, "home");
            // At sea the cue is the game's sailing music rather than the biome music.
            if (biome == "ocean" && MusicMan.instance != null)
                return (biome, MusicMan.instance.GetSailingMusic());
            string vanilla = EnvMan.instance?.GetAmbientMusic();
            // Falls back to the day music of the matching biome setup when EnvMan reports no
            // ambient music.
            if (string.IsNullOrEmpty(vanilla) && EnvMan.instance != null)
                vanilla = EnvMan.instance.m_biomes.Find(
                    (BiomeEnvSetup setup) => setup.m_biome == player.GetCurrentBiome())?.m_musicDay;
            return (biome, vanilla);
        }

        private bool IsNearFireplace(Player player)
        {
            try
            {
                // Any burning fireplace in range counts. Exceptions give false, so home detection
                // just fails for that turn.
                Collider[] cols = Physics.OverlapSphere(player.transform.position, cfgFireplaceRadius.Value);
                foreach (Collider c in cols)
                {
                    Fireplace fp = c.GetComponentInParent<Fireplace>();
                    if (fp != null && fp.IsBurning())
                        return true;
                }
            }
            catch {}
            return false;
        }

        private bool IsNearBuilding(Player player)
        {
            // Five or more large structural pieces within range
            Collider[] cols = Physics.OverlapSphere(player.transform.position, cfgBuildingRadius.Value);
            int large = 0;
            foreach (Collider col in cols)
            {
                // Counts colliders rather than pieces, so one piece with several large colliders
                // can add more than one.
                if (col.GetComponentInParent<WearNTear>() == null) continue;
                Bounds b = col.bounds;
                // Short-circuiting means small colliders never increment the count. Example: four
                // large panels and a 0.5 m beam give 4, which is not enough.
                if (Mathf.Max(b.size.x, b.size.y, b.size.z) > 0.8f && ++large >= 5) return true;
            }
            return false;
        }

        // Returns a biome key from the local player's current position
        private string GetBiomeKey(Player player)
        {
            // The order sets priority: mining, then home, then its grace, then approaching, then
            // the biome. Mining applies only if mining tracks exist.
            if (HasClips("mining") && IsMining()) return "mining";

            bool nearFireplace = IsNearFireplace(player);
            bool shelter = player.InShelter();

            // Both shelter and a burning fire are needed to refresh the home timer.
            if (shelter && nearFireplace)
            {
                _lastShelterTime = Time.time;
                return "home";
            }

            // Example: with HomeGrace 3 and shelter last seen at t = 50, home holds until t
            // reaches 53.
            if (Time.time - _lastShelterTime < cfgHomeGrace.Value)
                return "home";

            if (HasClips("approaching") && IsNearBuilding(player)) return "approaching";

            switch (player.GetCurrentBiome())
            {
                case Heightmap.Biome.Meadows: return "meadows";
                case Heightmap.Biome.BlackForest: return "blackforest";
                case Heightmap.Biome.Swamp: return "swamp";
                case Heightmap.Biome.Mountain: return "mountain";
                case Heightmap.Biome.Plains: return "plains";
                case Heightmap.Biome.Ocean: return "ocean";
                case Heightmap.Biome.Mistlands: return "mistlands";
                case Heightmap.Biome.AshLands: return "ashlands";
                case Heightmap.Biome.DeepNorth: return "deepnorth";
                // Any other biome value, including none, uses the meadows playlist.
                default: return "meadows";
            }
        }

        // ── Audio loading ──────────────────────────────────────────

        IEnumerator LoadAllClips(params string[] roots)
        {
            // Only these folder names are read at each root, apart from boss/ subfolders and
            // global/ below.
            string[] biomes = { "meadows", "blackforest", "swamp", "mountain",
                                "plains", "ocean", "mistlands", "ashlands", "deepnorth",
                                "home", "boss", "approaching", "mining" };

            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (string biome in biomes)
                {
                    string dir = Path.Combine(root, biome);
                    if (!Directory.Exists(dir)) continue;
                    // Created even if no file loads, leaving an empty list that HasClips treats as
                    // no tracks.
                    if (!clips.ContainsKey(biome)) clips[biome] = new List<AudioClip>();

                    foreach (string f in Directory.GetFiles(dir, "*.ogg"))
                        yield return StartCoroutine(LoadClip(f, clips[biome], AudioType.OGGVORBIS));
                    foreach (string f in Directory.GetFiles(dir, "*.wav"))
                        yield return StartCoroutine(LoadClip(f, clips[biome], AudioType.WAV));
                }

                // boss/ may also hold one subfolder per boss
                string bossRoot = Path.Combine(root, "boss");
                if (Directory.Exists(bossRoot))
                    foreach (string sub in Directory.GetDirectories(bossRoot))
                    {
                        // Subfolders go through the same mapping as spawned bosses, so boss/elder/
                        // fills "boss_gd_king".
                        string key = BossZone(Path.GetFileName(sub));
                        if (!clips.ContainsKey(key)) clips[key] = new List<AudioClip>();
                        foreach (string f in Directory.GetFiles(sub, "*.ogg"))
                            yield return StartCoroutine(LoadClip(f, clips[key], AudioType.OGGVORBIS));
                        foreach (string f in Directory.GetFiles(sub, "*.wav"))
                            yield return StartCoroutine(LoadClip(f, clips[key], AudioType.WAV));
                    }

                string globalDir = Path.Combine(root, "global");
                if (Directory.Exists(globalDir))
                {
                    foreach (string f in Directory.GetFiles(globalDir, "*.ogg"))
                        yield return StartCoroutine(LoadClip(f, globalClips, AudioType.OGGVORBIS));
                    foreach (string f in Directory.GetFiles(globalDir, "*.wav"))
                        yield return StartCoroutine(LoadClip(f, globalClips, AudioType.WAV));
                }
            }

            foreach (var kv in clips)
                Log.LogInfo($"[BiomeMusic] {kv.Key}: {kv.Value.Count} track(s)");

            if (globalClips.Count > 0)
            {
                Log.LogInfo($"[BiomeMusic] global: {globalClips.Count} track(s)");
                // Boss and mining zones are left out, so they play only their own folders. A zone
                // with no folder gains a list here, so global tracks play there too.
                string[] everywhere = { "meadows", "blackforest", "swamp", "mountain", "plains",
                                        "ocean", "mistlands", "ashlands", "deepnorth", "home",
                                        "approaching" };
                foreach (string b in everywhere)
                {
                    if (!clips.ContainsKey(b)) clips[b] = new List<AudioClip>();
                    clips[b].AddRange(globalClips);
                }
            }

            // A 2D, non-looping source; MusicLoop chooses each next track itself.
            GameObject go = new GameObject("BiomeMusicPlayer");
            DontDestroyOnLoad(go);
            source = go.AddComponent<AudioSource>();
            source.spatialBlend = 0f;
            source.loop = false;
            _fade = 1f;

            // Counts slots, so a global track counts once for each of the 11 zones it was added
            // to.
            int total = 0;
            foreach (var list in clips.Values) total += list.Count;
            Log.LogInfo($"[BiomeMusic] Ready — {total} total slots.");

            // MusicLoop never starts, so TakeMusicChannel is never called and the game's music
            // stays unmuted.
            if (total == 0)
            {
                Log.LogWarning("[BiomeMusic] No tracks found in " + string.Join(", ", roots) + " — leaving vanilla music on.");
                yield break;
            }

            StartCoroutine(MusicLoop());
        }

        // Escapes the characters a file URL would otherwise misread; % goes first so the
        // escapes added for + and # are not encoded twice.
        static string FileUrl(string path) =>
            "file://" + path.Replace("%", "%25").Replace("+", "%2B").Replace("#", "%23");

        IEnumerator LoadClip(string path, List<AudioClip> target, AudioType type)
        {
            // Example: "a+b#1.ogg" becomes "a%2Bb%231.ogg" and "100%.ogg" becomes "100%25.ogg".
            string url = FileUrl(path);
            UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, type);
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
            yield return req.SendWebRequest();
            // The retry with the raw path runs only when escaping changed the URL. A path with no
            // %, + or # fails once and is reported.
            if (req.result != UnityWebRequest.Result.Success && url != "file://" + path)
            {
                req.Dispose();  // without this every retry leaks its native handlers
                req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type);
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                yield return req.SendWebRequest();
            }
            // Disposes whichever request is current, the first or the retry.
            using (req)
            {
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("[BiomeMusic] Load failed: " + path + " — " + req.error);
                }
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    // The file name without extension is what the log lines show for this clip.
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    // Added before hashing, so a file that can't be read for its hash still plays,
                    // just without a measured level.
                    target.Add(clip);
                    try {
                        // Measured loudness is a property of the file, not its name.
                        using (var stream = File.OpenRead(path))
                        using (var sha = System.Security.Cryptography.SHA256.Create()) {
                            // SHA-256 of the file bytes as uppercase hex with the dashes removed,
                            // used as the key into TrackLevels.Custom.
                            string key = System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                            if (TrackLevels.Custom.TryGetValue(key, out float level)) customLoudness[clip] = level;
                        }
                    } catch (IOException ex) { Log.LogWarning("[BiomeMusic] Could not identify " + path + ": " + ex.Message); }
                }
            }
        }

        // ── Main loop ──────────────────────────────────────────────

        IEnumerator MusicLoop()
        {
            // A fixed 20 s wait before the first decision.
            yield return new WaitForSeconds(20f);

            while (true)
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    // Polls every 2 s until a player exists.
                    yield return new WaitForSeconds(2f);
                    continue;
                }

                // Targets are re-read every turn so zone changes take effect even when the
                // setting flips; outside the mix the two states are separate playlists.
                var target = GetPlaylist(player, cfgIncludeVanilla.Value);

                // Polls every 0.1 s while a fade-out runs.
                if (_isFading) { yield return new WaitForSeconds(0.1f); continue; }

                // Compares both the zone and the cue, so a cue change alone also counts as a zone
                // change.
                bool zoneChanged = target != _currentZone;

                // While a track plays, the zone is checked once per second; natural endings reach
                // the code below only after the clip stops.
                if (source.isPlaying)
                {
                    if (zoneChanged)
                    {
                        // Save position keyed by zone
                        _saved[_currentZone] = (source.clip, source.time);
                        _skipNextGap = true;
                        Log.LogInfo($"[BiomeMusic] [{_currentZone}→{target}] saved {source.time:F0}s — fading");
                        StartCoroutine(FadeOutAndStop());
                    }
                    // After starting the fade-out, the next turns wait on _isFading and then reach
                    // the no-gap path.
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                // Track ending naturally — apply gap
                if (!_skipNextGap)
                {
                    // A natural ending waits a random gap between MinGap and MaxGap; the defaults
                    // give 1–3 s.
                    float gap = Random.Range(cfgMinGap.Value, cfgMaxGap.Value);
                    yield return new WaitForSeconds(gap);
                }
                _skipNextGap = false;

                // Re-read player (may have changed during fade)
                player = Player.m_localPlayer;
                if (player == null) continue;
                target = GetPlaylist(player, cfgIncludeVanilla.Value);
                // Without the game's source to mute nothing plays, and this retries after 1 s.
                if (!TakeMusicChannel()) { yield return new WaitForSeconds(1f); continue; }

                AudioClip next;
                float startTime = 0f;

                // Resumes only with more than 10 s left. Example: a 180 s clip saved at 175 s has
                // 5 s left, so a new clip is drawn and the stale entry is removed.
                if (_saved.TryGetValue(target, out var saved) &&
                    saved.clip != null &&
                    saved.clip.length - saved.time > 10f)
                {
                    next = saved.clip;
                    startTime = saved.time;
                    _saved.Remove(target);
                    Log.LogInfo($"[BiomeMusic] ↩ Resume [{target}] {next.name} from {startTime:F0}s");
                }
                else
                {
                    next = NextClip(target);
                    // With nothing to play, the game's source is unmuted so its music is heard
                    // again, and this retries after 2 s.
                    if (next == null) { ReleaseNativeSource(); yield return new WaitForSeconds(2f); continue; }
                    if (_saved.ContainsKey(target)) _saved.Remove(target);
                    Log.LogInfo($"[BiomeMusic] ▶ [{target}] {next.name} ({next.length:F0}s)");
                }

                // Set before playing, so the next comparison is against this playlist.
                _currentZone = target;
                // Outside the mix the playlist has no cue, so the mix-mode cue is fetched only for
                // loudness matching.
                string cue = cfgIncludeVanilla.Value ? target.vanilla
                    : GetPlaylist(player, true).vanilla;
                playbackGain = GetPlaybackGain(next, target.zone, cue);
                // Starts silent; from the next frame Update recomputes the volume from _fade.
                source.volume = 0f;
                source.clip = next;
                source.time = startTime;
                _fade = 0f;
                source.Play();
                // Waiting here means no zone check happens until the fade-in ends.
                yield return StartCoroutine(FadeIn());
            }
        }
    }
}
