namespace DRARIRA.Jigsaw.App.Dialogs;

/// <summary>The labelled rows and OK/Cancel buttons both dialogs are laid out with.</summary>
internal static class DialogLayout
{
    /// <summary>Lays the rows out in the dialog above its buttons.</summary>
    /// <returns>The Cancel button.</returns>
    public static Button Build(Form dialog, Button okButton, params (string Label, Control Field)[] rows)
    {
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowInTaskbar = false;
        dialog.AutoSize = true;
        dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(10) };
        foreach (var (label, field) in rows)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(field);
        }

        var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = Row(okButton, cancelButton);
        buttons.Anchor = AnchorStyles.Right;
        table.Controls.Add(new Label { AutoSize = true });
        table.Controls.Add(buttons);

        dialog.Controls.Add(table);
        return cancelButton;
    }

    /// <summary>Controls side by side in one cell.</summary>
    public static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
    }
}
