/*
 * Plain property classes describing a configurable layout: a SystemViewConfig holds a UIConfig and
 * a set of Styles. UIConfig nests Columns, each Column has GroupBoxes, each GroupBoxConfig has
 * ControlGroups, and a ControlGroup can carry rows of ToggleButtonConfig entries. No class here
 * has any behaviour, validation or defaults beyond the language's own. Reference-typed properties
 * stay null unless set, and numeric ones stay zero.
 */
using System.Collections.Generic;

namespace LanmeLia.ViewModels
{
    public class SystemViewConfig
    {
        public UIConfig UIConfig { get; set; }
        public Styles Styles { get; set; }
    }

    public class UIConfig
    {
        public string LayoutType { get; set; }
        public int MinWidth { get; set; }
        /// <summary>
        /// Margins are kept as strings, so turning them into layout values is left to whatever
        /// consumes these objects.
        /// </summary>
        public string ColumnMargin { get; set; }
        public int ColumnWidth { get; set; }
        public List<Column> Columns { get; set; }
    }

    public class Column
    {
        public List<GroupBoxConfig> GroupBoxes { get; set; }
    }

    public class GroupBoxConfig
    {
        public string Header { get; set; }
        public string BorderBrush { get; set; }
        public int BorderThickness { get; set; }
        public string InnerMargin { get; set; }
        public List<ControlGroup> ControlGroups { get; set; }
    }

    public class ControlGroup
    {
        public string Text { get; set; }
        public string TextWeight { get; set; }
        public string TextMargin { get; set; }
        public string ControlType { get; set; }
        public string ButtonRowMargin { get; set; }
        /// <summary>
        /// The outer list holds the rows and each inner list holds the buttons of one row.
        /// </summary>
        public List<List<ToggleButtonConfig>> ButtonRows { get; set; }
        /// <summary>
        /// Value, Min, Max and Increment are stored as given. Nothing here keeps Value between Min
        /// and Max.
        /// </summary>
        public int Value { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int Increment { get; set; }
        public int ControlWidth { get; set; }
        public string TextBoxText { get; set; }
    }
    public class ToggleButtonConfig
    {
        public string Content { get; set; }
        public string StyleKey { get; set; }
        public bool IsChecked { get; set; }
        public int Width { get; set; }
        public string HorizontalAlignment { get; set; }
    }
    public class Styles
    {
        public string JalterexBlue { get; set; }
        public ToggleButtonStyle JalterexToggleButton { get; set; }
        public ToggleButtonStyle JalterexMediumToggleButton { get; set; }
        public ToggleButtonStyle JalterexWideToggleButton { get; set; }
    }

    public class ToggleButtonStyle
    {
        /// <summary>
        /// BasedOn names another style by string and is not a reference to a ToggleButtonStyle
        /// object.
        /// </summary>
        public string? BasedOn { get; set; }
        public string? Margin { get; set; }
        public string? Padding { get; set; }
        public int FontSize { get; set; }
        public string? Foreground { get; set; }
        public int BorderThickness { get; set; }
        public string? BorderBrush { get; set; }
        public string? Background { get; set; }
        public string? CheckedBackground { get; set; }
        public string? CheckedBorderBrush { get; set; }
        /// <summary>
        /// The only fractional setting; every other size and thickness is an integer.
        /// </summary>
        public double MouseOverOpacity { get; set; }
        public int Width { get; set; }
    }

}
