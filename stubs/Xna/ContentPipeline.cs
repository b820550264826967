// Stand-in for the XNA Framework 4.0 content pipeline (namespaces Microsoft.Xna.Framework.Content.Pipeline,
// .Graphics and .Processors): the types the project's effect importer uses to turn .fx text into
// effect code. Plain renderer stand-in: draws nothing, and compiles no shader: the "compiled" effect
// code is the UTF-8 bytes of the .fx text, so the Effect built from it carries that text.
using System;
using System.Text;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content.Pipeline
{
    public enum TargetPlatform { Windows = 0 }

    public sealed class ContentIdentity
    {
        public string SourceFilename { get; set; }
    }

    public class InvalidContentException : Exception
    {
    }

    public sealed class OpaqueDataDictionary
    {
    }

    public sealed class ExternalReference<T>
    {
    }

    public abstract class ContentBuildLogger
    {
        public abstract void LogMessage(string message, params object[] messageArgs);
        public abstract void LogImportantMessage(string message, params object[] messageArgs);
        public abstract void LogWarning(string helpLink, ContentIdentity contentIdentity, string message, params object[] messageArgs);
    }

    public abstract class ContentProcessorContext
    {
        public abstract TargetPlatform TargetPlatform { get; }
        public abstract GraphicsProfile TargetProfile { get; }
        public abstract string BuildConfiguration { get; }
        public abstract string IntermediateDirectory { get; }
        public abstract string OutputDirectory { get; }
        public abstract string OutputFilename { get; }
        public abstract OpaqueDataDictionary Parameters { get; }
        public abstract ContentBuildLogger Logger { get; }

        public abstract void AddDependency(string filename);
        public abstract void AddOutputFile(string filename);

        public abstract TOutput Convert<TInput, TOutput>(TInput input, string processorName, OpaqueDataDictionary processorParameters);

        public abstract TOutput BuildAndLoadAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName);

        public abstract ExternalReference<TOutput> BuildAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName, string assetName);
    }
}

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public class EffectContent
    {
        public ContentIdentity Identity { get; set; }
        public string EffectCode { get; set; }
    }
}

namespace Microsoft.Xna.Framework.Content.Pipeline.Processors
{
    public class CompiledEffectContent
    {
        readonly byte[] m_effectCode;

        internal CompiledEffectContent(byte[] effectCode)
        {
            m_effectCode = effectCode;
        }

        public byte[] GetEffectCode()
        {
            return m_effectCode;
        }
    }

    public class EffectProcessor
    {
        /// <summary>Returns the effect text's UTF-8 bytes as the effect code.</summary>
        public virtual CompiledEffectContent Process(EffectContent input, ContentProcessorContext context)
        {
            if (input == null)
                throw new ArgumentNullException("input");
            if (context == null)
                throw new ArgumentNullException("context");
            return new CompiledEffectContent(Encoding.UTF8.GetBytes(input.EffectCode ?? string.Empty));
        }
    }
}
