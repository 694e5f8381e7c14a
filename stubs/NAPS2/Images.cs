// Stand-in for the NAPS2 SDK's image types (NAPS2.Images, NAPS2.Images.ImageSharp), which no registry
// here serves. Pages are ImageSharp images.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace NAPS2.Images
{
    public enum ImageFileFormat { Jpeg }

    public class ImageSaveOptions
    {
        public int Quality { get; set; } = 75;
    }

    /// <summary>A scanned page; it owns its image until disposed.</summary>
    public sealed class ProcessedImage : IDisposable
    {
        internal ProcessedImage(Image image) => Image = image;

        internal Image Image { get; }

        public void Dispose() => Image.Dispose();
    }

    /// <summary>A page rendered for saving; the caller disposes it.</summary>
    public sealed class RenderedImage : IDisposable
    {
        private readonly Image _image;

        internal RenderedImage(Image image) => _image = image;

        public int Width => _image.Width;
        public int Height => _image.Height;

        public void Save(Stream stream, ImageFileFormat format, ImageSaveOptions? options = null) =>
            _image.Save(stream, new JpegEncoder { Quality = (options ?? new ImageSaveOptions()).Quality });

        public void Dispose() => _image.Dispose();
    }

    public abstract class ImageContext
    {
        public abstract RenderedImage Render(ProcessedImage image);
    }
}

namespace NAPS2.Images.ImageSharp
{
    public class ImageSharpImageContext : ImageContext
    {
        public override RenderedImage Render(ProcessedImage image) => new(image.Image.CloneAs<Rgb24>());
    }
}
