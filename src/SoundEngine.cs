/*
 * Plays sound effects and songs through XNA's SoundEffect and MediaPlayer, and exposes their
 * volumes. Initialize must run first, because it creates the queue of delayed effects that PlaySFX
 * with a delay and Update both use. Update counts the queued delays down once per frame and plays
 * each effect when its delay runs out. songPlaying makes StopSong act only after a PlaySong.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input;


namespace BidWhist
{
    static class SoundEngine
    {
        public static float SoundVolume
        {
            get { return SoundEffect.MasterVolume; }
            set { SoundEffect.MasterVolume = value; }
        }

        public static float MusicVolume
        {
            get { return MediaPlayer.Volume; }
            set { MediaPlayer.Volume = value; }
        }

        /// <summary>
        /// A queued effect holds its label and the time left before it plays, in the same units as
        /// the dt given to Update.
        /// </summary>
        private struct SfxInst
        {
            public AssetsLibrary.SFX Label;
            public float Delay;

            public SfxInst(AssetsLibrary.SFX label, float delay) { Label = label; Delay = delay; }
        }

        static ArrayR<SfxInst> sfxInstances;

        static bool songPlaying;

        //------------------------------------------------------------------
        public static void Initialize()
        {
            // These are the starting volumes: effects at 0.5 and music at 0.1.
            SoundEffect.MasterVolume = 0.5f;         
            MediaPlayer.Volume = 0.1f;

            sfxInstances = new ArrayR<SfxInst>(0, 16);
        }

        //------------------------------------------------------------------
        public static void Update(float dt)
        {
            // Walking backward matters because ReplaceWithLast moves the last entry into slot c,
            // and that entry has already been handled this frame.
            for (int c = sfxInstances.Count - 1; c >= 0; c--)
            {
                SfxInst inst = sfxInstances[c];

                // inst is a local copy of a struct, so the else branch must write it back or the
                // countdown is lost. For example, a delay of 0.05 with dt 0.02 plays on the third
                // frame.
                inst.Delay -= dt;
                if (inst.Delay <= 0)
                {
                    PlaySFX(inst.Label);
                    sfxInstances.ReplaceWithLast(c);
                }
                else
                    sfxInstances[c] = inst;
            }
        }

        //------------------------------------------------------------------
        public static void PlaySFX(AssetsLibrary.SFX sfxLabel)
        {
            // When effects are muted, nothing plays.
            if (SoundEffect.MasterVolume == 0)
                return;

            SoundEffect sfx = AssetsLibrary.GetSFX(sfxLabel);
            sfx.Play();
        }

        //------------------------------------------------------------------
        public static void PlaySFX(AssetsLibrary.SFX sfxLabel, float delay)
        {
            // Muted effects are also never queued, so raising the volume later will not play them.
            if (SoundEffect.MasterVolume == 0)
                return;

            SfxInst inst = new SfxInst(sfxLabel, delay);
            sfxInstances.Add(inst);
        }

        //------------------------------------------------------------------
        public static void PlaySong(AssetsLibrary.Songs songLabel)
        {
            // Any song started through PlaySong is stopped first, so only one song plays at a
            // time.
            StopSong();

            Song song = AssetsLibrary.GetSong(AssetsLibrary.Songs.Placeholder);

            MediaPlayer.Play(song);
            songPlaying = true;
        }

        //------------------------------------------------------------------
        public static void StopSong()
        {
            // This only acts when PlaySong set the flag.
            if (songPlaying)
            {
                MediaPlayer.Pause();
                MediaPlayer.Stop();
                songPlaying = false;
            }
        }
    }
}
