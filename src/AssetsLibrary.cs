/*
 * Loads each game asset once into static arrays and hands them out by enum label. Each asset kind
 * has its own enum. A member's name becomes its content file name, and the trailing Num member
 * sets the array size. So LoadContent must run before any Get call, and a new asset needs an enum
 * member before Num plus a matching content file. Textures, models, sounds and songs come from the
 * content pipeline; the single effect is built in code.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace BidWhist
{
    internal static class AssetsLibrary
    {
        public enum Effects
        {
            Placeholder, // First entry
            Num // Number of EffectS available
        };

        public enum FbxModels
        {
            Placeholder, // First entry
            Num // Number of 3DModelS available
        };

        /// <summary>
        /// Members 0 to 4 index the sound array and Num is 5; a sound file that fails to load is
        /// replaced by the Placeholder sound.
        /// </summary>
        public enum SFX
        {
            Placeholder, // First entry
            ButtonHighlight,
            ButtonPress,
            Select,
            Deal,
            Num // Number of SFXs available
        };

        public enum Songs
        {
            Placeholder, // First entry
            Num // Number of SongS available
        };

        /// <summary>
        /// Blank through Cat give 22 texture slots, each loaded from the Textures folder under its
        /// member name, e.g. Gradient loads "Textures\\Gradient".
        /// </summary>
        public enum Textures
        {
            Blank, // First entry
            Cards,
            Spread,
            BidPlayerItf,
            BidPlayerHighlight,
            BidButtons,
            SummaryPanelBW,
            Background,
            WhistControls,
            WhistRules1,
            WhistRules2,
            WhistScore,
            WhistCredits,
            MenuButtons,
            LobbyBackground,
            ViewportBorder,
            Gradient,
            Chat_Able,
            Chat_Mute,
            Chat_Ready,
            Chat_Talking,
            Cat,
            Num // Number of TextureS available
        };

        #region Private Fields
        private const int PlaceHolderIndex = 0;

        private static Model[] fbxModels;
        private static Texture2D[] textures;
        private static BasicEffect[] effects;
        private static SoundEffect[] sfxs;
        private static Song[] songs;
        #endregion

        public static void LoadContent(IGraphicsAccess ga)
        {
            fbxModels = new Model[(int) FbxModels.Num];

            // Runs from the last index down, using the enum name as the asset path; a missing file
            // throws here and stops LoadContent.
            for (int a = fbxModels.Length - 1; a >= 0; a--)
            {
                string fileName = "FbxModels\\" + (FbxModels) a;
                fbxModels[a] = ga.Content.Load<Model>(fileName);
            }

            textures = new Texture2D[(int) Textures.Num];

            for (int a = textures.Length - 1; a >= 0; a--)
            {
                string fileName = "Textures\\" + (Textures) a;
                textures[a] = ga.Content.Load<Texture2D>(fileName);
            }

            effects = new BasicEffect[(int) Effects.Num];
            BasicEffect defaultBasicEffect = new BasicEffect(ga.GraphicsDevice);
            defaultBasicEffect.EnableDefaultLighting();
            defaultBasicEffect.World = Matrix.Identity;
            // Matrix is a struct, so View and Projection are copied from ga now; later camera
            // changes reach this effect only if set again through GetEffect.
            defaultBasicEffect.View = ga.ViewMatrix;
            defaultBasicEffect.Projection = ga.ProjMatrix;
            defaultBasicEffect.AmbientLightColor = new Vector3 (0.25f, 0.25f, 0.25f);
            defaultBasicEffect.DirectionalLight0.Enabled = true;
            Vector3 defaultBasicEffectLightDirection = new Vector3 (0, 0, -1);
            defaultBasicEffectLightDirection.Normalize();
            defaultBasicEffect.DirectionalLight0.Direction = defaultBasicEffectLightDirection;
            effects[(int) Effects.Placeholder] = defaultBasicEffect;

            sfxs = new SoundEffect[(int) SFX.Num];

            for (int a = sfxs.Length - 1; a >= 0; a--)
            {
                string fileName = "Sounds\\" + (SFX) a;

                // Any exception while loading a sound is caught and the Placeholder sound is used
                // instead; if Placeholder itself fails, the second load throws out of LoadContent.
                // The loop runs downward, so the Placeholder slot (index 0) is filled last.
                try
                {
                    sfxs[a] = ga.Content.Load<SoundEffect>(fileName);
                }
                catch
                {
                    fileName = "Sounds\\" + SFX.Placeholder;
                    sfxs[a] = ga.Content.Load<SoundEffect>(fileName);
                }
            }

            songs = new Song[(int) Songs.Num];

            for (int a = songs.Length - 1; a >= 0; a--)
            {
                string fileName = "Songs\\" + (Songs) a;
                songs[a] = ga.Content.Load<Song>(fileName);
            }
        }

        /// <summary>
        /// Disposes each effect and nulls its slot, so GetEffect returns null afterwards until
        /// LoadContent runs again.
        /// </summary>
        public static void UnloadContent()
        {
            for (int a = 0; a < effects.Length; a++)
            {
                effects[a].Dispose();
                effects[a] = null;
            }
        }

        /// <summary>
        /// Each getter indexes its array by the enum value: calling before LoadContent throws
        /// NullReferenceException, and passing Num is out of range.
        /// </summary>
        public static Model GetFbxModel(FbxModels label)
        {
            return fbxModels[(int) label];
        }

        public static Texture2D GetTexture(Textures label)
        {
            return textures[(int) label];
        }

        public static BasicEffect GetEffect(Effects label)
        {
            return effects[(int) label];
        }

        public static SoundEffect GetSFX(SFX label)
        {
            return sfxs[(int) label];
        }

        public static Song GetSong(Songs label)
        {
            return songs[(int) label];
        }
    }
}
