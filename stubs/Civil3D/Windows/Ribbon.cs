// Stand-in for the AdWindows ribbon (Autodesk.Windows): written from LanraLor's callers only.
// Images are typed as object so the stand-in needs no WPF (PresentationCore is absent under Mono).
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        /// <summary>Null until the ribbon palette set is created.</summary>
        public static RibbonControl? Ribbon { get; internal set; }
    }

    public partial class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public partial class RibbonTab : INotifyPropertyChanged
    {
        private bool isVisible = true;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
                }
            }
        }

        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public partial class RibbonPanelSource
    {
        public string Id { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public partial class RibbonItem
    {
        public string Id { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public bool ShowText { get; set; }

        public bool ShowImage { get; set; }

        public RibbonItemSize Size { get; set; }

        public object? ToolTip { get; set; }

        public object? Image { get; set; }

        public object? LargeImage { get; set; }
    }

    public partial class RibbonCommandItem : RibbonItem
    {
        public object? CommandParameter { get; set; }

        public ICommand? CommandHandler { get; set; }

        public Uri? HelpSource { get; set; }

        public string? HelpTopic { get; set; }
    }

    public partial class RibbonButton : RibbonCommandItem
    {
    }

    public enum RibbonItemSize
    {
        Standard,
        Large,
    }

    public partial class RibbonToolTip
    {
        public string Title { get; set; } = string.Empty;

        public string? HelpTopic { get; set; }

        public Uri? HelpSource { get; set; }

        public bool IsHelpEnabled { get; set; }
    }
}
