namespace ClaudeUsageViewer;

/// <summary>The theme choice; the items follow ThemeMode's order: System, Light, Dark.</summary>
internal sealed class ThemeComboBox : ComboBox
{
    public ThemeComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        Items.AddRange(["システム設定に合わせる", "ライト", "ダーク"]);
    }

    public ThemeMode Theme
    {
        get => (ThemeMode)Math.Max(0, SelectedIndex);
        set => SelectedIndex = (int)value;
    }
}
