/*
 * Checks the plug-in's audio: which wav files load, how loud plays reach the output device, and
 * when footsteps, landings, spawn, pain and kill lines fire. The static constructor sets WINMM_OUT
 * to a temp log, loads the host and inits WinAudio on a folder holding one tone clip. Device reads
 * only the log lines appended while its action ran. Each play is then identified by its byte count
 * and peak.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Viltrumite;
using Xunit;

namespace ThulaMod.Tests
{
    public class SoundTests : Arena
    {
        /// <summary>
        /// Calls libc's setenv so the variable is visible to native code in this process.
        /// </summary>
        [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

        /// <summary>Where the winmm stand-in appends a line per buffer written.</summary>
        static readonly string DeviceLog = Path.Combine(Directory.CreateTempSubdirectory("winmm").FullName, "device.log");
        static readonly string Tones = Directory.CreateTempSubdirectory("tones").FullName;

        static SoundTests()
        {
            // The variable is set before the host loads and before anything plays.
            setenv("WINMM_OUT", DeviceLog, 1);
            _ = Game.Log;
            // One 16-bit clip with peak 20000 forms the tone group used by the volume test.
            File.WriteAllBytes(Path.Combine(Tones, "thula_tone_01.wav"), Wav(16, 20000));
            WinAudio.Init(Tones);
        }

        /// <summary>A mono 22050 Hz PCM clip of 100 samples alternating ±peak.</summary>
        static byte[] Wav(short bits, short peak)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            // 16-bit samples alternate +peak and -peak, while 8-bit ones alternate 0 and 255.
            for (int i = 0; i < 100; i++) { if (bits == 16) w.Write((short)(i % 2 == 0 ? peak : -peak)); else w.Write((byte)(i % 2 * 255)); }
            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            // The RIFF size is 36 plus the data length, which is the 44-byte header less the 8
            // bytes of the RIFF tag and this field.
            f.Write("RIFF"u8); f.Write(36 + (int)data.Length); f.Write("WAVEfmt "u8);
            // The fmt chunk holds size 16, PCM format 1, one channel, 22050 Hz, then byte rate and
            // block align; 16 bits gives 44100 bytes per second and 2-byte blocks.
            f.Write(16); f.Write((short)1); f.Write((short)1); f.Write(22050); f.Write(22050 * bits / 8); f.Write((short)(bits / 8)); f.Write(bits);
            // At 16 bits the data chunk is 100 × 2 = 200 bytes, the play size asserted for the
            // tone.
            f.Write("data"u8); f.Write((int)data.Length); f.Write(data.ToArray());
            return file.ToArray();
        }

        /// <summary>The buffers that reached the device while run ran: (bytes, peak).</summary>
        static (int bytes, int peak)[] Device(Action run)
        {
            // Remembers where the log ended, so only the lines written during run are read.
            long start = File.Exists(DeviceLog) ? new FileInfo(DeviceLog).Length : 0;
            run();
            if (!File.Exists(DeviceLog)) return new (int, int)[0];
            // Shares ReadWrite because the log may still be held open for appending.
            using var log = new FileStream(DeviceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Seek(start, SeekOrigin.Begin);
            return Regex.Matches(new StreamReader(log).ReadToEnd(), @"(\d+) bytes, peak (\d+)")
                .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToArray();
        }

        /// <summary>The byte count of a group's blank clip, which tells its plays apart.</summary>
        static int Clip(string group) =>
            (int)new FileInfo(Path.Combine(Game.PluginDir, "audio", $"thula_{group}_01.wav")).Length - 44;

        /// <summary>
        /// A bare GameObject at height 1 and at z along the axis.
        /// </summary>
        static GameObject Source(float z) => new GameObject("Source") { transform = { position = new Vector3(0, 1, z) } };

        [Fact]
        public void ClipsAreGroupedByNameAndOnly16BitPcmWithAnUnderscoreLoads()
        {
            // Adds two clips in one group, one 8-bit clip and one whose name has no underscore.
            var log = Game.LoadCopy(dir =>
            {
                Game.CopyBundle(dir);
                var audio = Directory.CreateDirectory(Path.Combine(dir, "audio")).FullName;
                File.WriteAllBytes(Path.Combine(audio, "thula_vo_whirl_end_01.wav"), Wav(16, 100));
                File.WriteAllBytes(Path.Combine(audio, "thula_vo_whirl_end_02.wav"), Wav(16, 100));
                File.WriteAllBytes(Path.Combine(audio, "thula_vo_eight_01.wav"), Wav(8, 100));
                File.WriteAllBytes(Path.Combine(audio, "noscore.wav"), Wav(16, 100));
            });
            // The 8-bit clip fails to parse and the underscore-less name is logged; only the two
            // whirl_end clips load, as one group.
            Assert.Contains("wav parse failed", log);
            Assert.Contains("noscore.wav", log);
            Assert.Contains("WinAudio loaded 2 clips in 1 groups", log);
        }

        [Fact]
        public void PlaysAreScaledByVolumeAndDistance()
        {
            var thula = Thula();
            // Master at 50 and sfx at 80 multiply to 0.4 of full volume.
            RoR2.Console.instance.FindConVar("volume_master").SetString("50");
            RoR2.Console.instance.FindConVar("volume_sfx").SetString("80");
            try
            {
                float volume = 0.5f * 0.8f;
                var own = Device(() => Fighter.I.Vo(thula.gameObject, "tone"));
                var near = Device(() => Fighter.I.Sfx(Source(30f), "tone"));
                var far = Device(() => Fighter.I.Vo(Source(61f), "tone"));
                // Her own line plays the whole 200-byte clip at a peak of 20000 × 0.4 = 8000.
                Assert.Equal(200, Assert.Single(own).bytes);
                Assert.Equal(20000 * volume, Assert.Single(own).peak, 1f);
                // At 30 units the peak falls to 0.4 of that, 3200, and at 61 units nothing reaches
                // the device.
                Assert.Equal(20000 * volume * 0.4f, Assert.Single(near).peak, 1f);
                Assert.Empty(far);
            }
            finally
            {
                // The convars are restored in finally so later tests play at full volume.
                RoR2.Console.instance.FindConVar("volume_master").SetString("100");
                RoR2.Console.instance.FindConVar("volume_sfx").SetString("100");
            }
        }

        [Fact]
        public void FootstepsComeByStrideAndLandingsAfterHardFalls()
        {
            var thula = Thula();
            var motor = thula.characterMotor;
            motor.velocity = new Vector3(0, 0, 5f);
            int Steps(string log) => Regex.Matches(log, "footstep Play_player_footstep").Count;
            // At speed 5, strides fall every 2.4 units walking and 3.2 sprinting; with a 0.02
            // fixed step, 110 steps cover 11 units, giving 4 and then 3 footsteps.
            Assert.Equal((int)(110 * 5f * Time.fixedDeltaTime / 2.4f), Steps(Game.Capture(() => Scene.Step(110))));
            thula.isSprinting = true;
            Assert.Equal((int)(110 * 5f * Time.fixedDeltaTime / 3.2f), Steps(Game.Capture(() => Scene.Step(110))));

            string Land(float fall)
            {
                // Land spends one step airborne at the given fall speed and one step grounded and
                // still, and returns only the landing step's log.
                motor.isGrounded = false;
                motor.velocity = new Vector3(0, fall, 0);
                Scene.Step();
                motor.isGrounded = true;
                motor.velocity = Vector3.zero;
                return Game.Capture(() => Scene.Step());
            }
            // A fall at 16 plays the landing sound, while one at 14 stays silent.
            Assert.Contains("sound Play_char_land on ThulaBody(Clone)", Land(-16f));
            Assert.DoesNotContain("Play_char_land", Land(-14f));
        }

        [Fact]
        public void SpawnAndPainLinesPlayOnceAndByTheSizeOfTheDrop()
        {
            CharacterBody thula = null;
            // Spawning plays the spawn line once within 10 steps, known by its clip size.
            Assert.Equal(new[] { Clip("vo_spawn") }, Device(() => { thula = Thula(); Scene.Step(10); }).Select(p => p.bytes));
            var hc = thula.healthComponent;
            int Pain(float fraction) => Device(() =>
            {
                // Each drop gets 130 steps, then health is refilled and one more step taken,
                // keeping each call's play separate.
                hc.TakeDamage(new DamageInfo { damage = hc.fullHealth * fraction });
                Scene.Step(130);
                hc.health = hc.fullHealth;
                Scene.Step();
            }).Select(p => p.bytes).SingleOrDefault();
            // A 30% drop plays painh, 15% plays painm, 5% plays painl, and 3% plays nothing.
            Assert.Equal(Clip("vo_painh"), Pain(0.3f));
            Assert.Equal(Clip("vo_painm"), Pain(0.15f));
            Assert.Equal(Clip("vo_painl"), Pain(0.05f));
            Assert.Equal(0, Pain(0.03f));
        }

        [Fact]
        public void KillSendsTheSignalAndPlaysAKillLine()
        {
            var thula = Thula();
            var enemy = Enemy(0, 5);
            Scene.Step();
            int seed = 0;
            // Finds the first seed whose first Random.value is at most 0.3, then reseeds so the
            // roll taken during the kill sees that value.
            do UnityEngine.Random.InitState(++seed); while (UnityEngine.Random.value > 0.3f);
            UnityEngine.Random.InitState(seed);
            // A 1000-damage hit kills the enemy at its default 110 health.
            enemy.healthComponent.TakeDamage(new DamageInfo { attacker = thula.gameObject, damage = 1000f });
            // The kill gives Thula one stack of the KillSignal buff, and the next step plays the
            // kill line.
            Assert.Equal(1, thula.GetBuffCount(Fighter.KillSignal));
            Assert.Equal(new[] { Clip("vo_kill") }, Device(() => Scene.Step()).Select(p => p.bytes));
        }
    }
}
