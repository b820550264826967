// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.Content: the content
// manager the project constructs (it loads nothing through it). Plain renderer stand-in: draws nothing.
using System;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        readonly IServiceProvider m_serviceProvider;

        public ContentManager(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");
            m_serviceProvider = serviceProvider;
        }
    }
}
