/*
 * Immutable data for the compact toolbar: one button per tool, holding its title, command, sort
 * order and small and large image file names, and a model that holds the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Host.Core.CompactToolbar
{
    /// <summary>
    /// Every string argument must be non-null, otherwise the constructor throws
    /// ArgumentNullException. Order is stored without any range check.
    /// </summary>
    public sealed class CompactToolbarButtonModel
    {
        public CompactToolbarButtonModel(
            string toolId,
            string title,
            string command,
            int order,
            string smallImageFileName,
            string largeImageFileName)
        {
            ToolId = toolId ?? throw new ArgumentNullException("toolId");
            Title = title ?? throw new ArgumentNullException("title");
            Command = command ?? throw new ArgumentNullException("command");
            Order = order;
            SmallImageFileName = smallImageFileName
                ?? throw new ArgumentNullException("smallImageFileName");
            LargeImageFileName = largeImageFileName
                ?? throw new ArgumentNullException("largeImageFileName");
        }

        public string ToolId { get; }

        public string Title { get; }

        public string Command { get; }

        public int Order { get; }

        public string SmallImageFileName { get; }

        public string LargeImageFileName { get; }
    }

    public sealed class CompactToolbarModel
    {
        /// <summary>
        /// Copies the buttons into a fixed array and keeps the caller's order. Sorting is left to
        /// whoever supplies the sequence.
        /// </summary>
        public CompactToolbarModel(IEnumerable<CompactToolbarButtonModel> buttons)
        {
            Buttons = new System.Collections.ObjectModel.ReadOnlyCollection<
                CompactToolbarButtonModel>(buttons.ToArray());
        }

        public IReadOnlyList<CompactToolbarButtonModel> Buttons { get; }
    }
}
