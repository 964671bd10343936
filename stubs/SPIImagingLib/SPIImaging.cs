// Stand-in for the maker's imaging library, which is not in this tree. Written from this program's
// callers (003_ICM: ImageEditControl, ImportImagesWindow, ExportWindow, ICMGlobals): only the
// members they call, doing the work with WPF imaging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandaRia;

namespace SPIImagingLib
{
    public class SPIImaging
    {
        /// <summary>Which properties DisplayImageProperties lists.</summary>
        [Flags]
        public enum PropertiesToDisplay
        {
            None = 0,
            DateTaken = 1,
            Copyright = 2,
            Wildlife = 4
        }

        public SPIImaging(MELRADEXBase Core)
        {
        }

        /// <summary>
        /// The sRGB profile, which WPF associates with its standard 32-bit format.
        /// </summary>
        public static ColorContext sRGBColorContext
        {
            get { return new ColorContext(PixelFormats.Bgra32); }
        }

        /// <summary>
        /// Decodes the first frame of the stream. The decoder used is handed back through Decoder.
        /// With ApplyOrientation the frame is turned as its EXIF orientation tag says, keeping the
        /// metadata and colour profile of the file.
        /// </summary>
        public BitmapFrame GetBitmapFrame(Stream ImageStream, BitmapCacheOption CacheOption, BitmapCreateOptions CreateOptions, ref BitmapDecoder Decoder, bool ApplyOrientation = true)
        {
            Decoder = BitmapDecoder.Create(ImageStream, CreateOptions, CacheOption);
            BitmapFrame Frame = Decoder.Frames[0];
            if (!ApplyOrientation)
            {
                return Frame;
            }

            Transform Turn = OrientationTransform(Frame.Metadata as BitmapMetadata);
            if (Turn == null)
            {
                return Frame;
            }
            var Turned = new TransformedBitmap(Frame, Turn);
            Turned.Freeze();
            return BitmapFrame.Create(Turned, null, null, Frame.ColorContexts);
        }

        /// <summary>EXIF orientation 3, 6 and 8 are turns of 180, 90 and 270 degrees; others need none.</summary>
        private static Transform OrientationTransform(BitmapMetadata Metadata)
        {
            object Value = null;
            try
            {
                if (Metadata != null && Metadata.ContainsQuery("System.Photo.Orientation"))
                {
                    Value = Metadata.GetQuery("System.Photo.Orientation");
                }
            }
            catch (NotSupportedException)
            {
                // Formats without a metadata reader (for example BMP) have no orientation.
            }
            switch (Value == null ? 1 : Convert.ToInt32(Value, CultureInfo.InvariantCulture))
            {
                case 3: return new RotateTransform(180);
                case 6: return new RotateTransform(90);
                case 8: return new RotateTransform(270);
                default: return null;
            }
        }

        /// <summary>
        /// Scales the image to MaxWidth x MaxHeight. With PreserveAspectRatio the image fits inside
        /// that box at its own proportions, for example 6000 x 4000 into 150 x 150 gives 150 x 100.
        /// </summary>
        public BitmapFrame ResizeImage(BitmapFrame Source, int MaxWidth, int MaxHeight, bool PreserveAspectRatio)
        {
            double ScaleX = (double)MaxWidth / Source.PixelWidth;
            double ScaleY = (double)MaxHeight / Source.PixelHeight;
            if (PreserveAspectRatio)
            {
                ScaleX = ScaleY = Math.Min(ScaleX, ScaleY);
            }
            var Scaled = new TransformedBitmap(Source, new ScaleTransform(ScaleX, ScaleY));
            Scaled.Freeze();
            return BitmapFrame.Create(Scaled, null, null, Source.ColorContexts);
        }

