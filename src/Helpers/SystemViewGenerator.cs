/*
 * Builds a settings view at run time from a JSON file. The file is deserialized into a
 * SystemViewConfig, whose style section becomes a brush and three ToggleButton styles in the
 * view's resources. Its UI section becomes a horizontal row of columns, each column a stack of
 * group boxes. Each group box holds toggle button rows, integer spinners or text boxes. Styles are
 * registered before any control is built, because each toggle button looks its style up by key in
 * that dictionary when it is created. Every margin in the JSON arrives as a comma-separated string
 * and goes through ParseThickness.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Xceed.Wpf.Toolkit;
using LanmeLia.ViewModels;

namespace LanmeLia.Helpers
{
    internal class SystemViewGenerator
    {
        public static UserControl GenerateSystemAutoView(string jsonPath)
        {
            UserControl systemView = new UserControl();
            systemView.MinWidth = 840;
            string jsonContent = File.ReadAllText(jsonPath);
            SystemViewConfig config = JsonConvert.DeserializeObject<SystemViewConfig>(jsonContent);

            // A JSON text of null deserializes to null and gives back an empty view with only its
            // minimum width set. A missing file or malformed JSON throws from the lines above
            // instead.
            if (config == null)
                return systemView;

            // 添加样式资源
            AddStylesToControl(systemView, config.Styles);

            // 创建水平排列容器
            StackPanel horizontalColumnsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = ParseThickness(config.UIConfig.ColumnMargin)
            };

            // 遍历列配置
            foreach (var column in config.UIConfig.Columns)
            {
                // ColumnMargin is applied to the outer panel and again to every column. With
                // "10,0,10,0", the first column sits 20 pixels from the view's left edge, and
                // neighbouring columns are also 20 apart.
                StackPanel columnPanel = new StackPanel
                {
                    Width = config.UIConfig.ColumnWidth,
                    Margin = ParseThickness(config.UIConfig.ColumnMargin)
                };

                // 遍历GroupBox配置
                foreach (var groupConfig in column.GroupBoxes)
                {
                    // 创建分组框
                    GroupBox groupBox = new GroupBox
                    {
                        Header = groupConfig.Header,
                        BorderBrush = (Brush)new BrushConverter().ConvertFromString(groupConfig.BorderBrush),
                        BorderThickness = new Thickness(groupConfig.BorderThickness),
                        Width = config.UIConfig.ColumnWidth
                    };

                    // 分组内容容器
                    StackPanel groupContent = new StackPanel
                    {
                        Margin = ParseThickness(groupConfig.InnerMargin)
                    };
                    // The group box's border colour comes from BrushConverter, which accepts names
                    // such as Red or hex such as #FF0000 and throws on a string it cannot read.
                    // Its width equals the column width, so it fills the column.
                    groupBox.Content = groupContent;

                    // 遍历控件组配置
                    foreach (var controlGroup in groupConfig.ControlGroups)
                    {
                        // 添加分组文本; a number control shows its text as its own row label instead
                        if (!string.IsNullOrEmpty(controlGroup.Text) && controlGroup.ControlType != "UIntegerUpDown")
                        {
                            // TextWeight only recognises SemiBold; any other value, including
                            // none, gives normal weight.
                            TextBlock groupText = new TextBlock
                            {
                                Text = controlGroup.Text,
                                Margin = ParseThickness(controlGroup.TextMargin),
                                FontWeight = controlGroup.TextWeight == "SemiBold" ? FontWeights.SemiBold : FontWeights.Normal
                            };
                            groupContent.Children.Add(groupText);
                        }

                        // 根据控件类型生成不同控件
                        switch (controlGroup.ControlType)
                        {
                            // The switch has no default, so an unknown or missing ControlType adds
                            // nothing beyond the optional text above.
                            case "ToggleButtonGroup":
                                // Passing the view's resources lets each button find the styles
                                // registered by AddStylesToControl.
                                GenerateToggleButtonGroup(groupContent, controlGroup, systemView.Resources);
                                break;
                            case "UIntegerUpDown":
                                GenerateUIntegerUpDown(groupContent, controlGroup);
                                break;
                            case "TextBox":
                                GenerateTextBox(groupContent, controlGroup);
                                break;
                        }
                    }

                    columnPanel.Children.Add(groupBox);
                }

                horizontalColumnsPanel.Children.Add(columnPanel);
            }

            systemView.Content = horizontalColumnsPanel;
            return systemView;
        }

        // 添加样式
        private static void AddStylesToControl(UserControl control, Styles styles)
        {
            // Registers one brush and three ToggleButton styles under fixed keys, and a button's
            // StyleKey in the JSON must name one of these keys. ResourceDictionary.Add throws on a
            // duplicate key, so this runs once per new view.
            control.Resources.Add("JalterexBlue", new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(styles.JalterexBlue)));

            // 基础样式
            Style baseStyle = new Style(typeof(System.Windows.Controls.Primitives.ToggleButton));
            ApplyToggleButtonStyle(baseStyle, styles.JalterexToggleButton, null);
            control.Resources.Add("JalterexToggleButton", baseStyle);

            // 继承样式
            Style mediumStyle = new Style(
                typeof(System.Windows.Controls.Primitives.ToggleButton),
                baseStyle
            );
            // Both derived styles use BasedOn with the base style. ApplyToggleButtonStyle always
            // sets font size, colours, border and triggers, so a derived style replaces all of
            // these. Only Margin, Padding and Width fall back to the base style, and only when the
            // derived config leaves them empty or zero.
            ApplyToggleButtonStyle(mediumStyle, styles.JalterexMediumToggleButton, "JalterexToggleButton");
            control.Resources.Add("JalterexMediumToggleButton", mediumStyle);

            Style wideStyle = new Style(
                typeof(System.Windows.Controls.Primitives.ToggleButton),
                baseStyle
            );
            ApplyToggleButtonStyle(wideStyle, styles.JalterexWideToggleButton, "JalterexToggleButton");
            control.Resources.Add("JalterexWideToggleButton", wideStyle);
        }

        // 应用样式
        private static void ApplyToggleButtonStyle(Style style, ToggleButtonStyle styleConfig, string basedOnKey)
        {
            // These two setters are added only when configured, so an empty value leaves the
            // property to a base style or to the control default.
            if (!string.IsNullOrEmpty(styleConfig.Margin))
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, ParseThickness(styleConfig.Margin)));
            if (!string.IsNullOrEmpty(styleConfig.Padding))
                style.Setters.Add(new Setter(Control.PaddingProperty, ParseThickness(styleConfig.Padding)));

            // The remaining setters are unconditional. Each colour string goes through
            // ColorConverter, which throws on text it cannot parse.
            style.Setters.Add(new Setter(Control.FontSizeProperty, (double)styleConfig.FontSize));
            style.Setters.Add(new Setter(Control.ForegroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(styleConfig.Foreground))));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(styleConfig.BorderThickness)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(styleConfig.BorderBrush))));
            style.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(styleConfig.Background))));

            // While IsChecked is true, this trigger swaps the background and border; the plain
            // setters apply again once it turns false.
            Trigger checkedTrigger = new Trigger
            {
                Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                Value = true
            };
            checkedTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(styleConfig.CheckedBackground))));
            checkedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(styleConfig.CheckedBorderBrush))));
            style.Triggers.Add(checkedTrigger);

            // Hovering sets Opacity to the configured value, so 0.8 draws the button at 80 percent
            // opacity.
            Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            mouseOverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, styleConfig.MouseOverOpacity));
            style.Triggers.Add(mouseOverTrigger);

            // A width of zero or less adds no setter. Buttons still get a local Width from their
            // own config in GenerateToggleButtonGroup, and a local value takes precedence over any
            // style setter.
            if (styleConfig.Width > 0)
                style.Setters.Add(new Setter(FrameworkElement.WidthProperty, (double)styleConfig.Width));
        }

        // 生成切换按钮组
        private static void GenerateToggleButtonGroup(Panel parent, ControlGroup groupConfig, ResourceDictionary resources)
        {
            // Each inner list in ButtonRows becomes one horizontal row, and the
            // one-checked-at-a-time behaviour is limited to that row. rowButtons holds only that
            // row's buttons, and the handlers capture that list.
            foreach (var buttonRow in groupConfig.ButtonRows)
            {
                StackPanel rowPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = ParseThickness(groupConfig.ButtonRowMargin)
                };

                List<System.Windows.Controls.Primitives.ToggleButton> rowButtons = new List<System.Windows.Controls.Primitives.ToggleButton>();

                foreach (var btnConfig in buttonRow)
                {
                    // The ResourceDictionary indexer returns null for an unknown StyleKey, which
                    // leaves the button with its default look.
                    System.Windows.Controls.Primitives.ToggleButton toggleBtn = new System.Windows.Controls.Primitives.ToggleButton
                    {
                        Content = btnConfig.Content,
                        IsChecked = btnConfig.IsChecked,
                        Width = btnConfig.Width,
                        Style = (Style)resources[btnConfig.StyleKey]
                    };

                    // 设置水平对齐
                    if (!string.IsNullOrEmpty(btnConfig.HorizontalAlignment))
                    {
                        // Enum.Parse here is case-sensitive, so a name such as center throws. The
                        // accepted names are Left, Center, Right and Stretch.
                        toggleBtn.HorizontalAlignment = (HorizontalAlignment)System.Enum.Parse(
                            typeof(HorizontalAlignment), btnConfig.HorizontalAlignment);
                    }

                    // 禁用取消选择
                    toggleBtn.PreviewMouseLeftButtonDown += (s, e) =>
                    {
                        // Marking the press handled on a checked button stops a mouse click from
                        // unchecking it, so once one button in the row is chosen, it stays chosen
                        // until another is clicked.
                        if (toggleBtn.IsChecked == true)
                            e.Handled = true;
                    };

                    // 单选逻辑
                    toggleBtn.Checked += (s, e) =>
                    {
                        // The list is read when the event fires, after the loop has added the
                        // whole row, so every handler sees every button. The initial IsChecked
                        // values were set before this handler was attached, so the JSON can start
                        // a row with several or no buttons checked; the rule takes effect from the
                        // first click.
                        foreach (System.Windows.Controls.Primitives.ToggleButton otherBtn in rowButtons)
                        {
                            if (otherBtn != toggleBtn)
                                otherBtn.IsChecked = false;
                        }
                    };

                    rowButtons.Add(toggleBtn);
                    rowPanel.Children.Add(toggleBtn);
                }

                parent.Children.Add(rowPanel);
            }
        }

        // 生成整数控件
        private static void GenerateUIntegerUpDown(Panel parent, ControlGroup groupConfig)
        {
            // Lays out the label and the spinner as a two-column grid. The label takes the
            // remaining width, and the spinner gets a fixed ControlWidth column on the right.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(groupConfig.ControlWidth) });
            // TextMargin goes on the grid here, because for this type the label sits inside the
            // grid instead of being added as a separate TextBlock above it.
            grid.Margin = ParseThickness(groupConfig.TextMargin);

            TextBlock label = new TextBlock
            {
                Text = groupConfig.Text,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(label, 0);

            // The configured Value, Min, Max and Increment are passed unchanged with no checks
            // here, so the JSON has to keep them consistent with each other.
            IntegerUpDown upDown = new IntegerUpDown
            {
                Value = groupConfig.Value,
                Minimum = groupConfig.Min,
                Maximum = groupConfig.Max,
                Increment = groupConfig.Increment,
                Width = groupConfig.ControlWidth,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(upDown, 1);

            grid.Children.Add(label);
            grid.Children.Add(upDown);

            parent.Children.Add(grid);
        }

        // 生成文本框
        private static void GenerateTextBox(Panel parent, ControlGroup groupConfig)
        {
            // Only TextBoxText, ControlWidth and TextMargin are used. Any Text label for the group
            // has already been added above it by the caller.
            TextBox textBox = new TextBox
            {
                Text = groupConfig.TextBoxText,
                Width = groupConfig.ControlWidth,
                Margin = ParseThickness(groupConfig.TextMargin),
            };

            parent.Children.Add(textBox);
        }

        // 解析 "左,上,右,下" 格式的字符串
        private static Thickness ParseThickness(string thicknessStr)
        {
            // Null or empty gives a thickness of zero on all four sides.
            if (string.IsNullOrEmpty(thicknessStr))
                return new Thickness(0);

            // The string must hold four comma-separated numbers in left, top, right, bottom order,
            // so "5,2,5,2" gives 5 on the left and right and 2 on the top and bottom. Fewer than
            // four parts throws IndexOutOfRangeException, and extra parts are ignored. Spaces
            // around each number are accepted by double.Parse.
            string[] parts = thicknessStr.Split(',');
            // Parsed in the invariant culture, so "1.5" reads the same under a decimal comma
            // culture.
            return new Thickness(
                double.Parse(parts[0], CultureInfo.InvariantCulture),
                double.Parse(parts[1], CultureInfo.InvariantCulture),
                double.Parse(parts[2], CultureInfo.InvariantCulture),
                double.Parse(parts[3], CultureInfo.InvariantCulture)
            );
        }
    }
}
