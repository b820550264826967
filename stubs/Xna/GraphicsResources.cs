// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.Graphics: textures, vertex
// and index buffers, vertex declarations, effects, models and the sprite batch. A plain renderer
// stand-in: it draws nothing. Textures keep their size and pixels (FromStream decodes through
// System.Drawing), buffers keep their data, effects keep their parameters and have one technique
// with one pass, and sprite batches check their Begin/End pairing and draw nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public abstract class GraphicsResource : IDisposable
    {
        internal GraphicsResource()
        {
        }

        /// <summary>
        /// Dispose releases nothing and records no disposed state in this stub, so the object keeps
        /// working afterwards, unlike XNA, which frees the device resource and marks it disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        internal static void CheckDevice(GraphicsDevice graphicsDevice)
        {
            if (graphicsDevice == null)
                throw new ArgumentNullException("graphicsDevice");
        }

        /// <summary>Copies raw bytes between two arrays of any unmanaged element types.</summary>
        internal static unsafe void CopyBytes(Array source, int sourceByteOffset, Array target, int targetByteOffset, int byteCount)
        {
            if (byteCount <= 0)
                return;
            GCHandle s = GCHandle.Alloc(source, GCHandleType.Pinned);
            GCHandle t = GCHandle.Alloc(target, GCHandleType.Pinned);
            try
            {
                byte* sp = (byte*)s.AddrOfPinnedObject() + sourceByteOffset;
                byte* tp = (byte*)t.AddrOfPinnedObject() + targetByteOffset;
                Buffer.MemoryCopy(sp, tp, byteCount, byteCount);
            }
            finally
            {
                t.Free();
                s.Free();
            }
        }

        internal static int ByteLength<T>(T[] data) where T : struct
        {
            return data.Length * Marshal.SizeOf(typeof(T));
        }
    }

    public abstract class Texture : GraphicsResource
    {
        internal Texture(SurfaceFormat format, int levelCount)
        {
            Format = format;
            LevelCount = levelCount;
        }

        public SurfaceFormat Format { get; private set; }
        public int LevelCount { get; private set; }

        internal static int MipLevels(bool mipMap, int width, int height)
        {
            int levels = 1;
            if (mipMap)
            {
                int size = Math.Max(width, height);
                while (size > 1)
                {
                    size >>= 1;
                    levels++;
                }
            }
            return levels;
        }
    }

    /// <summary>
    /// A 2D texture whose pixels are kept per mip level as packed uints in the SurfaceFormat.Color
    /// layout (red in the low byte, alpha in the high byte).
    /// </summary>
    public class Texture2D : Texture
    {
        readonly uint[][] m_levels;

        /// <summary>
        /// This stub checks the size against no device profile limit and stores every format as
        /// four bytes a pixel. XNA throws for a texture larger than the profile allows and sizes
        /// the storage by the format.
        /// </summary>
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
            : base(format, MipLevels(mipMap, width, height))
        {
            CheckDevice(graphicsDevice);
            if (width <= 0)
                throw new ArgumentOutOfRangeException("width");
            if (height <= 0)
                throw new ArgumentOutOfRangeException("height");

            Width = width;
            Height = height;
            m_levels = new uint[LevelCount][];
            for (int level = 0; level < LevelCount; level++)
                m_levels[level] = new uint[LevelWidth(level) * LevelHeight(level)];
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>Fills the top level from the start of the array, as far as both reach.</summary>
        public void SetData<T>(T[] data) where T : struct
        {
            if (data == null)
                throw new ArgumentNullException("data");
            uint[] pixels = m_levels[0];
            CopyBytes(data, 0, pixels, 0, Math.Min(ByteLength(data), pixels.Length * 4));
        }

        /// <summary>Reads the pixels of a rectangle of one level (the whole level when null), row by row.</summary>
        public void GetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (level < 0 || level >= LevelCount)
                throw new ArgumentOutOfRangeException("level");

            int levelWidth = LevelWidth(level);
            int levelHeight = LevelHeight(level);
            int rx = 0, ry = 0, rw = levelWidth, rh = levelHeight;
            if (rect.HasValue)
            {
                rx = rect.Value.X;
                ry = rect.Value.Y;
                rw = rect.Value.Width;
                rh = rect.Value.Height;
                if (rx < 0 || ry < 0 || rw < 0 || rh < 0 || rx + rw > levelWidth || ry + rh > levelHeight)
                    throw new ArgumentException("The rectangle lies outside the texture.", "rect");
            }

            uint[] source = m_levels[level];
            uint[] region = new uint[rw * rh];
            for (int y = 0; y < rh; y++)
                Array.Copy(source, (ry + y) * levelWidth + rx, region, y * rw, rw);

            int elementSize = Marshal.SizeOf(typeof(T));
            int byteCount = Math.Min(elementCount * elementSize, region.Length * 4);
            byteCount = Math.Min(byteCount, (data.Length - startIndex) * elementSize);
            CopyBytes(region, 0, data, startIndex * elementSize, byteCount);
        }

        /// <summary>Decodes an image file (any format System.Drawing reads) into a texture of its size.</summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream)
        {
            CheckDevice(graphicsDevice);
            if (stream == null)
                throw new ArgumentNullException("stream");
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(stream))
                return FromBitmap(graphicsDevice, bitmap);
        }

        /// <summary>Decodes an image file and scales it to width by height.</summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream, int width, int height, bool zoom)
        {
            CheckDevice(graphicsDevice);
            if (stream == null)
                throw new ArgumentNullException("stream");
            using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(stream))
            using (System.Drawing.Bitmap scaled = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // The zoom argument is ignored, and the image is always stretched to exactly
                    // width by height. XNA uses zoom to decide whether the aspect ratio is kept.
                    g.DrawImage(source, 0, 0, width, height);
                }
                return FromBitmap(graphicsDevice, scaled);
            }
        }

        static Texture2D FromBitmap(GraphicsDevice graphicsDevice, System.Drawing.Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            int[] argb = new int[width * height];
            System.Drawing.Imaging.BitmapData bits = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, argb, y * width, width);
            }
            finally
            {
                bitmap.UnlockBits(bits);
            }

            Texture2D texture = new Texture2D(graphicsDevice, width, height, false, SurfaceFormat.Color);
            uint[] pixels = texture.m_levels[0];
            for (int i = 0; i < argb.Length; i++)
            {
                // 0xAARRGGBB from System.Drawing becomes 0xAABBGGRR.
                uint v = (uint)argb[i];
                pixels[i] = (v & 0xFF00FF00u) | ((v >> 16) & 0xFFu) | ((v & 0xFFu) << 16);
            }
            return texture;
        }

        int LevelWidth(int level)
        {
            return Math.Max(1, Width >> level);
        }

        int LevelHeight(int level)
        {
            return Math.Max(1, Height >> level);
        }
    }

    public class TextureCube : Texture
    {
        public TextureCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat format)
            : base(format, MipLevels(mipMap, size, size))
        {
            CheckDevice(graphicsDevice);
            if (size <= 0)
                throw new ArgumentOutOfRangeException("size");
            Size = size;
        }

        public int Size { get; private set; }
    }

    public interface IVertexType
    {
        VertexDeclaration VertexDeclaration { get; }
    }

    public enum VertexElementFormat { Vector2 = 1, Vector3 = 2 }

    public enum VertexElementUsage { Position = 0, TextureCoordinate = 2, Normal = 3, Binormal = 4, Tangent = 5 }

    public enum BufferUsage { WriteOnly = 1 }

    public enum IndexElementSize { SixteenBits = 0, ThirtyTwoBits = 1 }

    public struct VertexElement
    {
        readonly int m_offset;
        readonly VertexElementFormat m_format;
        readonly VertexElementUsage m_usage;
        readonly int m_usageIndex;

        public VertexElement(int offset, VertexElementFormat elementFormat, VertexElementUsage elementUsage, int usageIndex)
        {
            m_offset = offset;
            m_format = elementFormat;
            m_usage = elementUsage;
            m_usageIndex = usageIndex;
        }
    }

    public class VertexDeclaration : GraphicsResource
    {
        readonly VertexElement[] m_elements;

        public VertexDeclaration(params VertexElement[] elements)
        {
            if (elements == null)
                throw new ArgumentNullException("elements");
            m_elements = (VertexElement[])elements.Clone();
        }
    }

    /// <summary>Keeps a copy of the vertices last set.</summary>
    public class VertexBuffer : GraphicsResource
    {
        readonly VertexDeclaration m_declaration;
        readonly BufferUsage m_usage;
        Array m_data;

        public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage bufferUsage)
        {
            CheckDevice(graphicsDevice);
            if (vertexDeclaration == null)
                throw new ArgumentNullException("vertexDeclaration");
            m_declaration = vertexDeclaration;
            VertexCount = vertexCount;
            m_usage = bufferUsage;
        }

        public int VertexCount { get; private set; }

        /// <summary>
        /// Any number of vertices is kept here, even more than VertexCount. XNA throws when the
        /// data is larger than the buffer; IndexBuffer.SetData below behaves the same way here.
        /// </summary>
        public void SetData<T>(T[] data) where T : struct
        {
            if (data == null)
                throw new ArgumentNullException("data");
            m_data = (T[])data.Clone();
        }
    }

    /// <summary>Keeps a copy of the indices last set.</summary>
    public class IndexBuffer : GraphicsResource
    {
        readonly IndexElementSize m_elementSize;
        readonly BufferUsage m_usage;
        Array m_data;

        public IndexBuffer(GraphicsDevice graphicsDevice, IndexElementSize indexElementSize, int indexCount, BufferUsage usage)
        {
            CheckDevice(graphicsDevice);
            m_elementSize = indexElementSize;
            IndexCount = indexCount;
            m_usage = usage;
        }

        public int IndexCount { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            if (data == null)
                throw new ArgumentNullException("data");
            m_data = (T[])data.Clone();
        }
    }

    /// <summary>One named effect parameter; it keeps the last value set.</summary>
    public sealed partial class EffectParameter
    {
        object m_value;

        internal EffectParameter()
        {
        }

        /// <summary>
        /// Every SetValue overload stores any value under any parameter in this stub. XNA throws an
        /// InvalidCastException when the value's type does not match the parameter's type.
        /// </summary>
        public void SetValue(float value)
        {
            m_value = value;
        }

        public void SetValue(float[] value)
        {
            m_value = value == null ? null : (float[])value.Clone();
        }

        public void SetValue(Vector4 value)
        {
            m_value = value;
        }

        public void SetValue(Matrix value)
        {
            m_value = value;
        }

        public void SetValue(Texture value)
        {
            m_value = value;
        }
    }

    /// <summary>Looks parameters up by name, creating each on first use.</summary>
    public sealed class EffectParameterCollection
    {
        readonly Dictionary<string, EffectParameter> m_parameters = new Dictionary<string, EffectParameter>();

        internal EffectParameterCollection()
        {
        }

        /// <summary>
        /// An unknown name gives a new, empty parameter here, whereas XNA returns null. Code that
        /// tests a lookup for null therefore never sees a missing parameter in this stub.
        /// </summary>
        public EffectParameter this[string name]
        {
            get
            {
                lock (m_parameters)
                {
                    EffectParameter parameter;
                    if (!m_parameters.TryGetValue(name, out parameter))
                    {
                        parameter = new EffectParameter();
                        m_parameters.Add(name, parameter);
                    }
                    return parameter;
                }
            }
        }
    }

    public sealed class EffectPass
    {
        internal EffectPass()
        {
        }

        /// <summary>
        /// Apply sets no render state or shaders on the device, unlike XNA.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class EffectPassCollection
    {
        readonly EffectPass[] m_passes = { new EffectPass() };

        internal EffectPassCollection()
        {
        }

        public int Count
        {
            get { return m_passes.Length; }
        }

        public EffectPass this[int index]
        {
            get { return m_passes[index]; }
        }
    }

    public sealed class EffectTechnique
    {
        readonly EffectPassCollection m_passes = new EffectPassCollection();

        internal EffectTechnique()
        {
        }

        public EffectPassCollection Passes
        {
            get { return m_passes; }
        }
    }

    /// <summary>
    /// An effect built from effect code, which it keeps. It has one technique with one pass, and
    /// parameters of any name that keep their values.
    /// </summary>
    public class Effect : GraphicsResource
    {
        readonly byte[] m_effectCode;
        readonly EffectParameterCollection m_parameters = new EffectParameterCollection();
        readonly EffectTechnique m_technique = new EffectTechnique();

        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode)
        {
            CheckDevice(graphicsDevice);
            if (effectCode == null)
                throw new ArgumentNullException("effectCode");
            // The effect code is only copied and never parsed, so invalid code raises no error
            // here. The technique and the parameters do not come from it, unlike XNA, which reads
            // both from the compiled effect.
            m_effectCode = (byte[])effectCode.Clone();
        }

        internal Effect(GraphicsDevice graphicsDevice)
        {
            CheckDevice(graphicsDevice);
            m_effectCode = new byte[0];
        }

        public EffectParameterCollection Parameters
        {
            get { return m_parameters; }
        }

        public EffectTechnique CurrentTechnique
        {
            get { return m_technique; }
        }
    }

    public partial class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice graphicsDevice)
            : base(graphicsDevice)
        {
        }

        /// <summary>
        /// These matrices are only stored and reach no effect parameter, and EnableDefaultLighting
        /// below turns on no lights. In XNA, BasicEffect feeds both into its shader.
        /// </summary>
        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }

        public void EnableDefaultLighting()
        {
        }
    }

    public sealed class ModelMesh
    {
        readonly ReadOnlyCollection<Effect> m_effects;

        internal ModelMesh(IList<Effect> effects)
        {
            m_effects = new ReadOnlyCollection<Effect>(effects);
        }

        public ReadOnlyCollection<Effect> Effects
        {
            get { return m_effects; }
        }

        /// <summary>
        /// Draw renders nothing here; in XNA it draws each mesh part with its effect.
        /// </summary>
        public void Draw()
        {
        }
    }

    public sealed class Model
    {
        readonly ReadOnlyCollection<ModelMesh> m_meshes;

        internal Model(IList<ModelMesh> meshes)
        {
            m_meshes = new ReadOnlyCollection<ModelMesh>(meshes);
        }

        public ReadOnlyCollection<ModelMesh> Meshes
        {
            get { return m_meshes; }
        }
    }

    /// <summary>Checks that Begin and End pair up as XNA does, and draws nothing.</summary>
    public class SpriteBatch : GraphicsResource
    {
        bool m_inBeginEnd;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            CheckDevice(graphicsDevice);
        }

        public void Begin(SpriteSortMode sortMode, BlendState blendState)
        {
            if (m_inBeginEnd)
                throw new InvalidOperationException("Begin cannot be called again until End has been called.");
            m_inBeginEnd = true;
        }

        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
            CheckDraw(texture);
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            CheckDraw(texture);
        }

        public void End()
        {
            if (!m_inBeginEnd)
                throw new InvalidOperationException("Begin must be called before End.");
            m_inBeginEnd = false;
        }

        void CheckDraw(Texture2D texture)
        {
            if (texture == null)
                throw new ArgumentNullException("texture");
            if (!m_inBeginEnd)
                throw new InvalidOperationException("Begin must be called before Draw.");
        }
    }
}
