/*
 * Runs the plugin end to end through World, each test in a fresh temporary game folder. A test
 * writes silent WAV tracks into the plugin's music folders, and optionally a settings file, before
 * Start builds the world and the plugin loads them. It then moves the player and steps frames.
 * Finally it checks which clip the plugin's source plays, whether the game music is muted, the
 * volumes, and the plugin's log as captured from the console. The constructor redirects
 * Console.Out to a StringWriter, and Dispose restores it and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BiomeMusic.Example;
using UnityEngine;
using Xunit;

// The engine, loader and game are static state: one test at a time, each in a fresh world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiomeMusic.Tests
{
    public class BiomeMusicTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test, since xUnit builds a fresh instance per test.
        /// </summary>
        readonly string game = Path.Combine(Path.GetTempPath(), "biomemusic-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        World world;

        public BiomeMusicTests() => Console.SetOut(log);

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(game, true);
        }

        string Music(string path) => Path.Combine(game, "BepInEx", "plugins", "BiomeMusic", "music", path);

        // A silent 8-bit mono WAV at 1 kHz.
        string Track(string path, int seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // One byte per sample at 1000 samples a second, so 180 seconds make 180000 data bytes
            // and a 180-second clip.
            int size = seconds * 1000;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts the 36 header bytes after it plus the data. The fmt chunk
                // is 16 bytes: PCM, one channel, 1000 Hz, 1000 bytes a second, one-byte blocks, 8
                // bits.
                w.Write("RIFF".ToCharArray()); w.Write(36 + size); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(1000); w.Write(1000);
                w.Write((short)1); w.Write((short)8); w.Write("data".ToCharArray()); w.Write(size);
                // 0x80 is the midpoint of unsigned 8-bit PCM, that is, silence.
                w.Write(Enumerable.Repeat((byte)0x80, size).ToArray());
            }
            return path;
        }

        void Settings(string text)
        {
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            // The loader reads ConfigPath/GUID.cfg, so this name must match the plugin's GUID.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "mivitec.biomemusic.cfg"), text);
        }

        /// <summary>
        /// Leaves the game's cues out of the playlists. One meadows file then reshuffles as 1
        /// track; without this setting it reshuffles as 2, with the game's Meadows(day) added.
        /// </summary>
        const string OwnTracksOnly = "[Audio]\nIncludeVanilla = false\n";

        World Start(string place = "meadows", float seconds = 30f)
        {
            Directory.CreateDirectory(game);
            // Calling Start twice builds a second world in the same folder over a freshly reset
            // engine.
            world = new World(game);
            return Walk(place, seconds);
        }

        World Walk(string place, float seconds)
        {
            world.Go(place);
            world.Run(seconds);
            return world;
        }

        AudioSource Source => world.PluginSource;
        string Playing => Source != null && Source.isPlaying ? Source.clip.name : null;
        string Log => log.ToString();

        // ── The eight jobs ─────────────────────────────────────────

        [Fact]
        public void Start_ReadsTheSettingsAndFallsBackToThePluginsMusicFolder()
        {
            Settings("[Audio]\n# lowered\nVolume = 0.5\n");
            Track(Music("meadows/a.wav"), 180);
            Start();
            Assert.Contains("Music folder: " + Music(""), Log);
            Assert.Contains("Personal folder: " + Path.Combine(game, "BepInEx", "config", "BiomeMusic", "music-personal"), Log);
            Assert.Equal(0.5f, Source.volume, 3);
        }

        [Fact]
        public void LoadTracks_PutsEachFolderInItsPlaylist()
        {
            // A real OGG is copied over a one-second WAV, so a.ogg goes through the Vorbis path
            // and b.wav through the WAV path.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "silence.ogg"), Track(Music("meadows/a.ogg"), 1), true);
            Track(Music("meadows/b.wav"), 60);
            Track(Music("boss/elder/c.wav"), 60);
            Track(Music("global/d.wav"), 60);
            // Swamp gets a track from each music-personal folder, one under config and one under
            // plugins, which together give its 2.
            Track(Path.Combine(game, "BepInEx", "config", "BiomeMusic", "music-personal", "swamp", "e.wav"), 60);
            Track(Path.Combine(game, "BepInEx", "plugins", "BiomeMusic", "music-personal", "swamp", "f.wav"), 60);
            Start(seconds: 3f);
            Assert.Contains("meadows: 2 track(s)", Log);
            // The boss/elder folder is filed as boss_gd_king, the lowercased prefab of the elder.
            Assert.Contains("boss_gd_king: 1 track(s)", Log);
            Assert.Contains("swamp: 2 track(s)", Log);
            Assert.Contains("global: 1 track(s)", Log);
            // meadows 3, swamp 3, boss_gd_king 1 and global in the nine other zones.
            Assert.Contains("Ready — 16 total slots.", Log);
        }

        [Fact]
        public void PickZone_BossMiningHomeBaseAndBiomeEachPlayTheirOwn()
        {
            Settings(OwnTracksOnly);
            foreach (string zone in new[] { "meadows", "boss/eikthyr", "approaching", "home", "mining" })
                Track(Music(zone + "/" + Path.GetFileName(zone) + ".wav"), 180);
            Start();
            Assert.Equal("meadows", Playing);
            Walk("boss=Eikthyr", 8f);
            Assert.Equal("eikthyr", Playing);
            Walk("base", 8f);
            Assert.Equal("approaching", Playing);
            Walk("home", 8f);
            Assert.Equal("home", Playing);
            Walk("mine", 8f);
            Assert.Equal("mining", Playing);
        }

        [Fact]
        public void Play_MutesTheGameThenPlaysEveryTrackBeforeAnyRepeats()
        {
            // Equal MinGap and MaxGap fix the silence between tracks at 4 s; each track lasts 12
            // s.
            Settings(OwnTracksOnly + "MinGap = 4\nMaxGap = 4\n");
            foreach (string name in new[] { "a", "b", "c" }) Track(Music("meadows/" + name + ".wav"), 12);
            Start(seconds: 19f);
            // 19 s in, nothing has started yet and the game's music is still on.
            Assert.Null(Playing);
            Assert.False(world.gameMusic.mute);

            List<(string name, float at)> starts = new List<(string, float)>();
            List<float> ends = new List<float>();
            // `was` holds whether something played after the previous frame, so a start is logged
            // when a name appears and an end when it goes.
            for (bool was = false; starts.Count < 3; was = Playing != null)
            {
                Engine.Step();
                if (Playing != null && !was) starts.Add((Playing, Time.time));
                if (Playing == null && was) ends.Add(Time.time);
                // A bound on game time, so a plugin that never reaches three starts fails instead
                // of looping forever.
                Assert.True(Time.time < 200f);
            }
            Assert.True(world.gameMusic.mute);
            // Three different names among the first three starts shows that every track played
            // before any repeated.
            Assert.Equal(3, starts.Select(s => s.name).Distinct().Count());
            Assert.True(starts[1].at - ends[0] >= 4f && starts[2].at - ends[1] >= 4f);
        }

        [Fact]
        public void ChangeZone_FadesOutThenResumesWhereItStopped()
        {
            Settings(OwnTracksOnly);
            Track(Music("meadows/a.wav"), 180);
            Track(Music("blackforest/b.wav"), 180);
            Start(seconds: 40f);
            float left = Source.time;
            Walk("blackforest", 2f);
            Assert.Contains("— fading", Log);
            Assert.Equal("a", Playing);
            // Two seconds after leaving, a still plays at a volume strictly between silence and
            // full, that is, mid-fade.
            Assert.InRange(Source.volume, 0.01f, 0.79f);
            Walk("blackforest", 6f);
            Assert.Equal("b", Playing);
            Walk("meadows", 8f);
            Assert.Contains("↩ Resume [(meadows, )] a from", Log);
            Assert.Equal("a", Playing);
            // The resumed position lies within 10 s after where a stopped.
            Assert.InRange(Source.time, left, left + 10f);
        }

        [Fact]
        public void MixGameMusic_AddsTheGamesCueOrHandsTheChannelBack()
        {
            Track(Music("meadows/a.wav"), 180);
            Start();
            // With no settings file the game's cue joins meadows, making 2 tracks from one file.
            Assert.Contains("[(meadows, Meadows(day))] reshuffled (2 tracks)", Log);

            Settings(OwnTracksOnly);
            Start();
            Assert.True(world.gameMusic.mute);
            Walk("swamp", 8f);
            // Swamp has no tracks and the game's cues are left out, so the plugin goes silent and
            // gives the channel back.
            Assert.Null(Playing);
            Assert.False(world.gameMusic.mute);
        }

        [Fact]
        public void Level_FollowsTheVolumesAndTurnsALoudTrackDown()
        {
            Settings(OwnTracksOnly);
            string loud = Track(Music("meadows/loud.wav"), 181);
            // Levels are looked up by the upper-case hex SHA-256 of the file's bytes.
            string hash = BitConverter.ToString(SHA256.HashData(File.ReadAllBytes(loud))).Replace("-", "");
            // 6 dB above the meadows cue's -7.8 LUFS.
            TrackLevels.Custom[hash] = -1.8f;
            // Custom is static and outlives the test, so the entry is removed whatever happens.
            try
            {
                Start();
                Assert.Contains("loud: -1.8 → -7.8 LUFS", Log);
                // 0.8 times the 6 dB cut, where 10^(-6/20) ≈ 0.501.
                Assert.Equal(0.8f * 0.501f, Source.volume, 2);
                MusicMan.m_masterMusicVolume = 0.5f;
                // One frame is enough for the source to follow the new master volume: 0.5 halves
                // it.
                world.Run(0.1f);
                Assert.Equal(0.4f * 0.501f, Source.volume, 2);
                Assert.Same(AudioMan.instance.m_musicMixer, Source.outputAudioMixerGroup);
            }
            finally { TrackLevels.Custom.Remove(hash); }
        }

        [Fact]
        public void Leave_StopsGivesTheGameItsMusicBackAndForgetsPositions()
        {
            Settings(OwnTracksOnly);
            Track(Music("meadows/a.wav"), 180);
            Track(Music("blackforest/b.wav"), 180);
            Start(seconds: 60f);
            Walk("blackforest", 8f);
            Assert.Equal("b", Playing);
            Walk("menu", 3f);
            Assert.Null(Playing);
            Assert.False(world.gameMusic.mute);
            Walk("meadows", 10f);
            Assert.Equal("a", Playing);
            // Positions were forgotten on leaving, so a starts over instead of resuming.
            Assert.True(Source.time < 10f);
            Assert.DoesNotContain("Resume", Log);
            Assert.True(world.gameMusic.mute);
            // Quitting destroys the plugin's object, after which the game music is unmuted.
            world.Quit();
            Assert.False(world.gameMusic.mute);
        }

        // ── Rules and error paths ──────────────────────────────────

        [Fact]
        public void NoTracks_LeavesTheGamesMusicAlone()
        {
            Start();
            Assert.Contains("No tracks found", Log);
            Assert.False(world.gameMusic.mute);
            Assert.Null(Playing);
        }

        [Fact]
        public void Loading_SkipsABrokenFileAndReadsOddNames()
        {
            Settings(OwnTracksOnly);
            // Track writes a valid file, then the text replaces all of it, so decoding fails.
            File.WriteAllText(Track(Music("meadows/broken.wav"), 1), "not audio");
            // %, + and # are characters a file URL treats specially; the clip is still named after
            // the file.
            Track(Music("meadows/100% a+b #1.wav"), 180);
            Start();
            Assert.Contains("Load failed: " + Music("meadows/broken.wav"), Log);
            Assert.Contains("meadows: 1 track(s)", Log);
            Assert.Equal("100% a+b #1", Playing);
        }

        [Fact]
        public void ChangeZone_DoesNotResumeATrackWithUnderTenSecondsLeft()
        {
            Settings(OwnTracksOnly);
            Track(Music("meadows/a.wav"), 45);
            Track(Music("blackforest/b.wav"), 180);
            Start(seconds: 60f);
            Walk("blackforest", 8f);
            Walk("meadows", 8f);
            Assert.Equal("a", Playing);
            // Back in meadows, a starts over rather than being resumed.
            Assert.True(Source.time < 10f);
            Assert.DoesNotContain("Resume", Log);
        }

        [Fact]
        public void HomeAndMiningMusic_LingerAfterLeaving()
        {
            Settings(OwnTracksOnly);
            foreach (string zone in new[] { "meadows", "home", "mining" }) Track(Music(zone + "/" + zone + ".wav"), 180);
            Start("home");
            // 1.5 s after leaving home no fade has begun, yet meadows plays 8 s later.
            Walk("meadows", 1.5f);
            Assert.DoesNotContain("fading", Log);
            world.Run(8f);
            Assert.Equal("meadows", Playing);
            Walk("mine", 8f);
            // Mining still plays 15 s after leaving the mine, and meadows plays 12 s after that.
            Walk("meadows", 15f);
            Assert.Equal("mining", Playing);
            world.Run(12f);
            Assert.Equal("meadows", Playing);
        }

        [Fact]
        public void PickZone_IgnoresDeadOrFarBossesAndPlaysMeadowsForUnnamedBiomes()
        {
            Settings(OwnTracksOnly);
            foreach (string zone in new[] { "meadows", "swamp", "boss/eikthyr" })
                Track(Music(zone + "/" + Path.GetFileName(zone) + ".wav"), 180);
            Start(seconds: 0f);
            // Combined flags, 1 | 4 = 5, name no single biome, and meadows plays.
            world.player.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp;
            world.Run(30f);
            Assert.Equal("meadows", Playing);

            // Neither a dead boss 50 units off nor a living one 200 units off takes over; a living
            // one at 100 does. No Go runs here, so all three bosses stay in place.
            Character dead = world.Boss("Eikthyr", 50f);
            dead.m_dead = true;
            world.Boss("Eikthyr", 200f);
            world.Run(8f);
            Assert.Equal("meadows", Playing);
            world.Boss("Eikthyr", 100f);
            world.Run(8f);
            Assert.Equal("eikthyr", Playing);
        }

        [Fact]
        public void GlobalTracks_NeverJoinBossOrMiningPlaylists()
        {
            Settings(OwnTracksOnly);
            Track(Music("global/g.wav"), 180);
            Track(Music("boss/eikthyr/e.wav"), 180);
            Track(Music("mining/m.wav"), 180);
            Start();
            Walk("boss=Eikthyr", 8f);
            Walk("mine", 8f);
            // With no meadows folder the global track fills meadows' playlist, while boss and
            // mining keep only their own track.
            Assert.Contains("[(meadows, )] reshuffled (1 tracks)", Log);
            Assert.Contains("[(boss_eikthyr, )] reshuffled (1 tracks)", Log);
            Assert.Contains("[(mining, )] reshuffled (1 tracks)", Log);
        }
    }
}