        /// <summary>
        /// Converts the pixels to the DestinationProfile. The source profile is the one the frame
        /// carries; a frame without one is taken as sRGB when AssumeSRGB is set and is otherwise
        /// returned unchanged.
        /// </summary>
        public BitmapFrame ConvertToProfile(BitmapFrame Source, ColorContext DestinationProfile, bool AssumeSRGB)
        {
            ColorContext SourceProfile = Source.ColorContexts?.FirstOrDefault();
            if (SourceProfile == null)
            {
                if (!AssumeSRGB)
                {
                    return Source;
                }
                SourceProfile = sRGBColorContext;
            }
            // ColorConvertedBitmap only takes source formats it can convert, so other formats are
            // brought to Bgra32 first.
            BitmapSource Pixels = Source;
            if (Pixels.Format != PixelFormats.Bgra32 && Pixels.Format != PixelFormats.Bgr32 && Pixels.Format != PixelFormats.Rgb24 && Pixels.Format != PixelFormats.Bgr24)
            {
                Pixels = new FormatConvertedBitmap(Pixels, PixelFormats.Bgra32, null, 0);
            }
            var Converted = new ColorConvertedBitmap(Pixels, SourceProfile, DestinationProfile, PixelFormats.Bgra32);
            Converted.Freeze();
            return BitmapFrame.Create(Converted, null, null, new List<ColorContext> { DestinationProfile }.AsReadOnly());
        }

        /// <summary>Writes the frame to the stream as a JPEG, the format of the image files.</summary>
        public void SaveBitmapFrame(BitmapFrame Frame, Stream ToStream)
        {
            var Encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            Encoder.Frames.Add(Frame);
            Encoder.Save(ToStream);
        }

        /// <summary>
        /// Loads the image fully into memory, so the file is not held open or locked, and ignores
        /// any cached copy of an earlier file at the same path.
        /// </summary>
        public BitmapImage BitmapFromUri(Uri Source)
        {
            var Image = new BitmapImage();
            Image.BeginInit();
            Image.CacheOption = BitmapCacheOption.OnLoad;
            Image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            Image.UriSource = Source;
            Image.EndInit();
            Image.Freeze();
            return Image;
        }

        /// <summary>
        /// Reads the date the picture was taken. Returns false and sets CreationDate to null when the
        /// metadata holds no readable date.
        /// </summary>
        public bool ImageCreationDate(BitmapMetadata Metadata, ref DateTime? CreationDate)
        {
            string DateTaken = null;
            try
            {
                DateTaken = Metadata?.DateTaken;
            }
            catch (NotSupportedException)
            {
            }
            if (!string.IsNullOrEmpty(DateTaken) && DateTime.TryParse(DateTaken, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime Taken))
            {
                CreationDate = Taken;
                return true;
            }
            CreationDate = null;
            return false;
        }

        /// <summary>
        /// Lists the chosen metadata of the image on one line, for example
        /// "Taken 2024-05-01 10:22; Copyright Jane Doe; Wildlife". Wildlife is named when a keyword
        /// of the image says so.
        /// </summary>
        public string DisplayImageProperties(BitmapFrame Image, PropertiesToDisplay Properties)
        {
            var Metadata = Image.Metadata as BitmapMetadata;
            var Parts = new List<string>();
            if (Metadata == null)
            {
                return "";
            }
            try
            {
                if ((Properties & PropertiesToDisplay.DateTaken) != 0)
                {
                    DateTime? Taken = null;
                    if (ImageCreationDate(Metadata, ref Taken))
                    {
                        Parts.Add($"Taken {Taken:yyyy-MM-dd HH:mm}");
                    }
                }
                if ((Properties & PropertiesToDisplay.Copyright) != 0 && !string.IsNullOrWhiteSpace(Metadata.Copyright))
                {
                    Parts.Add("Copyright " + Metadata.Copyright.Trim());
                }
                if ((Properties & PropertiesToDisplay.Wildlife) != 0 && Metadata.Keywords != null
                    && Metadata.Keywords.Any(k => k != null && k.Trim().Equals("wildlife", StringComparison.OrdinalIgnoreCase)))
                {
                    Parts.Add("Wildlife");
                }
            }
            catch (NotSupportedException)
            {
                // A format without a metadata reader lists nothing.
            }
            return string.Join("; ", Parts);
        }

        /// <summary>
        /// The pixels as 32-bit BGRA rows, the bytes the image hash is computed from, so the same
        /// picture gives the same bytes whatever format it was stored in.
        /// </summary>
        public byte[] ImageBytesForHash(BitmapFrame Image)
        {
            BitmapSource Pixels = Image;
            if (Pixels.Format != PixelFormats.Bgra32)
            {
                Pixels = new FormatConvertedBitmap(Image, PixelFormats.Bgra32, null, 0);
            }
            int Stride = Pixels.PixelWidth * 4;
            byte[] Bytes = new byte[Stride * Pixels.PixelHeight];
            Pixels.CopyPixels(Bytes, Stride, 0);
            return Bytes;
        }
    }
}
