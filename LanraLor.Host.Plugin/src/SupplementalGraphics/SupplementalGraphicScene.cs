using System;
using System.Collections.Generic;
using System.Windows;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    /// <summary>
    /// A built preview card and the animations that play it; nothing moves until Start runs them,
    /// and Start can run them again to replay the preview.
    /// </summary>
    internal sealed class SupplementalGraphicScene
    {
        private readonly List<Action> starters;

        internal SupplementalGraphicScene(FrameworkElement content, List<Action> starters)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (starters == null) throw new ArgumentNullException("starters");
            Content = content;
            this.starters = new List<Action>(starters);
        }

        internal FrameworkElement Content { get; }

        internal void Start()
        {
            foreach (Action starter in starters)
            {
                starter();
            }
        }
    }
}
