// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.Graphics: the device, the
// adapter, the render states, the viewport and the enums the project's code names. A plain renderer
// stand-in: it draws nothing. The device is created on a window handle with a viewport sized to its
// back buffer, keeps every state that is set on it, and raises its events on Reset and Dispose.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Imitates the XNA 4.0 graphics types the program names, without drawing anything. A
    /// GraphicsDevice copies the presentation parameters it gets at creation and at each Reset, and
    /// sizes its viewport to their back buffer. Reset raises DeviceResetting before that copy and
    /// DeviceReset after it, and Dispose raises Disposing once. Render states and buffers are only
    /// stored, while Viewport.Project and Unproject do real matrix maths.
    /// </summary>
    public enum GraphicsProfile { Reach = 0, HiDef = 1 }

    public enum PresentInterval { Default = 0 }

    public enum DepthFormat { Depth24Stencil8 = 3 }

    public enum SurfaceFormat { Color = 0 }

    [Flags]
    public enum ClearOptions { Target = 1, DepthBuffer = 2 }

    public enum PrimitiveType { TriangleList = 0, TriangleStrip = 1, LineList = 2, LineStrip = 3 }

    public enum TextureAddressMode { Wrap = 0 }

    public enum SpriteSortMode { Deferred = 0, FrontToBack = 4 }

    /// <summary>The flexible-vertex-format flags of the older API that one vertex struct names.</summary>
    [Flags]
    public enum VertexFormats { Transformed = 0x004, Diffuse = 0x040, Texture1 = 0x100 }

    public class DeviceLostException : Exception
    {
    }

    public sealed class DisplayMode
    {
        internal DisplayMode(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public sealed class GraphicsAdapter
    {
        /// <summary>
        /// This stub holds a single adapter, where XNA lists one for each display adapter in the
        /// machine.
        /// </summary>
        static readonly ReadOnlyCollection<GraphicsAdapter> s_adapters =
            new ReadOnlyCollection<GraphicsAdapter>(new[] { new GraphicsAdapter() });

        GraphicsAdapter()
        {
        }

        public static GraphicsAdapter DefaultAdapter
        {
            get { return s_adapters[0]; }
        }

        public static ReadOnlyCollection<GraphicsAdapter> Adapters
        {
            get { return s_adapters; }
        }

        public string Description
        {
            // A fixed text in this stub; XNA gives the adapter's own description.
            get { return "Stand-in display adapter"; }
        }

        /// <summary>The primary screen's size, read at each call.</summary>
        public DisplayMode CurrentDisplayMode
        {
            get
            {
                System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                return new DisplayMode(bounds.Width, bounds.Height);
            }
        }

        public bool IsProfileSupported(GraphicsProfile graphicsProfile)
        {
            // True for every profile in this stub, where XNA answers from what the hardware
            // supports.
            return true;
        }
    }

    public class PresentationParameters
    {
        public IntPtr DeviceWindowHandle { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public bool IsFullScreen { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public DepthFormat DepthStencilFormat { get; set; }

        internal PresentationParameters Copy()
        {
            return (PresentationParameters)MemberwiseClone();
        }
    }

    public interface IGraphicsDeviceService
    {
        event EventHandler<EventArgs> DeviceCreated;
        event EventHandler<EventArgs> DeviceDisposing;
        event EventHandler<EventArgs> DeviceReset;
        event EventHandler<EventArgs> DeviceResetting;
        GraphicsDevice GraphicsDevice { get; }
    }

    public class BlendState
    {
        public static readonly BlendState Opaque = new BlendState();
        public static readonly BlendState AlphaBlend = new BlendState();

        BlendState()
        {
        }
    }

    public class DepthStencilState
    {
        public static readonly DepthStencilState Default = new DepthStencilState();
        public static readonly DepthStencilState None = new DepthStencilState();

        DepthStencilState()
        {
        }
    }

    public class RasterizerState
    {
        public static readonly RasterizerState CullCounterClockwise = new RasterizerState();

        RasterizerState()
        {
        }
    }

    public class SamplerState
    {
        internal SamplerState()
        {
        }

        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
    }

    public sealed class SamplerStateCollection
    {
        readonly SamplerState[] m_states = new SamplerState[16];

        internal SamplerStateCollection()
        {
            for (int i = 0; i < m_states.Length; i++)
                m_states[i] = new SamplerState();
        }

        public SamplerState this[int index]
        {
            get { return m_states[index]; }
        }
    }

    /// <summary>
    /// The rectangle of the render target that drawing maps to, with its depth range.
    /// Project and Unproject compute for real.
    /// </summary>
    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinDepth { get; set; }
        public float MaxDepth { get; set; }

        /// <summary>
        /// Transforms by world * view * projection, divides by w, then maps x and y from [-1, 1]
        /// to the viewport's pixels (y pointing down) and z into [MinDepth, MaxDepth].
        /// </summary>
        public Vector3 Project(Vector3 source, Matrix projection, Matrix view, Matrix world)
        {
            Matrix m = world * view * projection;
            float x, y, z;
            TransformDivide(source, m, out x, out y, out z);
            return new Vector3(
                (x + 1f) * 0.5f * Width + X,
                (1f - y) * 0.5f * Height + Y,
                z * (MaxDepth - MinDepth) + MinDepth);
        }

        /// <summary>The inverse of Project.</summary>
        public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world)
        {
            Matrix m = Matrix.Invert(world * view * projection);
            Vector3 clip = new Vector3(
                (source.X - X) / Width * 2f - 1f,
                1f - (source.Y - Y) / Height * 2f,
                (source.Z - MinDepth) / (MaxDepth - MinDepth));
            float x, y, z;
            TransformDivide(clip, m, out x, out y, out z);
            return new Vector3(x, y, z);
        }

        static void TransformDivide(Vector3 v, Matrix m, out float x, out float y, out float z)
        {
            x = v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41;
            y = v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42;
            z = v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43;
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            if (w != 1f)
            {
                x /= w;
                y /= w;
                z /= w;
            }
        }
    }

    /// <summary>
    /// A device on a window handle. It draws nothing: Clear, Present and the draw calls return at
    /// once. The viewport follows the back buffer size of the presentation parameters given at
    /// creation and at each Reset.
    /// </summary>
    public class GraphicsDevice : IDisposable
    {
        PresentationParameters m_presentationParameters;
        Viewport m_viewport;
        readonly SamplerStateCollection m_samplerStates = new SamplerStateCollection();
        VertexBuffer m_vertexBuffer;
        bool m_isDisposed;

        public GraphicsDevice(GraphicsAdapter adapter, GraphicsProfile graphicsProfile, PresentationParameters presentationParameters)
        {
            if (adapter == null)
                throw new ArgumentNullException("adapter");
            if (presentationParameters == null)
                throw new ArgumentNullException("presentationParameters");

            BlendState = BlendState.Opaque;
            DepthStencilState = DepthStencilState.Default;
            RasterizerState = RasterizerState.CullCounterClockwise;
            ApplyPresentationParameters(presentationParameters);
        }

        /// <summary>
        /// This stub never raises DeviceLost, which XNA raises when the device is lost.
        /// </summary>
        public event EventHandler<EventArgs> DeviceLost;
        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;
        public event EventHandler<EventArgs> Disposing;

        public Viewport Viewport
        {
            get { return m_viewport; }
        }

        public BlendState BlendState { get; set; }
        public DepthStencilState DepthStencilState { get; set; }
        public RasterizerState RasterizerState { get; set; }

        public SamplerStateCollection SamplerStates
        {
            get { return m_samplerStates; }
        }

        public IndexBuffer Indices { get; set; }

        public void SetVertexBuffer(VertexBuffer vertexBuffer)
        {
            m_vertexBuffer = vertexBuffer;
        }

        /// <summary>
        /// Clear, DrawIndexedPrimitives and Present have empty bodies in this stub, so nothing is
        /// rendered or shown; XNA draws to the back buffer and presents it.
        /// </summary>
        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
        {
        }

        public void Present()
        {
        }

        public void Reset(PresentationParameters presentationParameters)
        {
            if (presentationParameters == null)
                throw new ArgumentNullException("presentationParameters");

            EventHandler<EventArgs> resetting = DeviceResetting;
            if (resetting != null)
                resetting(this, EventArgs.Empty);

            ApplyPresentationParameters(presentationParameters);

            EventHandler<EventArgs> reset = DeviceReset;
            if (reset != null)
                reset(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (m_isDisposed)
                return;
            EventHandler<EventArgs> disposing = Disposing;
            if (disposing != null)
                disposing(this, EventArgs.Empty);
            m_isDisposed = true;
            GC.SuppressFinalize(this);
        }

        void ApplyPresentationParameters(PresentationParameters presentationParameters)
        {
            m_presentationParameters = presentationParameters.Copy();
            Viewport viewport = new Viewport();
            viewport.Width = m_presentationParameters.BackBufferWidth;
            viewport.Height = m_presentationParameters.BackBufferHeight;
            viewport.MinDepth = 0f;
            viewport.MaxDepth = 1f;
            m_viewport = viewport;
        }
    }
}
