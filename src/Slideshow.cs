/*
 * Cycles through textured slides, showing each for its own time and cross-fading it into a
 * neighbor during its last TransitionTime seconds. Draw advances the timer from elapsed game time
 * and switches slides, so the show moves only while Draw is called each frame. SetState lets the
 * caller stop, toggle, or step to the next or previous slide. A step jumps the timer to the start
 * of the fade, lets the fade play, then stops on the new slide. Indices wrap around at both ends.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    internal sealed class Slideshow
    {
        /// <summary>
        /// Auto advances on its own. GoToNext and GoToPrev finish the current fade and then become
        /// Stopped. Toggle is only a request and is never kept as the state.
        /// </summary>
        public enum State { Auto, Stopped, GoToNext, GoToPrev, Toggle }
        #region Inner Data Struct
        private struct Slide
        {
            public const float DefaultTimeOnScreen = 2;
            public const float DefaultTransitionTime = 1;
            public const float MinTimeOnScreen = 0.1f;

            public AssetsLibrary.Textures TexLabel;
            public float TimeOnScreen;
            public float TransitionTime;
            public Slide(AssetsLibrary.Textures texLabel, float timeOnScreen)
            {
                TexLabel = texLabel;
                // Display time is clamped to at least 0.1 seconds.
                TimeOnScreen = timeOnScreen > MinTimeOnScreen ? timeOnScreen : MinTimeOnScreen;
                // The test uses the unclamped value. A time of 5 gives a 1-second fade. A time of
                // 2 gives 2/3 s. A time of 0.05 is clamped to 0.1 and gives 0.1/3 s.
                if (timeOnScreen >= 3)
                    TransitionTime = DefaultTransitionTime;
                else TransitionTime = TimeOnScreen / 3;
            }
            public float GetFadeTransparency(float crtTime)
            {
                // Gives 1 at the start of the fade and 0 at the end. With time 2 and fade 2/3,
                // crtTime 1.5 gives (2 - 1.5) / 0.667 = 0.75.
                return (TimeOnScreen - crtTime) / TransitionTime;
            }
            public float GetTimeBeforeStartFade()
            {
                return TimeOnScreen - TransitionTime;
            }
        }
        #endregion
        #region Data
        private ArrayR<Slideshow.Slide> slides;
        private int crtSlideIdx;
        private float crtSlideTimer;
        private Slideshow.State state;
        #endregion

        public Slideshow(int estimatedNumberOfSlides)
        {
            slides = new ArrayR<Slide>(0, estimatedNumberOfSlides);
            Reset();
        }
        public void Reset()
        {
            crtSlideIdx = 0;
            crtSlideTimer = 0;
            state = Slideshow.State.Auto;
        }
        public void AddSlide(AssetsLibrary.Textures texLabel)
        {
            AddSlide(texLabel, Slide.DefaultTimeOnScreen);
        }
        public void AddSlide(AssetsLibrary.Textures texLabel, float timeOnScreen)
        {
            Slide s = new Slide(texLabel, timeOnScreen);
            slides.Add(s);
        }
        public void SetState(Slideshow.State newState)
        {
            // Ignores repeated states and any request while there are no slides, so the indexing
            // below never meets an empty list.
            if (newState == state || slides.Count == 0) return;
            if (state == Slideshow.State.Auto)
            {
                // Stopping parks the timer at the fade start; Draw treats Stopped as fully opaque,
                // so the current slide stays fully shown.
                if (newState == Slideshow.State.Toggle || newState == Slideshow.State.Stopped)
                {
                    state = Slideshow.State.Stopped;
                    crtSlideTimer = slides[crtSlideIdx].GetTimeBeforeStartFade();
                }
                else
                {
                    // Stepping while in Auto jumps forward to the fade start, or keeps the timer
                    // if the fade has already begun.
                    float minTimer = slides[crtSlideIdx].GetTimeBeforeStartFade();
                    if (crtSlideTimer < minTimer) crtSlideTimer = minTimer;
                    state = newState;
                }
            }
            else
            {
                // Outside Auto, Toggle resumes Auto and Stopped is ignored. A step request leaves
                // the timer at the fade start set earlier, so the fade begins at once.
                if (newState == State.Toggle)
                    state = State.Auto;
                else if (newState != State.Stopped)
                    state = newState;
            }
        }
        private int GetNextSlideIdx()
        {
            // Wraps from the last slide to the first.
            return crtSlideIdx < (slides.Count - 1) ? crtSlideIdx + 1 : 0;
        }
        private int GetPrevSlideIdx()
        {
            return crtSlideIdx > 0 ? crtSlideIdx - 1 : slides.Count - 1;
        }
        public void Draw(IGraphicsAccess ga, GameTime gameTime, ref Rectangle rct, float alpha)
        {
            if (slides.Count == 0) return;

            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            Slide s = slides[crtSlideIdx];

            float ratio; // Between [0..1] : ratio of transparency for current slide
            if (state != Slideshow.State.Stopped)
            {
                crtSlideTimer += dt;
                if (crtSlideTimer >= s.TimeOnScreen)
                {
                    if (state == Slideshow.State.Auto)
                    {
                        crtSlideIdx = GetNextSlideIdx();
                        // Carries the overshoot into the next slide: a 2-second slide with the
                        // timer at 2.03 starts the next slide at 0.03.
                        dt = crtSlideTimer - s.TimeOnScreen;
                        crtSlideTimer = dt;
                        s = slides[crtSlideIdx];
                    }
                    else
                    {
                        if (state == Slideshow.State.GoToNext)
                            crtSlideIdx = GetNextSlideIdx();
                        else crtSlideIdx = GetPrevSlideIdx();
                        state = State.Stopped;
                        s = slides[crtSlideIdx];
                        // Parks the new slide at its fade start, matching what SetState does when
                        // it stops the show.
                        crtSlideTimer = s.GetTimeBeforeStartFade();
                    }
                }
                ratio = s.GetFadeTransparency(crtSlideTimer);
            }
            else ratio = 1.0f; // Totally opaque

            Texture2D texture;
            // Before the fade window begins, only the current slide is drawn.
            if (ratio >= 1)
            {
                texture = AssetsLibrary.GetTexture(s.TexLabel);
                ga.SpriteBatch.Draw(texture, rct, new Color(alpha, alpha, alpha));
            }
            else
            {
                Slideshow.Slide bs;
                // The slide underneath is the one being faded into: the previous slide when going
                // back, otherwise the next one.
                if (state != State.GoToPrev)
                    bs = slides[GetNextSlideIdx()];
                else bs = slides[GetPrevSlideIdx()];
                // First draw the base one
                texture = AssetsLibrary.GetTexture(bs.TexLabel);
                ga.SpriteBatch.Draw(texture, rct, new Color(alpha, alpha, alpha));

                if (ratio > 0)
                {
                    alpha = alpha * ratio;
                    // Then draw the current on superposed to the one that will
                    // show only if the ratio is not all transparent
                    texture = AssetsLibrary.GetTexture(s.TexLabel);
                    // All four channels are scaled by alpha, which matches SpriteBatch's default
                    // premultiplied-alpha blending.
                    ga.SpriteBatch.Draw(texture, rct, new Color(alpha, alpha, alpha, alpha));
                }
            }
        }
    }
}
