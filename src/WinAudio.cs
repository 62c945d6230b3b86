/*
 * Loads 16-bit PCM WAV files from a folder at Init, groups them by name prefix and plays a random
 * take through the winmm waveOut API. Play first stops whatever its channel was playing. It then
 * copies the clip while applying the game's master and SFX volume, pins that copy and hands it to
 * a freshly opened device with one prepared header. The device, header memory and pinned buffer
 * stay owned by the channel until its next Stop, so each channel plays one sound at a time. Slot 0
 * serves Voice and slots 1 to 6 rotate for Sfx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Viltrumite
{
    /// <summary>Plays this mod's voice/SFX .wav files straight to the Windows audio device via
    /// winmm. Clips are grouped by file name up to the last '_' (event_01.wav, event_02.wav, ...);
    /// each play picks a random take from its group. Voice uses the dialogue channel, Sfx cycles a bank
    /// of channels so footsteps / casts / hits layer. Does nothing if the audio folder is missing or
    /// waveOut fails.</summary>
    internal static class WinAudio
    {
        /// <summary>
        /// Device id that lets Windows pick the default output.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF;
        private const int MMSYSERR_NOERROR = 0;
        private const int SfxChannels = 6;

        private class Clip { public byte[] pcm; public ushort channels; public ushort bits; public uint sampleRate; }

        private static readonly Dictionary<string, List<Clip>> groups = new();
        /// <summary>
        /// Index 0 is the voice slot; indices 1 to 6 are the SFX slots.
        /// </summary>
        private static readonly Channel[] channels = new Channel[1 + SfxChannels];
        private static readonly System.Random rng = new();
        /// <summary>
        /// Last SFX slot used; it starts at 0, so the first Sfx call gets slot 1 and the sequence
        /// wraps from 6 back to 1.
        /// </summary>
        private static int nextSfx;

        private class Channel
        {
            public IntPtr device, header;
            public GCHandle pin;

            /// <summary>
            /// Resets the device before unpreparing so the queued buffer is returned, then frees
            /// the header memory and unpins the sample copy. It can be called on an idle channel,
            /// since each step checks its handle first.
            /// </summary>
            public void Stop()
            {
                uint s = (uint)Marshal.SizeOf<WaveHeader>();
                if (device != IntPtr.Zero) { waveOutReset(device); if (header != IntPtr.Zero) waveOutUnprepareHeader(device, header, s); waveOutClose(device); device = IntPtr.Zero; }
                if (header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header = IntPtr.Zero; }
                if (pin.IsAllocated) pin.Free();
            }
        }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h,uint devId,ref WaveFormat fmt,IntPtr cb,IntPtr inst,uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h,IntPtr hdr,uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h,IntPtr hdr,uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h,IntPtr hdr,uint size);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);

        /// <summary>
        /// Field order and packing follow the winmm WAVEFORMATEX layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormat
        {
            public ushort formatTag, channels;
            public uint sampleRate;
            public uint avgBytesPerSec;
            public ushort blockAlign, bitsPerSample, extraSize;
        }

        /// <summary>
        /// Follows the winmm WAVEHDR layout; only data and bufferLength are filled in here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveHeader
        {
            public IntPtr data;
            public uint bufferLength, bytesRecorded;
            public IntPtr user;
            public uint flags, loops;
            public IntPtr next, reserved;
        }

        internal static void Init(string dir)
        {
            // Channels are created before the folder check, so Play and Stop always find objects
            // even when no clips load.
            for (int i = 0; i < channels.Length; i++) channels[i] = new Channel();
            if (!Directory.Exists(dir)) { Fighter.Log.LogWarning("audio dir missing: " + dir); return; }
            int n = 0;
            foreach (string f in Directory.GetFiles(dir, "*.wav"))
            {
                try
                {
                    Clip c = Parse(File.ReadAllBytes(f));
                    // Clips in unsupported formats are skipped and not counted.
                    if (c == null) continue;
                    string name = Path.GetFileNameWithoutExtension(f);
                    // The group key is the name up to the last underscore, so hit_01 and hit_02
                    // both go to hit.
                    int cut = name.LastIndexOf('_');
                    string g = name.Substring(0, cut);
                    if (!groups.TryGetValue(g, out List<Clip> l)) groups[g] = l = new List<Clip>();
                    l.Add(c);
                    n++;
                }
                catch (Exception e) { Fighter.Log.LogWarning("wav parse failed " + f + ": " + e.Message); }
            }
            Fighter.Log.LogInfo($"WinAudio loaded {n} clips in {groups.Count} groups");
        }

        // RIFF/WAVE → PCM bytes.
        private static Clip Parse(byte[] b)
        {
            // Chunk scanning starts at 12, just past the RIFF id, size and form type.
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            int p = 12;
            ushort ch = 0, bits = 0, tag = 0;
            uint rate = 0;
            byte[] pcm = null;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                uint size = BitConverter.ToUInt32(b, p + 4);
                int d = p + 8;
                // Reads the format tag, channel count, sample rate and bits per sample at offsets
                // 0, 2, 4 and 14 of the fmt chunk. The data chunk's length is clamped to the bytes
                // actually present in the file.
                if (id == "fmt ") { tag = BitConverter.ToUInt16(b, d); ch = BitConverter.ToUInt16(b, d + 2); rate = BitConverter.ToUInt32(b, d + 4); bits = BitConverter.ToUInt16(b, d + 14); }
                else if (id == "data") { int len = (int)Math.Min(size, (uint)(b.Length - d)); pcm = new byte[len]; Array.Copy(b, d, pcm, 0, len); }
                // Chunks are padded to even length, so a 17-byte chunk advances the cursor by 26
                // bytes: 8 of header, 17 of data and 1 pad.
                p = d + (int)size + (int)(size & 1);
            }
            if (tag != 1 || bits != 16 || pcm == null) return null;   // PCM 16-bit only
            return new Clip { pcm = pcm, channels = ch, bits = bits, sampleRate = rate };
        }

        /// <summary>Random take from a group onto the dialogue channel.</summary>
        internal static void Voice(string group, float gain = 1f) { Play(group, 0, gain); }

        /// <summary>Random take from a group onto the next SFX channel (cycles, so overlaps layer).</summary>
        internal static void Sfx(string group, float gain = 1f) { nextSfx = nextSfx % SfxChannels + 1; Play(group, nextSfx, gain); }

        private static void Play(string group, int chIndex, float gain)
        {
            if (!groups.TryGetValue(group, out List<Clip> list) || list.Count == 0) return;
            Clip clip = list[rng.Next(list.Count)];
            float vol = Volume() * gain;
            // Near-zero volume skips playback without touching the channel.
            if (vol <= 0.001f) return;

            Channel ch = channels[chIndex];
            // Stopping first ends whatever this slot was playing; with six SFX slots, a seventh
            // overlapping sound cuts the oldest.
            ch.Stop();

            byte[] buf;
            // Near full volume the samples are copied unchanged; the copy keeps the pinned buffer
            // separate from the cached clip.
            if (vol >= 0.999f) { buf = (byte[])clip.pcm.Clone(); }
            else
            {
                buf = new byte[clip.pcm.Length];
                // Scales each little-endian 16-bit sample, so 1000 at volume 0.4 becomes 400;
                // values stay in range because vol is at most 1.
                for (int i = 0; i + 1 < clip.pcm.Length; i += 2)
                {
                    short s = (short)(BitConverter.ToInt16(clip.pcm, i) * vol);
                    buf[i] = (byte)(s & 0xFF);
                    buf[i + 1] = (byte)((s >> 8) & 0xFF);
                }
            }

            // Block align is bytes per frame: stereo 16-bit gives 4, which at 44100 Hz is 176400
            // bytes per second.
            WaveFormat fmt = new WaveFormat
            {
                formatTag = 1,
                channels = clip.channels,
                sampleRate = clip.sampleRate,
                bitsPerSample = clip.bits,
                blockAlign = (ushort)(clip.channels * clip.bits / 8),
                avgBytesPerSec = clip.sampleRate * (uint)(clip.channels * clip.bits / 8),
            };
            // No callback is registered, so a finished buffer is only released by the next Stop on
            // this channel.
            if (waveOutOpen(out ch.device, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != MMSYSERR_NOERROR)
            { ch.device = IntPtr.Zero; return; }

            // Pinned so the address handed to winmm stays valid while the device reads from it.
            ch.pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
            WaveHeader hdr = new WaveHeader
            {
                data = ch.pin.AddrOfPinnedObject(),
                bufferLength = (uint)buf.Length,
            };
            ch.header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            Marshal.StructureToPtr(hdr, ch.header, false);
            uint hs = (uint)Marshal.SizeOf<WaveHeader>();
            // If either call fails, Stop undoes everything set up above.
            if (waveOutPrepareHeader(ch.device, ch.header, hs) != MMSYSERR_NOERROR ||
                waveOutWrite(ch.device, ch.header, hs) != MMSYSERR_NOERROR)
                ch.Stop();
        }

        // user volume prefs: master × sfx, read by convar name.
        private static float Volume()
        {
            // Both convars are percentages: master 50 and sfx 80 give 0.5 × 0.8 = 0.4, and the
            // result is clamped to 0..1.
            float v = ConVar("volume_master", 100f) / 100f * ConVar("volume_sfx", 100f) / 100f;
            if (v < 0f) return 0f;
            return v > 1f ? 1f : v;
        }

        private static float ConVar(string name, float fallback)
        {
            try
            {
                // Any lookup or parse failure falls back to the given default, so a missing
                // console means full volume.
                RoR2.ConVar.BaseConVar cv = RoR2.Console.instance?.FindConVar(name);
                if (cv != null && float.TryParse(cv.GetString(), out float v)) return v;
            }
            catch { }
            return fallback;
        }
    }
}
