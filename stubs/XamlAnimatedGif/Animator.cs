// Stand-in for the XamlAnimatedGif library (not served here): only the members this program calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif
{
    /// <summary>
    /// Steps the frames of a GIF in its Image. It starts playing when loaded; Play and Pause resume
    /// and stop it. It also stops while the Image is out of the visual tree.
    /// </summary>
    public class Animator
    {
        private static readonly TimeSpan minimumDelay = TimeSpan.FromMilliseconds(20);
        private static readonly TimeSpan defaultDelay = TimeSpan.FromMilliseconds(100);

        private readonly Image image;
        private readonly List<BitmapSource> frames;
        private readonly List<TimeSpan> delays;
        private readonly DispatcherTimer timer;
        private int frameIndex;
        private bool isPlaying;

        private Animator(Image image, List<BitmapSource> frames, List<TimeSpan> delays)
        {
            this.image = image;
            this.frames = frames;
            this.delays = delays;

            timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher);
            timer.Tick += Timer_Tick;

            image.Loaded += Image_Loaded;
            image.Unloaded += Image_Unloaded;
            image.Source = frames[0];
        }

        public void Play()
        {
            isPlaying = true;
            UpdateTimer();
        }

        public void Pause()
        {
            isPlaying = false;
            UpdateTimer();
        }

        /// <summary>
        /// Reads the GIF and shows its first frame; null when it cannot be read (e.g. the file is missing).
        /// </summary>
        internal static Animator Load(Image image, Uri uri)
        {
            try
            {
                var decoder = new GifBitmapDecoder(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    return null;

                var frames = new List<BitmapSource>();
                var delays = new List<TimeSpan>();
                ComposeFrames(decoder, frames, delays);

                var animator = new Animator(image, frames, delays);
                animator.Play();

                return animator;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Leaves the Image; called when it gets another GIF.
        /// </summary>
        internal void Detach()
        {
            timer.Stop();
            image.Loaded -= Image_Loaded;
            image.Unloaded -= Image_Unloaded;
        }

        /// <summary>
        /// GIF frames after the first may cover only part of the picture and say what happens to
        /// their area afterwards, so each frame is drawn over what came before into a whole picture.
        /// </summary>
        private static void ComposeFrames(GifBitmapDecoder decoder, List<BitmapSource> frames, List<TimeSpan> delays)
        {
            var screenMetadata = GetScreenMetadata(decoder);
            var width = GetMetadata(screenMetadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
            var height = GetMetadata(screenMetadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
            var stride = width * 4;
            var canvas = new byte[stride * height];

            foreach (var frame in decoder.Frames)
            {
                var metadata = frame.Metadata as BitmapMetadata;
                var left = GetMetadata(metadata, "/imgdesc/Left", 0);
                var top = GetMetadata(metadata, "/imgdesc/Top", 0);
                var delay = TimeSpan.FromMilliseconds(GetMetadata(metadata, "/grctlext/Delay", 10) * 10);
                var disposal = GetMetadata(metadata, "/grctlext/Disposal", 0);

                var previous = disposal == 3 ? (byte[]) canvas.Clone() : null;

                var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                var frameStride = pixels.PixelWidth * 4;
                var framePixels = new byte[frameStride * pixels.PixelHeight];
                pixels.CopyPixels(framePixels, frameStride, 0);

                // Draws the frame's opaque pixels over the canvas; GIF pixels are either opaque or clear.
                for (var y = 0; y < pixels.PixelHeight && top + y < height; y++)
                {
                    for (var x = 0; x < pixels.PixelWidth && left + x < width; x++)
                    {
                        var source = y * frameStride + x * 4;
                        if (framePixels[source + 3] == 0)
                            continue;

                        Array.Copy(framePixels, source, canvas, (top + y) * stride + (left + x) * 4, 4);
                    }
                }

                var picture = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, stride);
                picture.Freeze();
                frames.Add(picture);
                delays.Add(delay < minimumDelay ? defaultDelay : delay);

                // Disposal 2 clears the frame's area, 3 restores what was there before the frame.
                if (disposal == 2 && left < width)
                {
                    for (var y = top; y < top + pixels.PixelHeight && y < height; y++)
                        Array.Clear(canvas, y * stride + left * 4, Math.Min(pixels.PixelWidth, width - left) * 4);
                }
                else if (disposal == 3)
                {
                    canvas = previous;
                }
            }
        }

        /// <summary>
        /// The file's own metadata, which holds the picture size; null when the decoder cannot give it.
        /// </summary>
        private static BitmapMetadata GetScreenMetadata(GifBitmapDecoder decoder)
        {
            try
            {
                return decoder.Metadata;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int GetMetadata(BitmapMetadata metadata, string query, int defaultValue)
        {
            try
            {
                var value = metadata?.GetQuery(query);

                return value == null ? defaultValue : Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private void UpdateTimer()
        {
            if (isPlaying && frames.Count > 1 && image.IsLoaded)
            {
                timer.Interval = delays[frameIndex];
                timer.Start();
            }
            else
            {
                timer.Stop();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            frameIndex = (frameIndex + 1) % frames.Count;
            image.Source = frames[frameIndex];
            timer.Interval = delays[frameIndex];
        }

        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateTimer();
        }

        private void Image_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
        }
    }
}
