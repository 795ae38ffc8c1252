/*
 * Plays an embedded notification sound on a background thread. The sound is loaded once from the
 * assembly resources when the class is initialized. Each play request runs PlaySync on a
 * thread-pool task, and failures are passed to MainForm.HandleException.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TalroVia
{
    internal static class SoundPlayer
    {
        /// <summary>
        /// Wraps a System.Media.SoundPlayer behind a lock. Stop or PlaySync after Dispose throws
        /// ObjectDisposedException, and concurrent plays run one after another.
        /// </summary>
        private class Sound : IDisposable
        {
            private readonly System.Media.SoundPlayer soundPlayer;
            private bool isDisposed;
            private readonly object syncLock = new object();

            private Sound(Stream stream)
            {
                soundPlayer = new System.Media.SoundPlayer(stream);
            }

            internal static Sound LoadFromStream(Stream stream)
            {
                var sound = new Sound(stream);
                sound.soundPlayer.Load();
                return sound;
            }

            public void Dispose()
            {
                lock (syncLock)
                {
                    isDisposed = true;
                    soundPlayer.Dispose();
                }
            }

            private void ThrowIfDisposed_Unlocked()
            {
                if (isDisposed)
                    throw new ObjectDisposedException(null);
            }

            internal void Stop()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed_Unlocked();
                    soundPlayer.Stop();
                }
            }

            internal void PlaySync()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed_Unlocked();
                    soundPlayer.PlaySync();
                }
            }
        }

        private static readonly Sound dingSound = LoadEmbeddedSound("TalroVia.ding.wav");

        private static Sound LoadEmbeddedSound(string name)
        {
            // Load runs inside the using block, before the resource stream is closed.
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream(name))
                return Sound.LoadFromStream(stream);
        }

        internal static void LoadSounds()
        {
            // Reading the field only forces the static initializer to run, so the sound loads here
            // instead of on the first BeginPlayDing.
            dingSound.ToString();
        }
        
        internal static void BeginPlayDing()
        {
            Task.Run(() =>
            {
                try
                {
                    dingSound.PlaySync();
                }
                catch (Exception ex)
                {
                    MainForm.HandleException(ex);
                }
            });
        }
    }
}
