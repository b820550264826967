/*
 * Compiles an effect source file at run time by feeding its text to the XNA content pipeline's
 * EffectProcessor outside a content build. The source text is wrapped in an EffectContent whose
 * identity carries the file name. It is processed with MyProcessorContext, which targets Windows,
 * picks a graphics profile from the default adapter and routes log output to a logger that
 * discards it. A read or compile failure shows the exception message in a message box, and the
 * method returns null instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    static class EffectImporter
    {
        public static CompiledEffectContent CompileEffectFromFile(string filename)
        {
            string effectCode = null;
            try
            {
                // Open the effect code file and get its contents.
                using (TextReader reader = File.OpenText(filename))
                {
                    // The entire file is read into memory, so the processor receives the effect
                    // source as one string.
                    effectCode = reader.ReadToEnd();
                } // using
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                return null;
            } // catch


            // Use the XNA effect processor.
            EffectProcessor processor = new EffectProcessor();

            // Dest Effect
            CompiledEffectContent destEffect = null;
            
            // Make a context for the processor.
            MyProcessorContext context = new MyProcessorContext();

            // Source Effect
            EffectContent sourceEffect = new EffectContent();
            // The identity's SourceFilename gives the processor the origin of the effect code.
            sourceEffect.Identity = new ContentIdentity();
            sourceEffect.Identity.SourceFilename = filename;
            sourceEffect.EffectCode = effectCode;

            try
            {
                // Run the input effect through the processor!
                destEffect = processor.Process(sourceEffect, context);
            }
            catch (InvalidContentException e)
            {
                // Compilation errors arrive as InvalidContentException; they get the same
                // message-box-and-null handling as any other exception below.
                System.Windows.Forms.MessageBox.Show(e.Message);
                return null;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                return null;
            }

            return destEffect;
        }

        /// <summary>
        /// Each override has an empty body, so pipeline messages and warnings are dropped.
        /// </summary>
        class MyProcessorLogger : ContentBuildLogger
        {
            public override void LogMessage(string message, params object[] messageArgs)
            {
            }

            public override void LogImportantMessage(string message, params object[] messageArgs)
            {
            }

            public override void LogWarning(string helpLink, ContentIdentity contentIdentity, string message, params object[] messageArgs)
            {
            }
        }

        internal class MyProcessorContext : ContentProcessorContext
        {
            #region Instantiation fields and properties

            /// <summary>
            /// One dictionary per context, returned unchanged by Parameters, so the processor sees
            /// no parameters unless a caller adds them.
            /// </summary>
            OpaqueDataDictionary parameters = new OpaqueDataDictionary();
            ContentBuildLogger logger = new MyProcessorLogger();

            #endregion

            public override TargetPlatform TargetPlatform
            {
                get { return TargetPlatform.Windows; }
            }

            public override GraphicsProfile TargetProfile
            {
                get { 
                    // HiDef is chosen when the default adapter supports it, otherwise Reach; the
                    // choice is made again on each read.
                    return GraphicsAdapter.DefaultAdapter.IsProfileSupported(GraphicsProfile.HiDef)
                        ? GraphicsProfile.HiDef : GraphicsProfile.Reach;
                }
            }

            /// <summary>
            /// Build configuration, intermediate and output directories, and output file name are
            /// all empty because no files are written.
            /// </summary>
            public override string BuildConfiguration
            {
                get { return string.Empty; }
            }

            public override string IntermediateDirectory
            {
                get { return string.Empty; }
            }

            public override string OutputDirectory
            {
                get { return string.Empty; }
            }

            public override string OutputFilename
            {
                get { return string.Empty; }
            }

            public override OpaqueDataDictionary Parameters
            {
                get { return parameters; }
            }

            public override ContentBuildLogger Logger
            {
                get { return logger; }
            }

            /// <summary>
            /// Dependencies and output files are not tracked, so these calls are accepted and
            /// ignored.
            /// </summary>
            public override void AddDependency(string filename)
            {
            }

            public override void AddOutputFile(string filename)
            {
            }

            public override TOutput Convert<TInput, TOutput>(TInput input, string processorName, OpaqueDataDictionary processorParameters)
            {
                // Nested conversions and asset builds are not available here; if the processor
                // calls one, the exception reaches CompileEffectFromFile's general catch and the
                // result is null.
                throw new NotSupportedException();
            }

            public override TOutput BuildAndLoadAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName)
            {
                throw new NotSupportedException();
            }

            public override ExternalReference<TOutput> BuildAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName, string assetName)
            {
                throw new NotSupportedException();
            }
        } // class MyProcessorContext
    } // class EffectImporter
} // namespace XnaUtils
