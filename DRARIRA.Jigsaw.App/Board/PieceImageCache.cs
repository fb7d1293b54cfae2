/*
 * Cuts every piece of a puzzle picture into its own bitmap when constructed, and records an alpha
 * mask per piece for pointer hit tests. It then builds derived images on request in a chain: the
 * upright piece is turned, the turned image is zoomed, and the zoomed image is tinted into a
 * silhouette. A "joined" variant of a piece is cut straight from the picture the first time it is
 * asked for. Turned images are kept until disposal, while zoomed images and silhouettes are kept
 * for one zoom level only and dropped when the zoom changes. Dispose releases every bitmap the
 * cache owns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using DRARIRA.Jigsaw.Core.Generation;
using DRARIRA.Jigsaw.Core.Model;
using DRARIRA.Jigsaw.Core.Storage;

namespace DRARIRA.Jigsaw.App.Board
{
    internal sealed class PieceImageCache : IDisposable
    {
        /// <summary>
        /// Alpha threshold shared with the pointer hit-test mask, so anti-aliased translucent edges stay
        /// grabbable.
        /// </summary>
        private const byte OpaqueAlpha = 48;

        /// <summary>
        /// Near-transparent black used to stroke the cut line on joined pieces.
        /// </summary>
        private static readonly Color _cutColor = Color.FromArgb(22, 0, 0, 0);

        private readonly PuzzleManifest _manifest;
        private readonly Bitmap _picture;
        private readonly Bitmap[] _pieces;
        private readonly Bitmap[] _cleanPieces;
        /// <summary>
        /// One flag per pixel of the upright piece, stored row by row, true where the alpha is at
        /// least OpaqueAlpha.
        /// </summary>
        private readonly bool[][] _masks;
        /// <summary>
        /// Keyed by GetKey; the rotation-0 image is never stored here because it is the upright
        /// bitmap itself.
        /// </summary>
        private readonly Dictionary<int, Bitmap> _turned = new Dictionary<int, Bitmap>();
        private readonly Dictionary<int, Bitmap> _scaled = new Dictionary<int, Bitmap>();
        /// <summary>
        /// Silhouettes are always drawn from non-joined pieces, so their key holds only the index
        /// and rotation, plus the tint.
        /// </summary>
        private readonly Dictionary<(int Key, int Color), Bitmap> _silhouettes = new Dictionary<(int, int), Bitmap>();
        private float _scaledZoom = 1f;
        private float _silhouetteZoom = 1f;

        public PieceImageCache(PuzzleLibrary library, PuzzleManifest manifest)
        {
            _manifest = manifest;
            _pieces = new Bitmap[manifest.PieceCount];
            _cleanPieces = new Bitmap[manifest.PieceCount];
            _masks = new bool[manifest.PieceCount][];

            // A missing file or an InvalidDataException from loading both yield null, which is
            // turned into this exception.
            _picture = TryLoadPicture(library.GetImagePath(manifest.Id))
                ?? throw new InvalidDataException("The puzzle's picture is missing or damaged.");

            try
            {
                for (var index = 0; index < manifest.PieceCount; index++)
                {
                    using var cut = PieceCutter.Cut(manifest, _picture, index);
                    // The cut bitmap is copied into premultiplied ARGB and then disposed by the
                    // using declaration.
                    _pieces[index] = cut.Clone(
                        new Rectangle(0, 0, cut.Width, cut.Height),
                        PixelFormat.Format32bppPArgb);
                    _masks[index] = ReadMask(_pieces[index]);
                }
            }
            catch
            {
                // If any cut fails, this releases the picture and the pieces made so far (Dispose
                // skips null slots) before rethrowing.
                Dispose();
                throw;
            }
        }

        /// <summary>The on-screen size of a source length at a zoom level, rounded to the whole pixel.</summary>
        public static int Scale(int length, float zoom) => Math.Max(1, (int)Math.Round(length * zoom));

        /// <summary>
        /// Rotation counts quarter turns clockwise; 0 returns the upright bitmap itself, and any
        /// value other than 1 or 2 is treated as 3.
        /// </summary>
        public Bitmap GetTurned(int index, int rotation, bool joined = false)
        {
            var upright = GetUpright(index, joined);

            if (rotation == 0)
            {
                return upright;
            }

            var key = GetKey(index, rotation, joined);

            if (_turned.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var image = (Bitmap)upright.Clone();
            image.RotateFlip(rotation switch
            {
                1 => RotateFlipType.Rotate90FlipNone,
                2 => RotateFlipType.Rotate180FlipNone,
                _ => RotateFlipType.Rotate270FlipNone
            });

            _turned[key] = image;
            return image;
        }

        public Bitmap GetScaled(int index, int rotation, float zoom, bool joined = false)
        {
            // A zoom within 0.001 of 1 is served from the turned image, so it neither touches
            // _scaled nor resets _scaledZoom.
            if (Math.Abs(zoom - 1f) < 0.001f)
            {
                return GetTurned(index, rotation, joined);
            }

            if (Math.Abs(zoom - _scaledZoom) > 0.0001f)
            {
                // Only one zoom level is cached, so a new zoom disposes every zoomed image and
                // silhouette before anything is built at it.
                ClearScaled();
                _scaledZoom = zoom;
            }

            var key = GetKey(index, rotation, joined);

            if (_scaled.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var source = GetTurned(index, rotation, joined);
            var image = new Bitmap(Scale(source.Width, zoom), Scale(source.Height, zoom),
                PixelFormat.Format32bppPArgb);

            using (var graphics = Graphics.FromImage(image))
            {
                // SourceCopy writes the scaled pixels and their alpha directly instead of blending
                // them over the blank bitmap.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                ImageLoader.DrawHighQuality(graphics, source, new Rectangle(0, 0, image.Width, image.Height),
                    new Rectangle(0, 0, source.Width, source.Height));
            }

            _scaled[key] = image;
            return image;
        }

        public Bitmap GetSilhouette(int index, int rotation, float zoom, Color color)
        {
            // For example, index 5 at rotation 3 gets key 23 for each distinct tint.
            var key = (Key: index * 4 + rotation, Color: color.ToArgb());

            if (Math.Abs(zoom - _silhouetteZoom) > 0.0001f)
            {
                ClearSilhouettes();
            }

            _silhouetteZoom = zoom;

            if (_silhouettes.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var source = GetScaled(index, rotation, zoom);
            var silhouette = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            // The first three rows are zero, so the source colour is discarded; the alpha row
            // keeps the source alpha, and the last row adds the tint, so every pixel becomes the
            // given colour at the piece's own opacity.
            var matrix = new ColorMatrix(new[]
            {
                new float[5],
                new float[5],
                new float[5],
                new[] { 0f, 0f, 0f, 1f, 0f },
                new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0f, 1f }
            });

            using var attributes = new ImageAttributes();
            using var graphics = Graphics.FromImage(silhouette);

            attributes.SetColorMatrix(matrix);
            graphics.DrawImage(source,
                new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height,
                GraphicsUnit.Pixel, attributes);

            _silhouettes[key] = silhouette;
            return silhouette;
        }

        /// <summary>
        /// Whether a point in the currently turned image, expressed in unzoomed turned coordinates, falls
        /// inside the piece's opaque shape.
        /// </summary>
        public bool IsOpaque(int index, int rotation, int x, int y)
        {
            // Width and height are those of the upright piece, and the switch undoes the clockwise
            // turn to find the matching upright pixel.
            var width = _pieces[index].Width;
            var height = _pieces[index].Height;

            var (sourceX, sourceY) = rotation switch
            {
                1 => (y, height - 1 - x),
                2 => (width - 1 - x, height - 1 - y),
                3 => (width - 1 - y, x),
                _ => (x, y)
            };

            // Points that map outside the piece count as transparent, so callers may pass any
            // coordinates.
            if (sourceX < 0 || sourceY < 0 || sourceX >= width || sourceY >= height)
            {
                return false;
            }

            return _masks[index][sourceY * width + sourceX];
        }

        public void Dispose()
        {
            // ClearScaled also disposes the silhouettes.
            ClearScaled();

            foreach (var turned in _turned.Values)
            {
                turned.Dispose();
            }

            _turned.Clear();

            foreach (var piece in _pieces)
            {
                piece?.Dispose();
            }

            foreach (var cleanPiece in _cleanPieces)
            {
                cleanPiece?.Dispose();
            }

            _picture?.Dispose();
        }

        /// <summary>
        /// Packs the joined flag and rotation under the index so each combination is distinct:
        /// index 3, rotation 2, joined gives (3 × 2 + 1) × 4 + 2 = 30.
        /// </summary>
        private static int GetKey(int index, int rotation, bool joined) => (index * 2 + (joined ? 1 : 0)) * 4 + rotation;

        private static Bitmap? TryLoadPicture(string path)
        {
            try
            {
                return File.Exists(path) ? ImageLoader.LoadCopy(path, PixelFormat.Format32bppPArgb) : null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        private Bitmap GetUpright(int index, bool joined)
        {
            if (!joined || _picture is null)
            {
                return _pieces[index];
            }

            // The joined image is made once on first use and stays in _cleanPieces until disposal.
            return _cleanPieces[index] ??= CutClean(index);
        }

        private Bitmap CutClean(int index)
        {
            // Pieces are numbered row by row, so index 7 on a 5-column puzzle is row 1, column 2.
            var row = index / _manifest.Columns;
            var column = index % _manifest.Columns;

            var image = new Bitmap(_manifest.PieceWidth, _manifest.PieceHeight, PixelFormat.Format32bppPArgb);
            using var path = PieceShape.CreatePath(_manifest.GetEdges(row, column), _manifest.CellWidth,
                _manifest.CellHeight, _manifest.Margin);
            using var brush = new TextureBrush(_picture, WrapMode.Clamp);
            using var outline = (GraphicsPath)path.Clone();
            using var halo = new Pen(Color.Black, 2.5f);
            using var outlinePen = new Pen(_cutColor, 1f);
            using var graphics = Graphics.FromImage(image);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Shifts the picture so the cell's top-left corner lands at the margin offset inside
            // the piece bitmap.
            brush.TranslateTransform(_manifest.Margin - column * _manifest.CellWidth,
                _manifest.Margin - row * _manifest.CellHeight);

            // Widening with a 2.5-pixel pen and filling that shape carries about 1.25 pixels of
            // picture past the cut line on each side before the exact shape and its faint outline
            // are drawn.
            outline.Widen(halo);
            graphics.FillPath(brush, outline);
            graphics.FillPath(brush, path);
            graphics.DrawPath(outlinePen, path);
            return image;
        }

        private void ClearSilhouettes()
        {
            foreach (var silhouette in _silhouettes.Values)
            {
                silhouette.Dispose();
            }

            _silhouettes.Clear();
        }

        private void ClearScaled()
        {
            ClearSilhouettes();

            foreach (var scaled in _scaled.Values)
            {
                scaled.Dispose();
            }

            _scaled.Clear();
        }

        private static bool[] ReadMask(Bitmap bitmap)
        {
            var bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 32bpp ARGB gives non-premultiplied pixels stored blue, green, red, alpha,
            // so the alpha byte sits at offset 3 of each pixel.
            var data = bitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            try
            {
                // Rows are read with Stride, which can exceed width × 4 because of row padding.
                var bytes = new byte[data.Stride * bitmap.Height];
                var mask = new bool[bitmap.Width * bitmap.Height];

                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

                for (var y = 0; y < bitmap.Height; y++)
                {
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        mask[y * bitmap.Width + x] = bytes[y * data.Stride + x * 4 + 3] >= OpaqueAlpha;
                    }
                }

                return mask;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
