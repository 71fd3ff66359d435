/*
 * Lets the user edit the material palette in a six-row table and see, live, which output layers
 * and colours it resolves to. Every edit to the names, prefix or suffix rebuilds and validates the
 * palette through ReadPalette. That method either refills the layer list or shows the validation
 * message, and the same method backs OK and Save to drawing. _known holds the definitions from the
 * last palette filled in, so names that survive an edit keep their layer and colour. The Standard
 * and Load buttons refill the fields, which triggers validation again.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using LanraLor.Gardadex.Core.Materials;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

/// <summary>
/// Edits the material palette: the comma-separated material names and the layer prefix and suffix,
/// with the resolved output layers and colours listed below. The palette can also be loaded from
/// or saved to the drawing. OK is refused while the palette does not validate.
/// </summary>
internal sealed class GardadexMaterialSetupDialog : Form
{
    private readonly Database _database;
    private readonly TextBox _names = new() { Dock = DockStyle.Fill };
    private readonly TextBox _prefix = new() { Dock = DockStyle.Fill };
    private readonly TextBox _suffix = new() { Dock = DockStyle.Fill };
    private readonly ListBox _layers = new() { Dock = DockStyle.Fill, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20 };
    private readonly Label _status = new() { Dock = DockStyle.Fill, ForeColor = Color.Firebrick };
    /// <summary>
    /// Replaced only by Fill, not by typing. A name that is deleted and then typed back gets its
    /// earlier definition again.
    /// </summary>
    private IReadOnlyList<GardadexMaterialDefinition> _known;

    public GardadexMaterialSetupDialog(Database database, GardadexMaterialConfiguration configuration)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _known = (configuration ?? throw new ArgumentNullException(nameof(configuration))).Materials;
        var table = new TableLayoutPanel { ColumnCount = 2, RowCount = 6, Padding = new Padding(6) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        // The layer list takes all the remaining height; the other five rows are fixed.
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        AddRow(table, 0, "Materials", _names);
        AddRow(table, 1, "Layer prefix", _prefix);
        AddRow(table, 2, "Layer suffix", _suffix);
        table.Controls.Add(_layers, 0, 3);
        table.SetColumnSpan(_layers, 2);
        table.Controls.Add(_status, 0, 4);
        table.SetColumnSpan(_status, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        actions.Controls.Add(ActionButton("Standard", () => Fill(GardadexMaterialConfiguration.CreateDefaults())));
        actions.Controls.Add(ActionButton("Load from drawing", LoadFromDrawing));
        actions.Controls.Add(ActionButton("Save to drawing", SaveToDrawing));
        table.Controls.Add(actions, 0, 5);
        table.SetColumnSpan(actions, 2);
        _layers.DrawItem += DrawLayer;
        // All three fields revalidate on every keystroke.
        _names.TextChanged += (_, _) => ReadPalette();
        _prefix.TextChanged += (_, _) => ReadPalette();
        _suffix.TextChanged += (_, _) => ReadPalette();
        // OK stores the palette in Configuration and closes only when it validates. A refused OK
        // leaves Configuration null.
        GardadexDialogLayout.Build(this, "Gardadex - Material setup", table, () => (Configuration = ReadPalette()) is not null);
        // Set after Build, which sizes the client area to 420 by 320, so this dialog is larger.
        ClientSize = new Size(520, 420);
        // Fill runs after the TextChanged handlers are attached, so setting the fields runs
        // ReadPalette and fills the layer list before the dialog is shown.
        Fill(configuration);
    }

    /// <summary>The validated palette once OK was accepted; null otherwise.</summary>
    public GardadexMaterialConfiguration? Configuration { get; private set; }

    private void Fill(GardadexMaterialConfiguration configuration)
    {
        // _known is replaced before the text changes, so the ReadPalette calls they trigger match
        // names against the new definitions.
        _known = configuration.Materials;
        _prefix.Text = configuration.LayerPrefix;
        _suffix.Text = configuration.LayerSuffix;
        // Names are set last, so the final ReadPalette from this Fill sees the new prefix and
        // suffix as well.
        _names.Text = string.Join(", ", configuration.Materials.Select(material => material.DisplayName));
    }

    /// <summary>
    /// Builds the palette from the fields. A name already in the palette keeps its definition; a
    /// new name gets the catalogue's default layer and a colour no other material uses.
    /// </summary>
    private GardadexMaterialConfiguration? ReadPalette()
    {
        // The list is cleared first, so an invalid palette shows no layers next to its message.
        _layers.Items.Clear();
        try
        {
            // Colours handed out so far. They are passed to the catalogue so that each new name
            // gets a colour not in this list.
            var allocated = new List<short>();
            var materials = new List<GardadexMaterialDefinition>();
            // Split keeps surrounding spaces and empty pieces. Matching against _known uses
            // created.DisplayName, the catalogue's form of the name, not the raw piece.
            foreach (string name in _names.Text.Split(','))
            {
                // A default is created for every name, even one that _known will supply, because
                // its DisplayName is the form matched against.
                GardadexMaterialDefinition created = GardadexMaterialCatalog.CreateDefault(name, allocated);
                GardadexMaterialDefinition material = _known.FirstOrDefault(known => string.Equals(
                    known.DisplayName, created.DisplayName, StringComparison.OrdinalIgnoreCase)) ?? created;
                materials.Add(material);
                // The colour actually used, known or new, is recorded so that later new names
                // avoid it.
                allocated.Add(material.DefaultColorIndex);
            }

            // Validate can throw the validation exception caught below, so only a validated
            // palette fills the layer list.
            var configuration = new GardadexMaterialConfiguration(_prefix.Text, _suffix.Text, materials).Validate();
            // DrawLayer casts each list item back to a material definition, so items must be added
            // as definitions, not text.
            foreach (GardadexMaterialDefinition material in configuration.ResolveMaterials()) _layers.Items.Add(material);
            _status.Text = string.Empty;
            return configuration;
        }
        catch (GardadexMaterialValidationException exception)
        {
            // The message stays until a later successful read clears it.
            _status.Text = exception.Message;
            return null;
        }
    }

    private void LoadFromDrawing()
    {
        // TryLoad gives the defaults with its reason when the drawing holds no usable palette.
        bool loaded = GardadexMaterialConfigurationStore.TryLoad(_database, out var configuration, out string reason);
        // Fill runs whether or not the load succeeded, replacing the fields. Any status its
        // ReadPalette calls set is overwritten on the next line.
        Fill(configuration);
        // An empty reason falls back to the no-palette message.
        _status.Text = loaded ? "Palette loaded from the drawing." :
            reason.Length > 0 ? reason : "The drawing holds no saved Gardadex palette.";
    }

    private void SaveToDrawing()
    {
        // The current fields are revalidated, so an invalid palette is never saved and its message
        // stays in the status.
        GardadexMaterialConfiguration? configuration = ReadPalette();
        if (configuration is null) return;
        GardadexMaterialConfigurationStore.Save(_database, configuration);
        _status.Text = "Palette saved to the drawing.";
    }

    private void DrawLayer(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        e.DrawBackground();
        var material = (GardadexMaterialDefinition)_layers.Items[e.Index];
        var swatch = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, 28, e.Bounds.Height - 4);
        using (var brush = new SolidBrush(GardadexMaterialDialogColor.ToDrawingColor(material.DefaultColorIndex)))
            e.Graphics.FillRectangle(brush, swatch);
        // Void materials have no output layer, so their LayerName is not shown.
        string layer = material.IsVoid ? "no output layer" : material.LayerName;
        TextRenderer.DrawText(e.Graphics,
            $"{material.DisplayName} - {layer} - {GardadexMaterialDialogColor.Describe(material.DefaultColorIndex)}",
            e.Font, new Point(swatch.Right + 6, e.Bounds.Y + 3), e.ForeColor);
        e.DrawFocusRectangle();
    }

    private static void AddRow(TableLayoutPanel table, int row, string caption, Control field)
    {
        table.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        table.Controls.Add(field, 1, row);
    }

    private static Button ActionButton(string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => action();
        return button;
    }
}
