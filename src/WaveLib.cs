/*
 * Plays a short embedded sound once on every wave-out device whose capabilities query succeeds.
 * WakeOutAudio pins the sound bytes once and passes them to Player.Play for each device, which
 * opens the device at 8 kHz 8-bit mono PCM with a function callback, prepares an unmanaged WAVEHDR
 * over the samples and writes it. A static set keeps each player, its header and its callback
 * delegate reachable while winmm holds pointers to them. When playback ends the callback waits a
 * second, then unprepares and closes, and the close message removes the player.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WelleNia {

    public static class WaveLib {
        // Loading a "wake-up" sound into the buffer unlocks a latency change in Windows
        public static void WakeOutAudio() {
            // Every exception is swallowed and the status Play returns is ignored, so a device
            // that fails is skipped silently.
            try {
                // One pinned copy serves every device; each player references it, so it stays
                // pinned until the last player is collected.
                var pinnedWave = new PinnedWave();
                // open all the available wave out devices for output, may take a while
                int ndev = waveOutGetNumDevs();
                for (int dev = 0; dev < ndev; dev++) {
                    // get device capabilities before opening
                    var caps = new WAVEOUTCAPS();
                    var result = waveOutGetDevCaps(dev, ref caps, Marshal.SizeOf(typeof(WAVEOUTCAPS)));
                    // Zero is the winmm no-error status; the capabilities only confirm that the
                    // device answers.
                    if (result == 0) {
                        // attempt to use this device to play a wav
                        Player.Play(dev, pinnedWave);
                    }
                }
            } catch (Exception) { }
        }

        private const string Winmm = "winmm.dll";

        #region Imports
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int waveOutGetNumDevs();
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutGetDevCaps(int uDeviceID, ref WAVEOUTCAPS pwoc, int cbwoc);
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutOpen(ref IntPtr hwo, int uDeviceID, ref WAVEFORMATEX lpFormat, WaveOutProcDelegate dwCallback, IntPtr dwInstance, WaveOutOpenFlags dwFlags);
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutOpen(ref IntPtr hwo, int uDeviceID, IntPtr lpFormat, WaveOutProcDelegate dwCallback, IntPtr dwInstance, WaveOutOpenFlags dwFlags);
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, int uSize);
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, int uSize);
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutWrite(IntPtr hwo, IntPtr pwh, int cbwh);
        [DllImport(Winmm, SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint waveOutClose(IntPtr hwo);
        #endregion

        #region Enums
        [Flags]
        private enum WaveHdrFlags : uint {
            WHDR_DONE = 0x00000001,  /* done bit */
            WHDR_PREPARED = 0x00000002,  /* set if this header has been prepared */
            WHDR_BEGINLOOP = 0x00000004,  /* loop start block */
            WHDR_ENDLOOP = 0x00000008,  /* loop end block */
            WHDR_INQUEUE = 0x00000010,   /* reserved for driver */
        }

        private enum WaveOutMsg {
            MM_WOM_OPEN = 0x3BB,
            MM_WOM_CLOSE = 0x3BC,
            MM_WOM_DONE = 0x3BD,
        }

        /// <summary>
        /// CALLBACK_FUNCTION, the only value used here, tells waveOutOpen that dwCallback is a
        /// function to call with each message.
        /// </summary>
        private enum WaveOutOpenFlags {
            CALLBACK_NULL = 0,
            CALLBACK_FUNCTION = 196608,
            CALLBACK_EVENT = 327680,
            CALLBACK_WINDOW = 65536,
            CALLBACK_THREAD = 131072,
            WAVE_ALLOWSYNC = 2,
            WAVE_MAPPED_DEFAULT_COMMUNICATION_DEVICE = 16,
            WAVE_FORMAT_DIRECT = 8,
            WAVE_FORMAT_QUERY = 1,
            WAVE_MAPPED = 4,
        }
        #endregion

        #region Wav Player
        private class Player {
            /// <summary>
            /// Marshalled size of the WAV header: four 4-byte tags, five ints and four shorts make
            /// 44 bytes, which the constructor skips to reach the samples.
            /// </summary>
            static readonly int hdr_size = Marshal.SizeOf(typeof(wav_header));
            /// <summary>
            /// winmm keeps raw pointers to the header and callback, so a player must stay reachable
            /// until its device closes; locked because callbacks run on a winmm thread.
            /// </summary>
            static readonly HashSet<Player> players = new HashSet<Player>();

            /// <summary>
            /// The WAVEHDR lives in unmanaged memory, because winmm writes to it until the device is
            /// closed and a managed copy could be moved by the GC. Freed at finalization.
            /// </summary>
            private readonly IntPtr wh = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEHDR)));
            private IntPtr hwo;
            private readonly PinnedWave pinnedWave;
            /// <summary>
            /// Held in a field so the delegate lives as long as the player; winmm holds only its
            /// function pointer.
            /// </summary>
            private readonly WaveOutProcDelegate dwCallback;

            /// <summary>
            /// 8000 one-byte mono samples a second give 8000 bytes a second with a block align of
            /// 1; cbSize 0 means no extension bytes follow.
            /// </summary>
            static readonly WAVEFORMATEX format = new WAVEFORMATEX {
                wFormatTag = 1,// PCM
                nChannels = 1,// mono
                nSamplesPerSec = 8000,
                nAvgBytesPerSec = 8000,
                nBlockAlign = 1,
                wBitsPerSample = 8,
                cbSize = 0,
            };

            private Player(PinnedWave wave) {
                pinnedWave = wave;
                dwCallback = new WaveOutProcDelegate(WaveOutProc);
                // The header points past the WAV header into the pinned bytes, so an 8044-byte
                // resource plays 8000 bytes, one second here; other fields, flags included, start
                // at zero.
                Marshal.StructureToPtr(new WAVEHDR {
                    lpData = pinnedWave.Ptr + hdr_size,
                    dwBufferLength = Properties.Resources.Wave.Length - hdr_size,
                }, wh, false);
            }
            ~Player() {
                Marshal.FreeHGlobal(wh);
            }

            public static uint WaveOutGetDevCaps(int dev) {
                var caps = new WAVEOUTCAPS();
                return waveOutGetDevCaps(dev, ref caps, Marshal.SizeOf(typeof(WAVEOUTCAPS)));
            }

            public static uint Play(int dev, PinnedWave wave) {
                var player = new Player(wave);
                // A static readonly field cannot be passed by ref, so the format is copied to a
                // local first.
                var format = Player.format;

                var result = waveOutOpen(ref player.hwo, dev, ref format, player.dwCallback, IntPtr.Zero, WaveOutOpenFlags.CALLBACK_FUNCTION);
                // Returns the first nonzero winmm status; a player that fails to open or prepare
                // is never added to the set.
                if (result != 0) return result;

                result = waveOutPrepareHeader(player.hwo, player.wh, Marshal.SizeOf(typeof(WAVEHDR)));
                if (result != 0) return result;

                // Added before the write so the player is held by the time the done message can
                // arrive.
                lock (players) players.Add(player); // keep a reference from being collected by GC

                result = waveOutWrite(player.hwo, player.wh, Marshal.SizeOf(typeof(WAVEHDR)));
                return result;
            }

            private void WaveOutProc(IntPtr hwo, WaveOutMsg uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2) {
                switch (uMsg) {
                // This message arrives during waveOutOpen, before the player is in the set, and
                // needs no action.
                case WaveOutMsg.MM_WOM_OPEN:
                    break;
                case WaveOutMsg.MM_WOM_CLOSE:
                    lock (players) players.Remove(this);
                    break;
                case WaveOutMsg.MM_WOM_DONE:
                    // this is to give windows a bit of breathing space so it doesn't block
                    Task.Delay(1000).ContinueWith(t => {
                        // Closing here raises MM_WOM_CLOSE, which removes the player from the set
                        // and lets its finalizer free the header.
                        waveOutUnprepareHeader(hwo, wh, Marshal.SizeOf(typeof(WAVEHDR)));
                        waveOutClose(hwo);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Pins the resource array so the address stored in each header stays fixed; only the
        /// finalizer releases the pin.
        /// </summary>
        private class PinnedWave {
            private GCHandle gch;

            public IntPtr Ptr => gch.AddrOfPinnedObject();

            public PinnedWave() {
                gch = GCHandle.Alloc(Properties.Resources.Wave, GCHandleType.Pinned);
            }
            ~PinnedWave() {
                gch.Free();
            }
        }
        #endregion

        #region Structs
        /// <summary>
        /// Sequential layout mirroring winmm's WAVEHDR; it is only written into unmanaged memory,
        /// never read back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WAVEHDR {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public WaveHdrFlags dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WAVEOUTCAPS {
            public short wMid;
            public short wPid;
            public int vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public int dwFormats;
            public short wChannels;
            public short wReserved;
            public int dwSupport;
        }

        /// <summary>
        /// Never filled in; it exists only so Marshal.SizeOf can give the header length.
        /// </summary>
        private struct wav_header {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string riff_header;
            public int wav_size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string wave_header;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string fmt_header;
            public int fmt_chunk_size;
            public short audio_format;
            public short num_channels;
            public int sample_rate;
            public int byte_rate;
            public short sample_alignment;
            public short bit_depth;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string data_header;
            public int data_bytes;
        }

        /// <summary>
        /// Structs default to sequential layout; the fields after cbSize belong to the extensible
        /// format and are ignored when cbSize is 0.
        /// </summary>
        private struct WAVEFORMATEX {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
            public ushort wValidBitsPerSample;
            public uint dwChannelMask;
            public Guid SubFormat;
        }
        #endregion

        #region Delegates
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void WaveOutProcDelegate(IntPtr hwo, WaveOutMsg uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);
        #endregion
    }

}
