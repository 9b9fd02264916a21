/*
 * Maps a fixed virtual drawing space onto the real back buffer. Initialize must run first: it
 * stores the virtual size, applies the requested window or full-screen mode, and records the
 * title-safe area. RefreshViewport fits a centered viewport with the virtual aspect ratio,
 * shrinking it toward the safe area by InterpolationFactor. PrepareDraw clears the whole back
 * buffer to black each frame and then installs that viewport. ScaleMatrix is rebuilt lazily
 * whenever refreshMatrix is set. The helpers convert between real pixels, virtual screen
 * coordinates (top-left origin, y down) and view coordinates (centered origin, y up).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    static class Resolution
    {
        private static GraphicsDeviceManager graphics;
        private static int width;           // Determined by PreferredBackBufferWidth/Height
        private static int height;
        private static int virtualWidth;    // Rendering surface: Ortho view
        private static int virtualHeight;
        /// <summary>
        /// Set once in Initialize using integer division, so an odd width such as 1281 gives 640.
        /// </summary>
        private static int virtualWidthOver2, virtualHeightOver2;
        private static float virtualAspectRatio;
        private static Viewport viewport;
        private static Matrix scaleMatrix;
        /// <summary>
        /// Dirty flag checked by RefreshScaleMatrix, so the matrix is rebuilt only after something
        /// that affects it has changed.
        /// </summary>
        private static bool refreshMatrix;
        private static bool fullScreen;
        private static Rectangle titleSafeArea;
        /// <summary>
        /// 0 uses the full back buffer and 1 uses the title-safe area size; values between blend
        /// linearly.
        /// </summary>
        private static float interpolationFactor;
        private static bool safeAreaSameAsBounds;

        public static int VirtWidth { get { return virtualWidth; } }
        public static int VirtHeight { get { return virtualHeight; } }
        public static int VirtWidthOver2 { get { return virtualWidthOver2; } }
        public static int VirtHeightOver2 { get { return virtualHeightOver2; } }
        public static Matrix ScaleMatrix
        {
            get { RefreshScaleMatrix(); return scaleMatrix; }
        }
        public static float InterpolationFactor
        {
            get { return interpolationFactor; }
            set
            {
                // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0. The
                // viewport itself changes only on the next RefreshViewport call, which PrepareDraw
                // makes every frame.
                if (value < 0) interpolationFactor = 0;
                else if (value > 1) interpolationFactor = 1;
                else interpolationFactor = value;
                refreshMatrix = true;
            }
        }
        public static bool SafeAreaSameAsBounds { get { return safeAreaSameAsBounds; } }
        public static void Initialize(GraphicsDeviceManager graphics,
            int virtualWidth, int virtualHeight,
            int width, int height, bool fullScreen)
        {
            Resolution.graphics = graphics;
            Resolution.virtualWidth = virtualWidth;
            Resolution.virtualHeight = virtualHeight;
            virtualWidthOver2 = virtualWidth / 2;
            virtualHeightOver2 = virtualHeight / 2;
            // For example, 1280 / 720 gives about 1.778, which RefreshViewport uses to keep the
            // drawn area's shape.
            virtualAspectRatio = (float)virtualWidth / virtualHeight;

            Resolution.width = width;
            Resolution.height = height;
            Resolution.fullScreen = fullScreen;
            ApplyResolution();
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void ApplyResolution()
        {
            bool applyingSuccess = false;
            graphics.PreferMultiSampling = true;
            // In windowed mode the size is accepted only if it fits inside the current desktop
            // display mode.
            if (!fullScreen)
            {
                var dm = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
                if (width <= dm.Width && height <= dm.Height)
                {
                    graphics.PreferredBackBufferWidth = width;
                    graphics.PreferredBackBufferHeight = height;
                    graphics.IsFullScreen = false;
                    graphics.ApplyChanges();
                    applyingSuccess = true;
                }
            }
            else
            {
                // In full-screen mode the size must exactly match one of the adapter's supported
                // display modes.
                var modes = GraphicsAdapter.DefaultAdapter.SupportedDisplayModes;
                foreach (var dm in modes)
                {
                    if (width == dm.Width && height == dm.Height)
                    {
                        graphics.PreferredBackBufferWidth = width;
                        graphics.PreferredBackBufferHeight = height;
                        graphics.IsFullScreen = true;
                        graphics.ApplyChanges();
                        applyingSuccess = true;
                        break;
                    }
                }
            }

            // When the size is rejected, the back buffer keeps its previous preferred size and
            // only the full-screen flag is applied.
            if (!applyingSuccess)
            {   // Just apply the full-screen setting
                graphics.IsFullScreen = fullScreen;
                graphics.ApplyChanges();
            }

            // Read after ApplyChanges so the safe area belongs to the device as it is now
            // configured.
            titleSafeArea = graphics.GraphicsDevice.Viewport.TitleSafeArea;
            safeAreaSameAsBounds = (titleSafeArea == graphics.GraphicsDevice.Viewport.Bounds);
            RefreshViewport();
            refreshMatrix = true;
        }
        /// <summary>
        /// Example with a 1280x720 virtual space: view (0,0) maps to (640,360), and view (100,50)
        /// maps to (740,310).
        /// </summary>
        public static Vector2 ViewToVirtScreen(float x, float y)
        {
            return new Vector2(x + virtualWidthOver2, virtualHeightOver2 - y);
        }
        /// <summary>
        /// Maps real pixels into virtual space first, then moves the origin to the center and flips
        /// y, the inverse of ViewToVirtScreen.
        /// </summary>
        public static Vector2 RealScreenToView(int x, int y)
        {
            Vector2 rp = RealScreenToVirtScreen(x, y);
            rp.X = rp.X - virtualWidthOver2;
            rp.Y = virtualHeightOver2 - rp.Y;
            return rp;
        }
        /// <summary>
        /// Example: viewport X 160, Width 960, virtual width 1280. Real x 640 gives (480 × 1280) /
        /// 960 = 640. Points in the black bars fall outside 0..virtualWidth.
        /// </summary>
        public static Vector2 RealScreenToVirtScreen(int x, int y)
        {
            // x, y are the position of the real screen with 0,0 at top/left,
            // *WidthResolution and *HeightResolution are the left/top x and y coords
            // of the viewport so drawing starts there (and finishes at .Width and .Height borders real screen)
            // virtualWidth x virtualHeight are the x and y coords that we need to transform to.
            Vector2 rp = new Vector2(
                (float)((x - viewport.X) * virtualWidth) / viewport.Width,
                (float)((y - viewport.Y) * virtualHeight) / viewport.Height);
            return rp;
        }
        private static void RefreshScaleMatrix()
        {
            // Matrix to be used in drawing with SpriteBatch in order to be scalable
            if (!refreshMatrix) return;

            // Scales virtual units to viewport pixels; a 960-wide viewport over a 1280 virtual
            // width gives 0.75.
            scaleMatrix = Matrix.CreateScale((float)viewport.Width / virtualWidth,
                (float)viewport.Height / virtualHeight, 1);

            refreshMatrix = false;
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private static void RefreshViewport()
        {
            // Reads the sizes back from the device manager, so width and height reflect whatever
            // ApplyResolution actually settled on.
            width = graphics.PreferredBackBufferWidth;
            height = graphics.PreferredBackBufferHeight;

            // Compute the interpolation towards the title safe area
            // Compute first w and h based on the interpolation
            int deltaW = (int)(width + interpolationFactor * (titleSafeArea.Width - width));
            // Example: width 1280, safe width 1152, factor 0.5 gives 1280 + 0.5 × (-128) = 1216.
            int deltaH = (int)(height + interpolationFactor * (titleSafeArea.Height - height));

            int sx = deltaW;
            // Derives the height from the width, rounding to nearest; 1216 / 1.778 + 0.5 gives
            // 684.
            int ax = (int)(sx / virtualAspectRatio + 0.5f);

            // If the width-based height does not fit, the height is fixed and the width is
            // recomputed, giving bars at the sides. This branch also marks the scale matrix dirty.
            if (ax > deltaH)
            {
                ax = deltaH;
                sx = (int)(ax * virtualAspectRatio + 0.5f);
                refreshMatrix = true;
            }

            // Create the Variable in acordence with the resolution
            viewport = new Viewport();
            // Centers the area; a 1216-wide viewport in a 1280 buffer starts at x = 32.
            viewport.X = (width - sx) / 2;
            viewport.Y = (height - ax) / 2;
            viewport.Width = sx;
            viewport.Height = ax;
            viewport.MinDepth = 0;
            viewport.MaxDepth = 1;
        }
        public static void PrepareDraw()
        {
            // Setting a full-size viewport before Clear makes the black clear cover the bars
            // outside the fitted area as well.
            graphics.GraphicsDevice.Viewport = new Viewport(0, 0, width, height);
            graphics.GraphicsDevice.Clear(Color.Black);

            // Recomputed every frame so changes to InterpolationFactor show up without calling
            // Initialize again.
            RefreshViewport();
            graphics.GraphicsDevice.Viewport = viewport;
        }
    }
}
