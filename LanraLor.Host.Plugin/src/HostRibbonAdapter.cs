/*
 * Reconciles the ribbon with a RibbonModel. EnsurePresent finds the tab by id and removes it when
 * the model has no panels. Otherwise it creates or retitles the tab, drops panels and buttons
 * whose ids left the model, and adds or updates the rest. Buttons send their command through the
 * shared RibbonCommandHandler. The tab's visibility is synced with a preference store both ways:
 * the stored hidden flag is applied to the tab, and user toggles are written back through a
 * PropertyChanged subscription. Equality checks guard property writes, so repeated calls leave
 * matching state untouched.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Autodesk.Windows;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core.Ribbon;
using LanraLor.Host.Infrastructure.Settings;

namespace LanraLor.Host.Plugin;

internal sealed class HostRibbonAdapter
{
    private readonly RibbonModel model;
    private readonly RibbonVisibilityPreferenceStore visibilityStore;
    /// <summary>
    /// The one tab whose PropertyChanged is subscribed; it is swapped or cleared so that at most
    /// one subscription exists.
    /// </summary>
    private RibbonTab? trackedTab;
    /// <summary>
    /// True while ApplyVisibility writes IsVisible, so the resulting PropertyChanged event is not
    /// stored as a user choice.
    /// </summary>
    private bool applyingVisibility;

    public HostRibbonAdapter(
        RibbonModel model,
        RibbonVisibilityPreferenceStore visibilityStore)
    {
        this.model = model ?? throw new ArgumentNullException("model");
        this.visibilityStore = visibilityStore ??
            throw new ArgumentNullException("visibilityStore");
    }

    public void EnsurePresent()
    {
        var control = ComponentManager.Ribbon;
        // With no ribbon control there is nothing to reconcile, and the call changes nothing.
        if (control == null)
        {
            return;
        }

        var existingTab = control.Tabs.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, this.model.TabId, StringComparison.Ordinal));

        // An empty model removes the whole tab. The subscription is dropped first so the removed
        // tab can no longer write to the store.
        if (this.model.Panels.Count == 0)
        {
            DetachTrackedTab();
            if (existingTab != null)
            {
                control.Tabs.Remove(existingTab);
            }

            return;
        }

        // Passed to ApplyVisibility so that a newly created tab always gets its visibility set
        // from the store.
        var created = existingTab == null;
        if (existingTab == null)
        {
            existingTab = new RibbonTab
            {
                Id = this.model.TabId,
                Title = this.model.TabTitle
            };
            control.Tabs.Add(existingTab);
        }
        else if (!string.Equals(
            existingTab.Title,
            this.model.TabTitle,
            StringComparison.Ordinal))
        {
            existingTab.Title = this.model.TabTitle;
        }

        Track(existingTab);
        var expectedPanelIds = this.model.Panels
            .Select(panel => panel.Id)
            .ToArray();

        // Only panels that have a Source are compared against the model; panels whose Source is
        // null are never removed. ToArray takes a snapshot because removing items while
        // enumerating the live collection would break the enumeration.
        foreach (var stalePanel in existingTab.Panels
            .Where(panel => panel.Source != null &&
                !expectedPanelIds.Contains(
                    panel.Source.Id,
                    StringComparer.Ordinal))
            .ToArray())
        {
            existingTab.Panels.Remove(stalePanel);
        }

        foreach (var panelModel in this.model.Panels)
        {
            EnsurePanel(existingTab, panelModel);
        }

        // Runs after panels are in place, so the stored visibility applies to the finished tab.
        ApplyVisibility(existingTab, created);
    }

    private static void EnsurePanel(
        RibbonTab tab,
        RibbonPanelModel panelModel)
    {
        var panel = tab.Panels.FirstOrDefault(candidate =>
            candidate.Source != null &&
            string.Equals(
                candidate.Source.Id,
                panelModel.Id,
                StringComparison.Ordinal));

        if (panel == null)
        {
            panel = new RibbonPanel
            {
                Source = new RibbonPanelSource
                {
                    Id = panelModel.Id,
                    Title = panelModel.Title
                }
            };
            tab.Panels.Add(panel);
        }

        // Never null here: the found panel was matched on a non-null Source, and a new panel is
        // built with one.
        var source = panel.Source!;
        if (!string.Equals(source.Title, panelModel.Title, StringComparison.Ordinal))
        {
            source.Title = panelModel.Title;
        }

        // New buttons are appended in model order. Existing buttons are updated in place and keep
        // their current position in Items.
        foreach (var buttonModel in panelModel.Buttons)
        {
            var existingButton = source.Items
                .OfType<RibbonButton>()
                .FirstOrDefault(candidate => string.Equals(
                    candidate.Id,
                    buttonModel.Id,
                    StringComparison.Ordinal));

            if (existingButton == null)
            {
                source.Items.Add(CreateButton(buttonModel));
            }
            else
            {
                ConfigureButton(existingButton, buttonModel);
            }
        }

        var expectedButtonIds = panelModel.Buttons
            .Select(button => button.Id)
            .ToArray();

        // Only RibbonButton items are pruned; other item types in the source are kept. The
        // snapshot is taken for the same reason as with panels.
        foreach (var staleButton in source.Items
            .OfType<RibbonButton>()
            .Where(button => !expectedButtonIds.Contains(
                button.Id,
                StringComparer.Ordinal))
            .ToArray())
        {
            source.Items.Remove(staleButton);
        }
    }

    private void Track(RibbonTab tab)
    {
        // Skips resubscribing to the same tab, which would otherwise store each toggle twice.
        if (ReferenceEquals(this.trackedTab, tab))
        {
            return;
        }

        DetachTrackedTab();
        this.trackedTab = tab;
        this.trackedTab.PropertyChanged += OnTabPropertyChanged;
    }

    private void DetachTrackedTab()
    {
        if (this.trackedTab != null)
        {
            this.trackedTab.PropertyChanged -= OnTabPropertyChanged;
            this.trackedTab = null;
        }
    }

    /// <summary>
    /// Examples: stored hidden and an existing tab gives IsVisible false on every call. Not hidden
    /// and existing returns early, keeping whatever the user set. Not hidden and just created gives
    /// IsVisible true.
    /// </summary>
    private void ApplyVisibility(RibbonTab tab, bool created)
    {
        var hidden = this.visibilityStore.LoadHiddenOrDefault();
        if (!hidden && !created)
        {
            return;
        }

        this.applyingVisibility = true;
        try
        {
            tab.IsVisible = !hidden;
        }
        finally
        {
            // The finally block resets the guard even if the setter throws, so later user toggles
            // are still saved.
            this.applyingVisibility = false;
        }
    }

    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Ignores this adapter's own writes, changes to other properties, and senders that are not
        // a RibbonTab.
        if (this.applyingVisibility ||
            !string.Equals(eventArgs.PropertyName, "IsVisible", StringComparison.Ordinal) ||
            !(sender is RibbonTab tab))
        {
            return;
        }

        // Stores hidden as the inverse of IsVisible. The out result is discarded, so a failed
        // write goes unreported.
        this.visibilityStore.TryWriteHidden(!tab.IsVisible, out _);
    }

    private static RibbonButton CreateButton(RibbonButtonModel model)
    {
        var button = new RibbonButton();
        ConfigureButton(button, model);
        return button;
    }

    private static void ConfigureButton(RibbonButton button, RibbonButtonModel model)
    {
        // A trailing space acts as Enter on the AutoCAD command line, so "ABC" is sent as "ABC "
        // and runs at once.
        var commandName = model.Command + " ";

        if (!string.Equals(button.Id, model.Id, StringComparison.Ordinal))
        {
            button.Id = model.Id;
        }

        if (!string.Equals(button.Text, model.Title, StringComparison.Ordinal))
        {
            button.Text = model.Title;
        }

        if (!button.ShowText)
        {
            button.ShowText = true;
        }

        if (!button.ShowImage)
        {
            button.ShowImage = true;
        }

        if (button.Size != RibbonItemSize.Large)
        {
            button.Size = RibbonItemSize.Large;
        }

        if (!string.Equals(
            button.CommandParameter as string,
            commandName,
            StringComparison.Ordinal))
        {
            button.CommandParameter = commandName;
        }

        if (!ReferenceEquals(button.CommandHandler, RibbonCommandHandler.Instance))
        {
            button.CommandHandler = RibbonCommandHandler.Instance;
        }

        ConfigureToolTip(button, model);

        // Images load only while unset, so a later change to an image path in the model does not
        // replace them.
        if (button.Image == null)
        {
            button.Image = RibbonImageLoader.TryLoad(model.SmallImagePath);
        }

        if (button.LargeImage == null)
        {
            button.LargeImage = RibbonImageLoader.TryLoad(model.LargeImagePath);
        }
    }

    private static void ConfigureToolTip(RibbonButton button, RibbonButtonModel model)
    {
        var helpTopic = TryCreateHelpTopic(model.HelpPath);
        // Both values stay null unless the help file exists; otherwise helpSource is the Uri of
        // the same absolute URI string.
        var helpSource = helpTopic == null ? null : new Uri(helpTopic);

        if (!Equals(button.HelpSource, helpSource))
        {
            button.HelpSource = helpSource;
        }

        if (!string.Equals(button.HelpTopic, helpTopic, StringComparison.Ordinal))
        {
            button.HelpTopic = helpTopic;
        }

        var currentToolTip = button.ToolTip as RibbonToolTip;
        // The tooltip is reused only if its title, help topic, help source and enabled flag all
        // match. Enabled must equal whether a help source exists.
        if (currentToolTip != null &&
            string.Equals(currentToolTip.Title, model.Title, StringComparison.Ordinal) &&
            string.Equals(currentToolTip.HelpTopic, helpTopic, StringComparison.Ordinal) &&
            Equals(currentToolTip.HelpSource, helpSource) &&
            currentToolTip.IsHelpEnabled == (helpSource != null))
        {
            return;
        }

        var toolTip = new RibbonToolTip
        {
            Title = model.Title,
            IsHelpEnabled = false
        };

        if (helpTopic != null)
        {
            toolTip.HelpSource = helpSource;
            toolTip.HelpTopic = helpTopic;
            toolTip.IsHelpEnabled = true;
        }

        button.ToolTip = toolTip;
    }

    private static string? TryCreateHelpTopic(string helpPath)
    {
        try
        {
            return File.Exists(helpPath) ? new Uri(helpPath).AbsoluteUri : null;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is UriFormatException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            return null;
        }
    }
}
