// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.Graphics: the BasicEffect
// colour that the scene's line drawing sets, and the EffectParameter getters that read back the
// last value an effect parameter was given.
namespace Microsoft.Xna.Framework.Graphics
{
    public partial class BasicEffect
    {
        public Vector3 DiffuseColor { get; set; } = Vector3.One;
        public float Alpha { get; set; } = 1f;
    }

    public sealed partial class EffectParameter
    {
        public float GetValueSingle()
        {
            return (float)m_value;
        }

        public Matrix GetValueMatrix()
        {
            return (Matrix)m_value;
        }
    }
}
