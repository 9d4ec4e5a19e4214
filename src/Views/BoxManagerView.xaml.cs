/*
 * Shows the shared list of receivers as cards built in code and runs shell commands on the active
 * receiver over telnet. The whole card list is rebuilt from scratch when the control loads, when
 * the shared state reports a change to Boxes or ActiveBox, and when the language changes. Card
 * buttons never change the cards directly: they write to the shared state, and the view redraws
 * only when that state reports the change. Preset buttons, the Enter key and the run button all go
 * through one execute handler, which needs an active box that is online.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EnigmaSuite.Dialogs;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using EnigmaSuite.State;

namespace EnigmaSuite.Views;

public partial class BoxManagerView : UserControl
{
    public BoxManagerView()
    {
        InitializeComponent();
        // Loaded can fire again each time the control re-enters the visual tree, and every firing
        // rebuilds the cards from the current state.
        Loaded += (_, _) => RenderBoxCards();
        EnigmaSuiteState.Instance.PropertyChanged += (s, e) =>
        {
            // Only these two properties affect the cards, so changes to any other state property
            // leave the list alone.
            if (e.PropertyName == nameof(EnigmaSuiteState.Boxes) || e.PropertyName == nameof(EnigmaSuiteState.ActiveBox))
            {
                // Invoke runs the rebuild on the UI thread even when the change is raised from
                // another thread, and the raising thread waits until the rebuild finishes.
                Dispatcher.Invoke(RenderBoxCards);
            }
        };
        // Every card label is read from the localization service at build time, so a rebuild is
        // the only way existing cards pick up the new language.
        LocalizationService.Instance.LanguageChanged += () => Dispatcher.Invoke(RenderBoxCards);
    }

    private void RenderBoxCards()
    {
        // Each render starts from an empty panel; without this, every state change would add a
        // second copy of every card.
        BoxesCardsStackPanel.Children.Clear();
        // The loop below walks this snapshot, so the cards are built from a fixed list.
        var boxes = EnigmaSuiteState.Instance.Boxes.ToList();

        string activePrefix = LocalizationService.Instance.GetString("Boxes_TelnetActivePrefix", "Aktiivinen:");
        string notSelected = LocalizationService.Instance.GetString("Boxes_TelnetNoneSelected", "Ei valittu");

        // With no boxes the placeholder is shown and the target line always reads as not selected,
        // whatever ActiveBox holds, and no cards are built.
        if (boxes.Count == 0)
        {
            EmptyBoxesBorder.Visibility = Visibility.Visible;
            TelnetTargetText.Text = $"{activePrefix} {notSelected}";
            return;
        }

        EmptyBoxesBorder.Visibility = Visibility.Collapsed;

        var activeBox = EnigmaSuiteState.Instance.ActiveBox;
        TelnetTargetText.Text = activeBox != null ? $"{activePrefix} {activeBox.Name} ({activeBox.Ip})" : $"{activePrefix} {notSelected}";

        foreach (var box in boxes)
        {
            // Boxes are matched by Id rather than by reference, so a different instance carrying
            // the active box's Id is still drawn as active.
            bool isActive = activeBox?.Id == box.Id;

            // The active card gets a 2-pixel blue border and every other card a 1-pixel grey one.
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(isActive ? Color.FromRgb(0, 120, 212) : Color.FromRgb(229, 231, 235)),
                BorderThickness = new Thickness(isActive ? 2 : 1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var panel = new StackPanel();

            // The four columns hold the status dot, a fixed 12-pixel gap, the name and address
            // block that takes the spare width, and the action buttons sized to their content.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The dot is green when the box is online and red when it is offline.
            var statusDot = new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = new SolidColorBrush(box.IsOnline ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusDot, 0);
            headerGrid.Children.Add(statusDot);

            var metaPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameStack = new StackPanel { Orientation = Orientation.Horizontal };
            nameStack.Children.Add(new TextBlock
            {
                Text = box.Name,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                Margin = new Thickness(0, 0, 8, 0)
            });

            if (isActive)
            {
                var activeBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(35, 0, 120, 212)),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2, 8, 2),
                    Child = new TextBlock
                    {
                        Text = LocalizationService.Instance.GetString("Boxes_ActiveBadge", "AKTIIVINEN"),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212))
                    }
                };
                nameStack.Children.Add(activeBadge);
            }

            metaPanel.Children.Add(nameStack);
            metaPanel.Children.Add(new TextBlock
            {
                Text = $"http://{box.Ip}:{box.Port}",
                FontSize = 11,
                FontFamily = new FontFamily("Consolas, monospace"),
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(metaPanel, 2);
            headerGrid.Children.Add(metaPanel);

            var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Only inactive cards get a select button. Setting ActiveBox leads to a redraw once
            // the state reports the change, which moves the badge and the blue border to this
            // card.
            if (!isActive)
            {
                var activateBtn = new Button
                {
                    Content = LocalizationService.Instance.GetString("Boxes_SelectActive", "Valitse aktiiviseksi"),
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // A foreach variable is new on each pass, so each button's handler refers to its
                // own card's box.
                activateBtn.Click += (_, _) => { EnigmaSuiteState.Instance.ActiveBox = box; };
                actionsPanel.Children.Add(activateBtn);
            }

            var editBtn = new Button
            {
                Content = LocalizationService.Instance.GetString("Boxes_Edit", "✏️ Muokkaa"),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0)
            };
            // When the dialog is accepted, the existing box object is changed in place and then
            // handed to UpdateBox. When it is cancelled, the box is not touched.
            editBtn.Click += (_, _) =>
            {
                var dialog = new AddEditBoxDialog(box) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    box.Name = dialog.BoxName;
                    box.Ip = dialog.BoxIp;
                    box.Port = dialog.BoxPort;
                    EnigmaSuiteState.Instance.UpdateBox(box);
                }
            };
            actionsPanel.Children.Add(editBtn);

            var deleteBtn = new Button
            {
                Content = "🗑️",
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 11,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            deleteBtn.Click += (_, _) =>
            {
                // The confirmation text is filled with string.Format, so a translation must keep
                // its {0} slot. Any other stray brace in it makes Format throw.
                var msg = LocalizationService.Instance.GetString("Boxes_ConfirmDelete", "Haluatko varmasti poistaa boksin '{0}'?");
                var title = LocalizationService.Instance.GetString("Boxes_ConfirmDeleteTitle", "Vahvista poisto");
                if (MessageBox.Show(string.Format(msg, box.Name), title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    EnigmaSuiteState.Instance.DeleteBox(box);
                }
            };
            actionsPanel.Children.Add(deleteBtn);
            Grid.SetColumn(actionsPanel, 3);
            headerGrid.Children.Add(actionsPanel);

            panel.Children.Add(headerGrid);

            panel.Children.Add(new Separator
            {
                Margin = new Thickness(0, 12, 0, 12),
                Background = new SolidColorBrush(Color.FromRgb(243, 244, 246))
            });

            // The model and image parts are optional, and each one ends in " • ". The tuner count
            // is always added last, so the separator never trails at the end of the line.
            var detailsStack = new StackPanel { Orientation = Orientation.Horizontal };
            string modelLabel = LocalizationService.Instance.GetString("Boxes_Model", "Malli:");
            string tunersLabel = LocalizationService.Instance.GetString("Boxes_Tuners", "Virittimet:");
            string pcsLabel = LocalizationService.Instance.GetString("Boxes_Pcs", "kpl");

            if (!string.IsNullOrEmpty(box.Model))
            {
                detailsStack.Children.Add(new TextBlock
                {
                    Text = $"{modelLabel} {box.Model} • ",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99))
                });
            }

            if (!string.IsNullOrEmpty(box.Distro))
            {
                detailsStack.Children.Add(new TextBlock
                {
                    Text = $"Image: {box.Distro} • ",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99))
                });
            }

            detailsStack.Children.Add(new TextBlock
            {
                Text = $"{tunersLabel} {box.Tuners.Count} {pcsLabel}",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81))
            });
            panel.Children.Add(detailsStack);

            // Each tuner gets a badge such as "A: <family>". The wrap panel is added only when the
            // box has at least one tuner.
            if (box.Tuners.Count > 0)
            {
                var tunersWrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                foreach (var tuner in box.Tuners)
                {
                    var tunerBadge = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 3, 8, 3),
                        Margin = new Thickness(0, 0, 6, 6),
                        Child = new TextBlock
                        {
                            Text = $"{tuner.ShortLetter}: {tuner.FamilyDisplayName}",
                            FontSize = 11,
                            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81))
                        }
                    };
                    tunersWrap.Children.Add(tunerBadge);
                }
                panel.Children.Add(tunersWrap);
            }

            card.Child = panel;
            BoxesCardsStackPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// The header button is disabled while discovery is awaited, so it cannot start a second run
    /// from that button before the first completes.
    /// </summary>
    private async void Discover_Click(object sender, RoutedEventArgs e)
    {
        DiscoverButton.IsEnabled = false;
        await EnigmaSuiteState.Instance.AutoDiscoverBoxesAsync(showFeedback: true);
        DiscoverButton.IsEnabled = true;
    }

    private void AddBox_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for adding a new box instead of editing one, and the state
        // creates the box from the returned fields.
        var dialog = new AddEditBoxDialog(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            EnigmaSuiteState.Instance.AddBox(dialog.BoxName, dialog.BoxIp, dialog.BoxPort);
        }
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Each preset button carries its command in Tag. The command is copied into the text box
        // first, so the execute handler reads it from there like typed input.
        if (sender is FrameworkElement fe && fe.Tag is string cmd)
        {
            CommandTextBox.Text = cmd;
            ExecuteCommand_Click(sender, e);
        }
    }

    private void Command_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // KeyEventArgs derives from RoutedEventArgs, so the key event can go straight to the
            // click handler.
            ExecuteCommand_Click(sender, e);
        }
    }

    private async void ExecuteCommand_Click(object sender, RoutedEventArgs e)
    {
        // Enter and the preset buttons reach here too, so a disabled run button means a command
        // is still running and this one is dropped.
        if (!ExecuteCommandButton.IsEnabled) return;
        var box = EnigmaSuiteState.Instance.ActiveBox;
        // A command runs only when a box is active and marked online. Otherwise a toast tells the
        // user, in Finnish or English, to pick an online box.
        if (box == null || !box.IsOnline)
        {
            EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "Valitse linjoilla oleva boksi komentoa varten" : "Select an online box to run commands", true);
            return;
        }

        string cmd = CommandTextBox.Text.Trim();
        // Input that is empty or only whitespace is dropped silently and leaves the output as it
        // was.
        if (string.IsNullOrEmpty(cmd)) return;

        // The run button stays disabled until the awaited command returns, and the output box
        // first shows what is being executed.
        ExecuteCommandButton.IsEnabled = false;
        TerminalOutputBox.Text = LocalizationService.Instance.IsFinnish ? $"Suoritetaan: {cmd}...\n" : $"Executing: {cmd}...\n";

        // The command always goes to port 23 of the active box's IP, whatever port the box is
        // stored with. The returned text replaces the whole output box rather than being appended.
        string result = await EnigmaBoxService.Shared.ExecuteTelnetCommandAsync(box.Ip, cmd, 23, 6000);
        TerminalOutputBox.Text = result;

        ExecuteCommandButton.IsEnabled = true;
    }

    private void ClearTerminal_Click(object sender, RoutedEventArgs e)
    {
        // Clearing affects only the displayed output. The command text and the active box stay as
        // they are.
        TerminalOutputBox.Text = "";
    }
}
